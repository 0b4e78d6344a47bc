/*
 * Static entry points for the open, save and folder dialogs. Each one forwards to FlowFileDialog
 * or FlowFolderDialog with no owner window. Only the single-file open path works out a starting
 * folder from a default file name, through ResolveInitialDirectory. The folder multi-select entry
 * reuses the single-folder dialog.
 */
using System.IO;

namespace DorraTra.UI.Controls;

public static class FlowFilePicker
{
    /// <summary>
    /// defaultFileName is used only to derive the starting folder and is not passed on to the
    /// dialog. For example, with no initialDirectory and defaultFileName "C:\logs\a.txt", the
    /// dialog opens in C:\logs if that folder exists.
    /// </summary>
    public static string? PickOpenFile(string? title = null, string? filter = null, string? initialDirectory = null, string? defaultFileName = null, bool dereferenceLinks = true, string? historyKey = null)
        => FlowFileDialog.PickOpenFile(title, filter, ResolveInitialDirectory(initialDirectory, defaultFileName), owner: null, historyKey);

    /// <summary>确定对话框的初始目录：给了 <paramref name="initialDirectory"/> 就用它；否则 <paramref name="defaultFileName"/> 是已有目录就用它，
    /// 是带根的文件路径就用它所在的目录（目录存在时）；都不成立时退回 <paramref name="initialDirectory"/>。</summary>
    internal static string? ResolveInitialDirectory(string? initialDirectory, string? defaultFileName)
    {
        if (!string.IsNullOrWhiteSpace(initialDirectory)) return initialDirectory;
        if (string.IsNullOrWhiteSpace(defaultFileName)) return initialDirectory;
        try
        {
            // Surrounding whitespace is trimmed first and then double quotes, so a pasted quoted
            // path still resolves.
            var candidate = defaultFileName.Trim().Trim('"');
            if (Directory.Exists(candidate)) return candidate;   // 给的是目录而不是文件
            // At this point initialDirectory is null or blank, so a relative name leaves the
            // dialog to choose its own start folder.
            if (!Path.IsPathRooted(candidate)) return initialDirectory; // 相对路径不拿来推目录
            var directory = Path.GetDirectoryName(candidate);
            return !string.IsNullOrEmpty(directory) && Directory.Exists(directory) ? directory : initialDirectory;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // 非法路径不往外抛，退回调用方给的初始目录。
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFilePicker), $"시작 폴더 해석 실패: {ex.Message}");
            return initialDirectory;
        }
    }

    public static string[]? PickOpenFiles(string? title = null, string? filter = null, string? initialDirectory = null, bool dereferenceLinks = true, string? historyKey = null)
        => FlowFileDialog.PickOpenFiles(title, filter, initialDirectory, owner: null, historyKey);

    /// <summary>
    /// Unlike PickOpenFile, the initial directory is passed through unresolved, and defaultFileName
    /// goes to the dialog as the suggested name.
    /// </summary>
    public static string? PickSaveFile(string? title = null, string? filter = null, string? initialDirectory = null, string? defaultFileName = null, string? defaultExt = null, string? historyKey = null)
        => FlowFileDialog.PickSaveFile(title, filter, initialDirectory, defaultFileName, owner: null, defaultExt, historyKey);
}

/// <summary>文件夹选择的入口，对话框本身由 <c>FlowFolderDialog</c> 提供。</summary>
public static class FlowFolderPicker
{
    public static string? PickFolder(string? title = null, string? initialDirectory = null, string? historyKey = null)
        => FlowFolderDialog.PickFolder(title, initialDirectory, owner: null, historyKey);

    /// <summary>多选入口：目前只选一个文件夹，包成单元素数组返回；取消时返回 null。</summary>
    public static string[]? PickFolders(string? title = null, string? initialDirectory = null, string? historyKey = null)
    {
        var folder = FlowFolderDialog.PickFolder(title, initialDirectory, owner: null, historyKey);
        // A cancelled dialog returns null rather than an empty array, so callers can tell cancel
        // apart from an empty choice.
        return folder == null ? null : new[] { folder };
    }

}

/*
 * Static entry points for open, multi-open and save pickers. Each marshals onto the UI thread
 * through FlowDialogHelpers.OnUiThread and shows a modal FlowFilePickerWindow. ShowPicker builds a
 * history key, uses it to resolve the starting folder, and records the chosen path under that key
 * only after the dialog is confirmed. A cancelled dialog makes ShowPicker return null, which each
 * public method passes on as null.
 */
using System.Windows;
using DorraTra.UI.Resources;
using UiFileDialogHistory = DorraTra.UI.Services.FileDialogHistory;
using UiFileDialogKind = DorraTra.UI.Services.FileDialogKind;
using UiFileDialogHistoryStore = DorraTra.UI.Services.FileDialogHistoryStore;
using UiFilePickerWindow = DorraTra.UI.Views.FlowFilePickerWindow;

namespace DorraTra.UI.Controls;

public static class FlowFileDialog
{
    /// <summary>
    /// Uses Strings.OpenFile_2 as the title when none is given.
    /// </summary>
    public static string? PickOpenFile(
        string? title = null,
        string? filter = null,
        string? initialDirectory = null,
        Window? owner = null,
        string? historyKey = null) =>
        FlowDialogHelpers.OnUiThread(() =>
            ShowPicker(FlowFilePickerMode.OpenFile, title, Strings.OpenFile_2, filter, initialDirectory, null, null, owner, historyKey)
                ?.SelectedPath,
            owner);

    /// <summary>
    /// Returns the window's SelectedPaths array for multi-selection.
    /// </summary>
    public static string[]? PickOpenFiles(
        string? title = null,
        string? filter = null,
        string? initialDirectory = null,
        Window? owner = null,
        string? historyKey = null) =>
        FlowDialogHelpers.OnUiThread(() =>
            ShowPicker(FlowFilePickerMode.OpenFiles, title, Strings.OpenFile_2, filter, initialDirectory, null, null, owner, historyKey)
                ?.SelectedPaths,
            owner);

    /// <summary>
    /// overwritePrompt defaults to true and is passed straight to the window.
    /// </summary>
    public static string? PickSaveFile(
        string? title = null,
        string? filter = null,
        string? initialDirectory = null,
        string? defaultFileName = null,
        Window? owner = null,
        string? defaultExt = null,
        string? historyKey = null,
        bool overwritePrompt = true) =>
        FlowDialogHelpers.OnUiThread(() =>
            ShowPicker(FlowFilePickerMode.SaveFile, title, Strings.SaveFile, filter, initialDirectory,
                    defaultFileName, defaultExt, owner, historyKey, overwritePrompt)?.SelectedPath,
            owner);

    internal static UiFilePickerWindow? ShowPicker(
        FlowFilePickerMode mode,
        string? title,
        string defaultTitle,
        string? filter,
        string? initialDirectory,
        string? defaultFileName,
        string? defaultExt,
        Window? owner,
        string? historyKey,
        bool overwritePrompt = true)
    {
        var kind = KindOf(mode);
        var history = UiFileDialogHistory.Default;
        // The key combines dialog kind, caller key and title. Folder mode leaves out the filter
        // here and when the window is created.
        var key = UiFileDialogHistoryStore.BuildKey(kind, historyKey, title,
            mode == FlowFilePickerMode.PickFolder ? null : filter);
        var resolvedInitial = history.ResolveInitialDirectory(key, initialDirectory);

        var window = new UiFilePickerWindow(mode, title ?? defaultTitle,
            mode == FlowFilePickerMode.PickFolder ? null : filter, resolvedInitial, defaultFileName, defaultExt)
        {
            OverwritePrompt = overwritePrompt,
            Owner = owner ?? FlowDialogHelpers.ResolveOwner(),
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };

        if (window.ShowDialog() != true)
        {
            return null;
        }

        // History stores a single path: SelectedPath, or else the first of SelectedPaths, or null
        // when neither is set.
        var choice = window.SelectedPath ?? (window.SelectedPaths is { Length: > 0 } ps ? ps[0] : null);
        history.Remember(key, kind, choice);
        return window;
    }

    /// <summary>
    /// OpenFile, OpenFiles and any other unlisted mode all map to Open.
    /// </summary>
    private static UiFileDialogKind KindOf(FlowFilePickerMode mode) => mode switch
    {
        FlowFilePickerMode.SaveFile => UiFileDialogKind.Save,
        FlowFilePickerMode.PickFolder => UiFileDialogKind.Folder,
        _ => UiFileDialogKind.Open
    };
}

using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Imaging;
using DorraTra.Platform.Clipboard;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

public static class FlowClipboard
{
    private const int DefaultRetries = 9;

    /// <summary>UI toast when a clipboard write fails. The write itself is best-effort.</summary>
    public static bool ShowWriteFailureToast { get; set; } = true;

    /// <summary>
    /// A counter rather than a flag, and per thread, so suppression in CopyWithToast on one thread
    /// never silences failures on another.
    /// </summary>
    [ThreadStatic]
    private static int t_toastSuppressed;

    [ThreadStatic]
    private static string? t_lastHolder;

    /// <summary>
    /// Failed may fire on any thread, but t_lastHolder is ThreadStatic, so a recorded holder is
    /// only seen by a failing write on the thread that raised the event.
    /// </summary>
    static FlowClipboard() =>
        ClipboardRetryPolicy.Failed += f => t_lastHolder = f.Holder;

    public static bool TrySetText(string text, int retries = DefaultRetries)
        => TrySetText(text, html: null, ClipboardMarks.None, retries);

    /// <summary>Write text plus an optional CF_HTML flavor in one clipboard scope.</summary>
    public static bool TrySetText(string text, string? html, ClipboardMarks marks, int retries = DefaultRetries)
    {
        // Cleared before each write so a holder recorded by an earlier failure never names the
        // wrong process in this write's toast.
        t_lastHolder = null;
        bool ok = Win32Clipboard.TrySetText(text ?? string.Empty, html, marks, "글 복사");
        if (!ok) NotifyWriteFailed();
        return ok;
    }

    public static string? TryGetText(int retries = DefaultRetries)
        => Win32Clipboard.TryGetText(out string text, "글 읽기") ? text : null;

    /// <summary>Writes a WPF data object through the retry policy.</summary>
    public static bool TrySetDataObject(object data, bool copy = true, int retries = DefaultRetries)
        => Write("데이터 넣기", () => { Clipboard.SetDataObject(data, copy); return true; }, retries);

    public static BitmapSource? TryGetImage(int retries = DefaultRetries)
        => Retry<BitmapSource?>("그림 읽기", () => Clipboard.ContainsImage() ? Clipboard.GetImage() : null, null, retries);

    public static bool TrySetImage(BitmapSource image, int retries = DefaultRetries)
    {
        ArgumentNullException.ThrowIfNull(image);
        // Use WPF's native bitmap clipboard codec rather than the owned Win32 encoders.
        return Write("그림 넣기", () => { Clipboard.SetImage(image); return true; }, retries);
    }

    /// <summary>File paths are literal (no glob expansion here).</summary>
    public static string[] TryGetFiles(int retries = DefaultRetries)
        => Retry("파일 목록 읽기", () =>
        {
            // With no file-drop data this returns the same empty array as a failed read, so
            // callers cannot tell the two apart.
            if (!Clipboard.ContainsFileDropList()) return Array.Empty<string>();
            StringCollection list = Clipboard.GetFileDropList();
            var arr = new string[list.Count];
            list.CopyTo(arr, 0);
            return arr;
        }, Array.Empty<string>(), retries);

    public static bool TrySetFiles(IEnumerable<string> paths, int retries = DefaultRetries)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var sc = new StringCollection();
        foreach (string? p in paths)
            if (!string.IsNullOrWhiteSpace(p)) sc.Add(p);
        // An empty or all-blank list returns false without touching the clipboard or showing a
        // toast.
        if (sc.Count == 0) return false;
        return Write("파일 목록 넣기", () => { Clipboard.SetFileDropList(sc); return true; }, retries);
    }

    /// <summary>Empty the clipboard by writing empty text.</summary>
    public static bool TryClear(int retries = DefaultRetries)
        => TrySetText(string.Empty, retries);

    /// <summary>Raw IDataObject read. Returns null on failure.</summary>
    public static IDataObject? TryGetDataObject(int retries = DefaultRetries)
        => Retry("데이터 읽기", () => Clipboard.GetDataObject(), null, retries);

    // --- Snapshot/restore ---

    /// <summary>Any-format snapshot of the current clipboard.</summary>
    public static ClipboardSnapshot TryCapture()
        => Win32Clipboard.Capture();

    /// <summary>Restore a <see cref="ClipboardSnapshot"/>; a failed restore shows the write-failure toast.</summary>
    public static bool TryRestore(ClipboardSnapshot snapshot)
    {
        bool ok = Win32Clipboard.Restore(snapshot, ClipboardMarks.Sensitive);
        if (!ok) NotifyWriteFailed();
        return ok;
    }

    internal static T Retry<T>(string what, Func<T> op, T failed, int retries)
        => ClipboardRetryPolicy.Run(what, op, failed, retries + 1, 1000);

    private static bool Write(string what, Func<bool> op, int retries)
    {
        t_lastHolder = null;
        bool ok = Retry(what, op, false, retries);
        if (!ok) NotifyWriteFailed();
        return ok;
    }

    private static void NotifyWriteFailed()
    {
        // No toast when toasts are turned off globally or while CopyWithToast is reporting its own
        // result.
        if (!ShowWriteFailureToast || t_toastSuppressed > 0) return;
        string? holder = t_lastHolder;
        // Plain Replace rather than string.Format, so braces in the holder name or the resource
        // string cannot throw a FormatException.
        string message = string.IsNullOrEmpty(holder)
            ? Strings.ClipboardCopyFailed
            : Strings.ClipboardBusyCopyFailedFormat.Replace("{0}", holder, StringComparison.Ordinal);
        // A failing toast host must not turn a false result into an exception for the caller.
        try
        {
            FlowToastHost.Show(message, FlowToastType.Warning, 4.0, "flow-clipboard-busy");
        }
        catch (Exception ex)
        {
            // The toast host is optional during shutdown. The operation result already carries failure.
            DorraTra.Core.Logging.DiagLog.Warn("FlowClipboard", "실패 토스트 표시 실패: " + ex.Message);
        }
    }

    /// <summary>Copies text and shows a success toast. Returns false (with a failure toast) when the write fails.</summary>
    public static bool CopyWithToast(string? text, string? successMessage = null)
    {
        // This method shows its own result toast, so the generic failure toast is suppressed.
        t_toastSuppressed++;
        bool ok;
        // The finally block restores the counter even if the write throws; otherwise later
        // failures on this thread would never show a toast.
        try { ok = TrySetText(text ?? string.Empty); }
        finally { t_toastSuppressed--; }
        if (ok)
            FlowToastHost.Show(successMessage ?? Strings.CopiedToClipboard, FlowToastType.Success, 2.0);
        else
        {
            // Read after the write, because the Failed handler fills it in during the write on
            // this thread.
            string? holder = t_lastHolder;
            FlowToastHost.Show(string.IsNullOrEmpty(holder)
                ? Strings.ClipboardCopyFailed
                : Strings.ClipboardBusyCopyFailedFormat.Replace("{0}", holder, StringComparison.Ordinal),
                FlowToastType.Warning, 3.0);
        }
        return ok;
    }
}

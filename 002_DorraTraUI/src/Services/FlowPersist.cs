/*
 * Runs a save action and catches only the exception types that IsPersistFailure accepts. On such a
 * failure it logs the error, runs an optional revert callback and shows a warning toast if some
 * application window is visible. Any other exception reaches the caller unchanged. OrRevert and
 * OrRevertAsync share the Fail path and return true on success, or false when a failure was
 * caught.
 */
using System.IO;
using System.Security;
using System.Windows;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Logging;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Services;

public static class FlowPersist
{
    public static bool OrRevert(Action persist, Action? revert, string? what = null, string logArea = "Persist", bool toast = true)
    {
        ArgumentNullException.ThrowIfNull(persist);
        try
        {
            persist();
            return true;
        }
        catch (Exception ex) when (IsPersistFailure(ex))
        {
            Fail(ex, revert, what, logArea, toast);
            return false;
        }
    }

    public static async Task<bool> OrRevertAsync(Func<Task> persist, Action? revert, string? what = null, string logArea = "Persist", bool toast = true)
    {
        ArgumentNullException.ThrowIfNull(persist);
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so revert and the toast run on
            // the caller's thread, which is the UI thread when called from it.
            await persist().ConfigureAwait(true);
            return true;
        }
        catch (Exception ex) when (IsPersistFailure(ex))
        {
            Fail(ex, revert, what, logArea, toast);
            return false;
        }
    }

    public static bool IsPersistFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or TimeoutException or SecurityException;

    public static void NotifyFailure(Exception ex, string? what = null, bool reverted = false)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var reason = FriendlyExceptionMessage.Describe(ex, false);
        var title = string.IsNullOrWhiteSpace(what) ? Strings.Persist_Failed : what;
        var detail = reverted
            ? Strings.Persist_RevertedFormat.Replace("{0}", reason, StringComparison.Ordinal)
            : reason;
        if (HasVisibleWindow())
            FlowToastHost.Show(detail, FlowToastType.Warning, 6, null, null, null, title);
    }

    private static void Fail(Exception ex, Action? revert, string? what, string logArea, bool toast)
    {
        DiagLog.Warn(logArea, $"저장 실패 — {(revert is null ? "되돌릴 것 없음" : "값을 되돌림")}: {ex.GetType().Name}: {ex.Message}");
        if (revert is not null)
        {
            try { revert(); }
            catch (Exception rx) when (rx is InvalidOperationException or ArgumentException)
            {
                DiagLog.Warn(logArea, $"되돌리기 실패: {rx.GetType().Name}: {rx.Message}");
            }
        }
        if (toast) NotifyFailure(ex, what, reverted: revert is not null);
    }

    internal static bool HasVisibleWindow()
    {
        var app = Application.Current;
        if (app is null) return false;
        try
        {
            // Invoke blocks until the loop has run on the dispatcher thread, where Windows and
            // IsVisible must be read. A shut-down dispatcher surfaces as one of the caught
            // exceptions and counts as no visible window.
            return app.Dispatcher.Invoke(() =>
            {
                foreach (Window w in app.Windows)
                    if (w.IsVisible) return true;
                return false;
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
        {
            return false;
        }
    }
}

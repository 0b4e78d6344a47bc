using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using DorraTra.Core.Logging;
using DorraTra.UI.Interop;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Shared plumbing for the FlowDialog family: owner eligibility (the ownership rules that
/// <c>FlowDialog.ResolveOwner</c> uses) and the byte formatter the copy/packages dialogs share.
/// </summary>
internal static class FlowDialogHelpers
{
    private static readonly string[] ByteUnits = { "B", "KB", "MB", "GB", "TB" };

    #region UI-thread marshalling

    /// <summary>
    /// Run a UI-touching dialog <paramref name="show"/> factory on the UI thread and return its
    /// result, regardless of the caller's thread. An STA caller that owns a dispatcher (and the owner, if any) runs it
    /// directly; any other thread marshals via the owner's dispatcher, else the application's.
    /// </summary>
    public static T OnUiThread<T>(Func<T> show, Window? owner = null)
    {
        // Checking the apartment and dispatcher first lets a UI-thread caller run synchronously
        // without a dispatcher hop, which would otherwise risk re-entrancy while the dialog is
        // modal.
        var current = Thread.CurrentThread;
        // STA callers with their own dispatcher run directly, unless the owner lives on another thread.
        if (current.GetApartmentState() == ApartmentState.STA
            && System.Windows.Threading.Dispatcher.FromThread(current) is not null
            && (owner is null || owner.CheckAccess()))
            return show();

        // The owner's dispatcher wins over the application's, so a dialog for a window on a
        // secondary UI thread is marshalled to that window's thread.
        var dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
        // With no dispatcher, or one already shutting down, Invoke would throw or never run, so
        // the factory runs on the calling thread instead; CheckAccess also avoids a self-Invoke on
        // the UI thread.
        if (dispatcher is null || dispatcher.CheckAccess() || dispatcher.HasShutdownStarted)
            return show();
        return dispatcher.Invoke(show);
    }
    #endregion

    #region Owner resolution

    /// <summary>
    /// The owner <see cref="FlowDialog"/> prefers: the ACTIVE window when it is usable, else
    /// <c>Application.MainWindow</c> when usable, else the largest usable window.
    /// Null when nothing is usable.
    /// </summary>
    public static Window? ResolveOwner()
    {
        // During startup or after shutdown there is no application and so no window list;
        // returning null lets the dialog go ownerless.
        if (Application.Current is null) return null;
        return FlowDialogOwner.Pick(
            Application.Current.Windows.OfType<Window>().ToList(),
            Application.Current.MainWindow,
            IsUsableOwner);
    }

    /// <summary>
    /// Whether a window can anchor a dialog: eligible (<see cref="FlowDialogOwner.IsEligible"/>),
    /// visible, not minimized, measurable, not transparent, and on screen.
    /// </summary>
    internal static bool IsUsableOwner(Window w)
    {
        // Property reads on a window being torn down can throw, so any failure counts as unusable
        // rather than breaking dialog display.
        try
        {
            return FlowDialogOwner.IsEligible(w)
                && w.IsVisible
                && w.WindowState != WindowState.Minimized
                && w.ActualWidth > 1
                && w.ActualHeight > 1
                && w.Opacity > 0.01
                && IsOnScreen(w);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("FlowDialogHelpers.IsUsableOwner", ex.Message);
            return false; // a window we cannot safely inspect cannot anchor the dialog
        }
    }

    /// <summary>True when the window's rect overlaps a monitor (or, failing that, the virtual screen).</summary>
    private static bool IsOnScreen(Window w)
    {
        // A maximized window's Left/Top are its PRE-maximize position, which can be off-screen
        // even while the window is plainly visible on a monitor. Maximized is always on-screen.
        if (w.WindowState == WindowState.Maximized) return true;

        var l = w.Left;
        var t = w.Top;
        // NaN Left/Top means the position was never set (the system picks it), so the window is
        // not rejected as off-screen.
        if (double.IsNaN(l) || double.IsNaN(t)) return true;

        // Per-monitor test against the native rect when the window has a handle.
        var handle = new WindowInteropHelper(w).Handle;
        // The native rect wins because it reflects the real per-monitor position; a zero-size or
        // failed rect falls through to the virtual-screen check.
        if (handle != nint.Zero && NativeWindowing.GetWindowRect(handle, out var rc) && rc.Width > 0 && rc.Height > 0)
        {
            var rect = new Rect(rc.Left, rc.Top, rc.Width, rc.Height);
            return MonitorGeometry.IsOnAnyMonitor(rect);
        }

        // Fallback: a loose overlap test against the bounding box of all monitors, which can
        // accept gaps between monitors.
        var virtualLeft = SystemParameters.VirtualScreenLeft;
        var virtualTop = SystemParameters.VirtualScreenTop;
        var virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
        var virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;
        var right = l + w.ActualWidth;
        var bottom = t + w.ActualHeight;
        // Any overlap counts, so a window mostly dragged off-screen but still showing one edge
        // stays usable.
        return right > virtualLeft && l < virtualRight && bottom > virtualTop && t < virtualBottom;
    }
    #endregion

    #region Byte formatting

    /// <summary>Human byte count the copy/packages dialogs share (1024-based, up to two decimals, capped at TB).</summary>
    public static string FormatBytes(long bytes)
    {
        var v = (double)bytes;
        int i = 0;
        // The loop stops at TB, so larger values stay in TB, e.g. 2^50 bytes gives "1024 TB"; 1536
        // gives "1.5 KB" and 0 gives "0 B". Negative input never divides and prints as bytes.
        for (; v >= 1024 && i < ByteUnits.Length - 1; v /= 1024, i++)
        {
        }
        return $"{v:0.##} {ByteUnits[i]}";
    }
    #endregion
}

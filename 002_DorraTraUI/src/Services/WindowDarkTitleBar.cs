/*
 * Keeps a window's Windows title bar in dark or light mode to match the app theme by setting a DWM
 * window attribute. Attach registers each window at most once, applies the setting as soon as a
 * native handle exists, and reapplies it whenever ThemeManager raises ThemeApplied until the
 * window closes. IsDark first asks ThemeManager for the active theme, then falls back to the
 * brightness of the AppBackgroundBrush resource, and otherwise reports light.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Interop;
using DorraTra.Core.Logging;
using DorraTra.UI;

namespace DorraTra.UI.Services;

public static class WindowDarkTitleBar
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeOld = 19;

    /// <summary>
    /// Weak keys make Attach idempotent per window without keeping closed windows alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> _attached = new();

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    public static void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);

        if (_attached.TryGetValue(window, out _))
        {
            return;
        }

        _attached.Add(window, new object());

        EventHandler<AppTheme> onTheme = (_, _) =>
        {
            // ThemeApplied may be raised on another thread, and the window can only be touched on
            // its own dispatcher thread.
            if (window.Dispatcher.CheckAccess())
            {
                Sync();
                return;
            }

            window.Dispatcher.BeginInvoke(new Action(Sync));
        };

        // Before SourceInitialized the handle is zero and Apply would just return false, so the
        // first sync waits for it.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Sync();
        }
        else
        {
            window.SourceInitialized += (_, _) => Sync();
        }

        ThemeManager.ThemeApplied += onTheme;
        // The event is static, so without this the handler would keep a closed window reachable.
        window.Closed += (_, _) => ThemeManager.ThemeApplied -= onTheme;

        void Sync()
        {
            Apply(window, IsDark(window));
        }
    }

    public static bool Apply(Window window, bool dark)
    {
        ArgumentNullException.ThrowIfNull(window);

        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            int value = dark ? 1 : 0;
            // Tries the current attribute id first, then the older id if the first call reports
            // failure.
            if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref value, sizeof(int)) == 0)
            {
                return true;
            }

            return DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeOld, ref value, sizeof(int)) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public static bool IsDark(FrameworkElement? scope)
    {
        try
        {
            ThemeManager? manager = ThemeManager.Current;
            if (manager is not null)
            {
                return manager.ActualTheme == AppTheme.Dark;
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("WindowDarkTitleBar", "ThemeManager 조회 실패: " + ex.Message);
        }

        try
        {
            if (scope?.TryFindResource("AppBackgroundBrush") is System.Windows.Media.SolidColorBrush brush)
            {
                return IsDarkColor(brush.Color);
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("WindowDarkTitleBar", "배경 토큰 조회 실패: " + ex.Message);
        }

        return false;
    }

    public static bool IsDarkColor(System.Windows.Media.Color c)
    {
        // The weights sum to 1, so the result is in 0–1: grey (128,128,128) gives about 0.502 and
        // counts as light, while (30,30,30) gives about 0.118 and counts as dark.
        double luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
        return luminance < 0.5;
    }
}

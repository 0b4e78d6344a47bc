using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DorraTra.Core.Logging;
using DorraTra.Platform.Window;
using DorraTra.UI;
using DorraTra.UI.Interop;

namespace DorraTra.UI.Services;

/// <summary>
/// Window-level helpers for hiding a window at start-up and later showing, restoring and raising
/// it; UI-thread only, since every call touches WPF window properties.
/// </summary>
public static class WindowActivation
{
    private const int DWMWA_CLOAK = 13;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Returns true only when DWM accepted the attribute; a zero handle or any failure gives false
    /// so callers can fall back on opacity and taskbar hiding.
    /// </summary>
    private static bool SetCloak(nint hwnd, bool cloak)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            int value = cloak ? 1 : 0;
            // Size is 4 because the attribute value is a 32-bit int; a nonzero HRESULT counts as
            // failure.
            return DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref value, 4) == 0;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("WindowActivation", "DWM 가림 " + (cloak ? "켜기" : "끄기") + " 실패: " + ex.Message);
            return false;
        }
    }

    /// <summary>창을 최소화에서 복원하고 포그라운드로 올린다.</summary>
    public static bool BringToFront(Window? window)
    {
        if (window is null)
        {
            return false;
        }

        return RevealCore(window, RevealOptions.Default, out _);
    }

    /// <summary>HWND 로 창을 올린다 — WinForms/Win32 경로용.</summary>
    public static bool BringToFront(nint hwnd)
    {
        return ForegroundWindow.Bring(hwnd, true, true);
    }

    /// <summary>최소화된 창을 최소화 전 상태(일반 또는 최대화)로 되돌린다.</summary>
    public static void Unminimize(Window? window)
    {
        if (window is null || window.WindowState != WindowState.Minimized)
        {
            return;
        }

        nint hwnd = new WindowInteropHelper(window).Handle;
        window.WindowState = RestoresToMaximized(hwnd) ? WindowState.Maximized : WindowState.Normal;
    }

    /// <summary>프로세스 안에서 이미 기동된 창 중 가장 적절한 하나를 앞으로 올린다.</summary>
    public static bool BringAppToFront(Application? app = null)
    {
        app ??= Application.Current;
        if (app is null)
        {
            return false;
        }

        Window? target = FindRevealTarget(app);
        return target is not null && BringToFront(target);
    }

    // ---- 숨김 시작 / 보이기: 단일 기동 + 필요할 때 기동 ---------------------------------------

    /// <summary>숨김 시작 전 창의 <c>Opacity</c> / <c>ShowInTaskbar</c> / <c>ShowActivated</c> 상태.</summary>
    private static readonly ConditionalWeakTable<Window, HiddenStartState> _hiddenStarts = new();

    /// <summary>
    /// Holds the values StartHidden overwrote, plus the cloaked handle and maximized flag, so
    /// RestoreHiddenStart can put them back exactly once.
    /// </summary>
    private sealed class HiddenStartState
    {
        public double Opacity;
        public bool ShowInTaskbar;
        public bool ShowActivated;
        public nint CloakedHwnd;
        public bool RestoreMaximized;
    }

    /// <summary>주 창을 보이지 않게 한 번 띄웠다가 첫 Loaded 에서 다시 숨긴다.</summary>
    public static void StartHidden(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // An already visible window is left alone; no state is recorded, so a later Reveal
        // restores nothing.
        if (window.IsVisible)
        {
            return;
        }

        HiddenStartState state = new()
        {
            Opacity = window.Opacity,
            ShowInTaskbar = window.ShowInTaskbar,
            ShowActivated = window.ShowActivated,
        };
        // AddOrUpdate replaces any earlier pending state for this window, and the Loaded handler
        // of an older call then sees a different object and does nothing.
        _hiddenStarts.AddOrUpdate(window, state);

        // 불투명도 0 → WPF 가 화면에 올리고 첫 그리기는 제대로 완료하되 화소는 뜨지 않는다.
        window.Opacity = 0;
        window.ShowInTaskbar = false;
        window.ShowActivated = false;

        // 창 핸들을 확보하자마자 DWM 가림(cloak)을 걸어 첫 합성 프레임이 드러나지 않게 한다. 가림이 실패해도 불투명도/작업 표시줄 방식이 안전망으로 그대로 동작한다.
        try
        {
            // EnsureHandle creates the HWND before Show so the cloak is in place before the first
            // composed frame.
            nint hwnd = new WindowInteropHelper(window).EnsureHandle();
            if (SetCloak(hwnd, true))
            {
                // Only a handle that was actually cloaked is stored, so uncloaking is skipped when
                // cloaking failed.
                state.CloakedHwnd = hwnd;
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("WindowActivation", "StartHidden 핸들 준비 실패: " + ex.Message);
        }

        // 최대화 이력을 기억해 둔다 — 펼칠 때 원래 상태로 돌아가야 하니까. Show() 전에 일반 크기로
        // 바꿔 둔다.
        if (window.WindowState == WindowState.Maximized)
        {
            // Show() happens at normal size; the maximized state comes back in RestoreHiddenStart.
            state.RestoreMaximized = true;
            window.WindowState = WindowState.Normal;
        }

        // 첫 Loaded 에서 창을 다시 숨긴다.
        window.Loaded += HideOnFirstLoad;

        try
        {
            window.Show();
        }
        catch (InvalidOperationException ex)
        {
            // Show() 가 실패했으니 바꾼 속성과 Loaded 핸들러를 되돌려 놓는다.
            window.Loaded -= HideOnFirstLoad;
            // Puts back opacity, taskbar, activation and cloak so a failed Show leaves the window
            // as it was.
            RestoreHiddenStart(window);
            DiagLog.Warn("WindowActivation", "숨김 시작 실패: " + ex.Message);
        }


        void HideOnFirstLoad(object? s, RoutedEventArgs e)
        {
            window.Loaded -= HideOnFirstLoad;
            // If Reveal already consumed the state, or a newer StartHidden replaced it, the window
            // is meant to stay visible and must not be hidden here.
            if (!_hiddenStarts.TryGetValue(window, out HiddenStartState? current) || !ReferenceEquals(current, state))
            {
                return;
            }

            try
            {
                window.Hide();
            }
            catch (InvalidOperationException ex)
            {
                DiagLog.Warn("WindowActivation", "StartHidden Hide 실패: " + ex.Message);
            }

            // Hidden again with its real properties restored, so a later plain Show looks normal.
            RestoreHiddenStart(window);
        }
    }

    /// <summary>창을 옵션에 따라 보이고, 보이기(또는 전경 전환)에 성공했는지 돌려준다.</summary>
    public static bool Reveal(Window window, RevealOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(window);

        // The return value of RevealCore only marks whether an exception occurred; callers here
        // get whether the window became visible or came to the foreground.
        RevealCore(window, options ?? RevealOptions.Default, out bool success);
        return success;
    }

    /// <summary>보이기 루틴의 실제 구현.</summary>
    private static bool RevealCore(Window window, RevealOptions o, out bool success)
    {
        // False stays the result on any exception path.
        success = false;
        try
        {
            // 숨김 시작 상태를 먼저 되돌린다.
            bool restored = RestoreHiddenStart(window);

            // 작업 표시줄 항목은 옵션이 있으면 그대로 따른다.
            if (o.ShowInTaskbar is { } taskbar)
            {
                window.ShowInTaskbar = taskbar;
            }
            else if (!restored && window.Opacity <= 0 && !window.ShowInTaskbar)
            {
                // A window still at opacity 0 without taskbar entry but with no recorded state was
                // probably hidden by other means; it gets a taskbar entry so it can be found.
                window.ShowInTaskbar = true;
            }

            if (window.Opacity <= 0)
            {
                window.Opacity = 1;
            }

            // 최소화 판정에는 WPF `WindowState.Minimized` 뿐 아니라 Win32 상태도 함께 쓴다.
            nint hwnd = new WindowInteropHelper(window).Handle;
            // WPF can report Normal while Win32 already has the window iconic, so both are
            // checked.
            bool nativeMinimized = window.WindowState == WindowState.Minimized ||
                                   (hwnd != IntPtr.Zero && NativeWindowing.IsIconic(hwnd));
            // Read before showing or restoring, because those change the restore-to-maximized
            // flag.
            bool nativeMaximized = nativeMinimized && RestoresToMaximized(hwnd);

            if (o.RescueOffscreen && hwnd != IntPtr.Zero)
            {
                RescueIfOffscreen(window, hwnd);
            }

            // 보이지 않는 창은 먼저 표시한다.
            if (!window.IsVisible)
            {
                bool saved = window.ShowActivated;
                // Maximizing a window that is not being activated goes through Normal around Show
                // so it does not take focus while it is shown.
                bool restoreToMaximized = !o.BringToForeground && window.WindowState == WindowState.Maximized;
                if (restoreToMaximized)
                {
                    // 일반 크기로 보인 뒤 최대화를 되돌린다.
                    window.WindowState = WindowState.Normal;
                }

                if (!o.BringToForeground)
                {
                    window.ShowActivated = false;
                }

                try
                {
                    window.Show();
                }
                finally
                {
                    // finally keeps the caller's ShowActivated even if Show throws.
                    window.ShowActivated = saved;
                }

                if (restoreToMaximized)
                {
                    window.WindowState = WindowState.Maximized;
                }

                // 표시 뒤 핸들을 다시 얻어 화면 밖 위치를 한 번 더 점검한다.
                hwnd = new WindowInteropHelper(window).Handle;
                if (o.RescueOffscreen)
                {
                    RescueIfOffscreen(window, hwnd);
                }
            }

            if (nativeMinimized || window.WindowState == WindowState.Minimized)
            {
                // 최대화에서 최소화된 창은 최대화로 되돌린다.
                if (nativeMaximized)
                {
                    window.WindowState = WindowState.Maximized;
                }
                else if (o.BringToForeground)
                {
                    window.WindowState = WindowState.Normal;
                }
                else if (hwnd != IntPtr.Zero)
                {
                    // 활성화하지 않고 최소화만 푼다.
                    NativeWindowing.ShowWindow(hwnd, NativeWindowing.SW_SHOWNOACTIVATE);
                }
                else
                {
                    window.WindowState = WindowState.Normal;
                }
            }

            if (!o.BringToForeground)
            {
                // 여기서는 성공 여부가 창의 가시성을 따른다.
                success = window.IsVisible;
                // Returns true because no exception occurred; success reports visibility.
                return true;
            }

            window.Activate();

            // 이미 Topmost 인 창(확장 오버레이 등)의 Activate() 는 WPF 가 SetWindowPos Z 순서 변경을 생략할 수 있어 z 순서를 명시적으로 올려 준다.
            bool wasTopmost = window.Topmost;
            // Switching Topmost on and back off forces a SetWindowPos that raises the z-order and
            // leaves the original Topmost value.
            window.Topmost = true;
            window.Topmost = wasTopmost;

            // ForceForeground 가 false 여도 이미 창을 보여 줬으니 호출자에게 실패로 돌리지 않는다.
            bool foreground = ForceForeground(hwnd, o.UseAttachThreadInput);
            success = foreground || window.IsVisible;
            if (!foreground)
            {
                DiagLog.Info("WindowActivation", "창을 보였지만 전경 전환은 포커스 잠금에 막혔습니다(작업 표시줄 깜빡임으로 대신).");
            }

            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("WindowActivation", "창을 앞으로 올리지 못했습니다: " + ex.Message);
            return false;
        }
    }

    /// <summary>저장해 둔 진입 상태를 되돌리고 상태를 없앤다 — 활성 창 또는 부재중 펼치기가 숨김 창을 실제로 보일 때 사용한다.</summary>
    /// <returns>저장된 숨김 시작 상태가 있어서 되돌렸으면 true, 아니면 false.</returns>
    private static bool RestoreHiddenStart(Window window)
    {
        // No state means the window was not started hidden, or has already been revealed;
        // restoring never happens twice.
        if (!_hiddenStarts.TryGetValue(window, out HiddenStartState? state))
        {
            return false;
        }

        // Removed first so a throw further down cannot leave a state that would be restored again
        // later.
        _hiddenStarts.Remove(window);

        // Re-maximized only when nothing else has changed the state since StartHidden.
        if (state.RestoreMaximized && window.WindowState == WindowState.Normal)
        {
            try
            {
                window.WindowState = WindowState.Maximized;
            }
            catch (InvalidOperationException ex)
            {
                DiagLog.Warn("WindowActivation", "최대화 복원 실패: " + ex.Message);
            }
        }

        if (state.CloakedHwnd != IntPtr.Zero)
        {
            SetCloak(state.CloakedHwnd, false);
        }

        window.Opacity = state.Opacity;
        window.ShowInTaskbar = state.ShowInTaskbar;
        window.ShowActivated = state.ShowActivated;
        return true;
    }

    /// <summary>아직 대기 중인 숨김 시작 상태가 있는지.</summary>
    internal static bool IsHiddenStartPending(Window window) => _hiddenStarts.TryGetValue(window, out _);

    /// <summary>이 창이 복원 시 최대화로 돌아가는지 — Win32 WINDOWPLACEMENT 로 판정한다.</summary>
    private static bool RestoresToMaximized(nint hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        // WINDOWPLACEMENT needs length set to its own size before the call.
        NativeWindowing.WINDOWPLACEMENT placement = new NativeWindowing.WINDOWPLACEMENT { length = Marshal.SizeOf<NativeWindowing.WINDOWPLACEMENT>() };
        return NativeWindowing.GetWindowPlacement(hwnd, ref placement) &&
               (placement.flags & NativeWindowing.WPF_RESTORETOMAXIMIZED) != 0;
    }

    /// <summary>창이 화면 밖에 있으면 작업 영역 안으로 옮긴다.</summary>
    private static void RescueIfOffscreen(Window window, nint hwnd)
    {
        // Only normal windows are moved; maximized and minimized positions are left to the system.
        if (hwnd == IntPtr.Zero || window.WindowState != WindowState.Normal)
        {
            return;
        }

        if (!NativeWindowing.GetWindowRect(hwnd, out NativeWindowing.RECT rect))
        {
            return;
        }

        if (MonitorGeometry.ComputeRescue(new Rect(rect.Left, rect.Top, rect.Width, rect.Height)) is not { } work)
        {
            return;
        }

        // Resized only when the rescue rect differs by more than half a pixel; otherwise
        // SWP_NOSIZE keeps the current size, e.g. 800x600 against 800.3x600 is only moved.
        bool resized = Math.Abs(work.Width - rect.Width) > 0.5 ||
                       Math.Abs(work.Height - rect.Height) > 0.5;
        uint flags = NativeWindowing.SWP_NOZORDER | NativeWindowing.SWP_NOACTIVATE |
                     (resized ? 0u : NativeWindowing.SWP_NOSIZE);
        NativeWindowing.SetWindowPos(hwnd, IntPtr.Zero,
            (int)work.Left, (int)work.Top, (int)work.Width, (int)work.Height, flags);

        DiagLog.Info("WindowActivation",
            $"화면 밖 창을 옮겼습니다: ({rect.Left},{rect.Top} {rect.Width}x{rect.Height}) → ({work.Left},{work.Top} {work.Width}x{work.Height})");
    }

    /// <summary>전경 전환 폴백.</summary>
    private static bool ForceForeground(nint hwnd, bool useAttach)
    {
        return ForegroundWindow.Bring(hwnd, useAttach, false);
    }

    /// <summary>창이 전경화 대상이 될 수 있는 창인지.</summary>
    internal static bool IsActivatable(Window w)
    {
        if (w is FlowToastHost.ToastWindow)
        {
            return false; // 토스트는 클릭해도 앞으로 나오지 않는 알림
        }

        // While a hidden start is pending, ShowActivated is temporarily false, so the saved value
        // decides.
        bool showActivated = _hiddenStarts.TryGetValue(w, out HiddenStartState? state)
            ? state.ShowActivated
            : w.ShowActivated;
        if (!showActivated)
        {
            return false; // 뜰 때마다 포커스를 뺏지 않도록 만들어진 창은 전경화 대상이 아니다
        }

        nint handle = new WindowInteropHelper(w).Handle;

        // WS_EX_TOOLWINDOW 또는 WS_EX_NOACTIVATE 창은 제외한다.
        if (handle != IntPtr.Zero &&
            (NativeWindowing.GetExStyle(handle) & (NativeWindowing.WS_EX_TOOLWINDOW | NativeWindowing.WS_EX_NOACTIVATE)) != 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>이미 기동된 창 가운데 보일 만한 것 하나를 고른다 — <c>app.MainWindow</c>가 전경화 대상이면 그 창을, 아니면 보이는 창을, 없으면 첫 숨은 창을 고른다.</summary>
    internal static Window? FindRevealTarget(Application app)
    {
        Window? main = app.MainWindow;
        if (main is not null && IsActivatable(main))
        {
            return main;
        }

        // Preference: activatable main window, then the first visible activatable window, then the
        // first hidden one.
        Window? firstHidden = null;
        foreach (Window candidate in app.Windows)
        {
            if (ReferenceEquals(candidate, main) || !IsActivatable(candidate))
            {
                continue;
            }

            if (candidate.IsVisible)
            {
                return candidate;
            }

            firstHidden ??= candidate;
        }

        return firstHidden;
    }
}

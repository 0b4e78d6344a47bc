/*
 * Keeps tooltips and popups from showing or staying open on windows the user cannot see, and keeps
 * tooltips from opening when the pointer is elsewhere. Register installs process-wide class
 * handlers once. Opening tooltips are vetoed when their window is away, or when the pointer is
 * outside the element and no navigation key was pressed in the last three seconds. Opened tooltips
 * are tracked in a locked set until they close. Every loaded window is hooked so that minimizing,
 * hiding, closing or deactivating it closes the tooltips it owns, and popups too except on
 * deactivation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.UI.Interop;

namespace DorraTra.UI.Services;

public static class GhostPopupGuard
{
    /// <summary>
    /// Weak keys, so hooking a window does not keep it alive; an entry only marks that Attach
    /// already added its handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> _hooked = new();
    /// <summary>
    /// Tooltips that raised Opened and have not yet raised Closed. Every access takes a lock on the
    /// set itself.
    /// </summary>
    private static readonly HashSet<ToolTip> _open = new();
    private static bool _registered;
    /// <summary>
    /// Environment.TickCount64 in milliseconds at the last navigation key; 0 means none recorded.
    /// </summary>
    private static long _lastNavKeyTick;

    /// <summary>
    /// For example, a navigation key at tick 10,000 lets tooltips open without the pointer until
    /// tick 13,000.
    /// </summary>
    internal static readonly TimeSpan KeyboardToolTipWindow = System.TimeSpan.FromSeconds(3);

    internal static void Register()
    {
        // Class handlers cannot be removed, so a second registration would run every handler
        // twice.
        if (_registered) return;
        _registered = true;

        EventManager.RegisterClassHandler(
            typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((s, _) => { if (s is ToolTip t) OnToolTipOpened(t); }));
        EventManager.RegisterClassHandler(
            typeof(ToolTip), ToolTip.ClosedEvent,
            new RoutedEventHandler((s, _) =>
            {
                if (s is ToolTip t) lock (_open) _open.Remove(t);
            }));
        // Hooks every window as it loads; Attach skips windows it has already hooked.
        EventManager.RegisterClassHandler(
            typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { if (s is Window w) Attach(w); }));
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement), ToolTipService.ToolTipOpeningEvent,
            new ToolTipEventHandler(OnToolTipOpening));
        EventManager.RegisterClassHandler(
            typeof(FrameworkContentElement), ToolTipService.ToolTipOpeningEvent,
            new ToolTipEventHandler(OnToolTipOpening));
        // handledEventsToo means keys that a control already consumed, such as Tab moving focus,
        // still count as navigation.
        EventManager.RegisterClassHandler(
            typeof(UIElement), Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(OnPreviewKeyDown), handledEventsToo: true);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+arrow
        // is still recognized.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // The counted keys are Tab, the four arrows (a contiguous enum range from Left to Down),
        // F6, and F10 with both Ctrl and Shift held.
        bool navigation = key == Key.Tab
            || (key >= Key.Left && key <= Key.Down)
            || key == Key.F6
            || (key == Key.F10 && (Keyboard.Modifiers & (ModifierKeys.Shift | ModifierKeys.Control))
                                  == (ModifierKeys.Shift | ModifierKeys.Control));
        if (navigation)
        {
            NoteKeyboardNavigation();
        }
    }

    internal static void NoteKeyboardNavigation()
    {
        Interlocked.Exchange(ref _lastNavKeyTick, System.Environment.TickCount64);
    }

    internal static void ResetKeyboardNavigation()
    {
        Interlocked.Exchange(ref _lastNavKeyTick, 0);
    }

    private static bool RecentKeyboardNavigation()
    {
        long at = Interlocked.Read(ref _lastNavKeyTick);
        // No recorded key, or one cleared by ResetKeyboardNavigation, never counts as recent.
        if (at == 0) return false;
        long age = System.Environment.TickCount64 - at;
        return age <= (long)KeyboardToolTipWindow.TotalMilliseconds;
    }

    private static bool PointerInside(DependencyObject d)
    {
        // Elements that are not UIElements cannot be hit-tested this way, so they are treated as
        // under the pointer and never vetoed.
        if (d is not UIElement el) return true;
        if (el.IsMouseOver) return true;
        try
        {
            // Once the element is detached from any presentation source, the pointer counts as
            // outside it.
            if (PresentationSource.FromVisual(el) is null) return false;
            var p = Mouse.GetPosition(el);
            // Compares the pointer, relative to the element, against its render size, edges
            // included.
            return p.X >= 0 && p.Y >= 0
                && p.X <= el.RenderSize.Width && p.Y <= el.RenderSize.Height;
        }
        catch (InvalidOperationException)
        {
            // If the pointer position cannot be read, the tooltip is allowed rather than
            // suppressed.
            return true;
        }
    }

    private static void OnToolTipOpening(object sender, ToolTipEventArgs e)
    {
        if (e.Handled || sender is not DependencyObject owner) return;
        // Prefers the element that raised the event, and falls back to the handler's sender.
        var origin = e.OriginalSource as DependencyObject ?? owner;
        var window = OwnerWindowOf(origin);
        if (window is not null && IsAway(window))
        {
            // Marking the event handled cancels the tooltip before it opens.
            e.Handled = true;
            return;
        }
        // Tooltips may open without the pointer inside only during the keyboard window; for
        // example, one opened by focus after Tab.
        if (!PointerInside(origin) && !RecentKeyboardNavigation())
            e.Handled = true;
    }

    private static void OnToolTipOpened(ToolTip t)
    {
        lock (_open) _open.Add(t);

        // A tooltip's owner is its placement target, or its logical parent when no target is set.
        var owner = t.PlacementTarget ?? t.Parent;
        var window = owner is null ? null : OwnerWindowOf(owner);
        if (window is null || !IsAway(window)) return;

        // Closing is queued at Send priority rather than done inside the Opened handler.
        _ = t.Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
        {
            // Checks again when it runs, because the tooltip or window may have changed after the
            // close was queued.
            if (!t.IsOpen || !IsAway(window)) return;
            try
            {
                t.SetCurrentValue(ToolTip.IsOpenProperty, false);
            }
            catch (InvalidOperationException ex)
            {
                DiagLog.Warn(nameof(GhostPopupGuard), "숨은 창 툴팁 닫기 실패: " + ex.Message);
            }
        });
    }

    private static Window? OwnerWindowOf(DependencyObject d)
    {
        try
        {
            // Returns the object itself if it is a window; otherwise it returns the window that
            // contains it.
            return (d as Window) ?? Window.GetWindow(d);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>창이 눈에 보이지 않는 상태인가 (트레이로 숨김/최소화/cloak).</summary>
    public static bool IsAway(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // WPF state is checked first; hidden or minimized windows count as away even without a
        // native handle.
        if (!window.IsVisible || window.WindowState == WindowState.Minimized) return true;
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        // A visible window with no handle yet has no native state to check, so it counts as
        // present.
        if (hwnd == IntPtr.Zero) return false;
        // IsIconic reports the native minimized state, which is checked alongside WindowState.
        if (NativeWindowing.IsIconic(hwnd)) return true;
        int rc = NativeWindowing.DwmGetWindowAttribute(
            hwnd, NativeWindowing.DWMWA_CLOAKED, out int cloaked, sizeof(int));
        // Only a successful call (0) reporting a nonzero cloak flag counts as away.
        return rc == 0 && cloaked != 0;
    }

    /// <summary>창 생명주기 훅 — 숨김/최소화/닫힘/비활성화 때 그 창의 툴팁·팝업을 닫는다.</summary>
    public static void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Prevents adding a second set of handlers when Attach runs both from Loaded and from a
        // direct call.
        if (_hooked.TryGetValue(window, out _)) return;
        _hooked.Add(window, new object());

        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Minimized) CloseFor(window, popupsToo: true);
        };
        window.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool visible && !visible)
                CloseFor(window, popupsToo: true);
        };
        // Deactivation closes only tooltips; the window's open popups stay as they are.
        window.Deactivated += (_, _) => CloseFor(window, popupsToo: false);
        window.Closing += (_, e) =>
        {
            // Skipped when an earlier Closing handler cancelled the close, since the window stays
            // up.
            if (!e.Cancel) CloseFor(window, popupsToo: true);
        };
    }

    /// <summary>모든 창의 열린 툴팁을 닫는다. 전역 단축키 핸들러처럼 창을 모르는 경로용.</summary>
    public static int CloseAllToolTips() => CloseToolTips(null);

    /// <summary>특정 창의 툴팁·(옵션) 팝업을 닫는다. 닫은 수 반환.</summary>
    public static int CloseFor(Window window, bool popupsToo)
    {
        ArgumentNullException.ThrowIfNull(window);
        int count = CloseToolTips(window);
        if (!popupsToo) return count;

        // Finds the popups in the window's visual tree and copies them into a list before any of
        // them is closed.
        foreach (var popup in FlowVisualTree.FindDescendants<Popup>(window).ToList())
        {
            if (!popup.IsOpen) continue;
            try
            {
                popup.SetCurrentValue(Popup.IsOpenProperty, false);
                // Counts only popups that closed without an exception.
                count++;
            }
            catch (InvalidOperationException ex)
            {
                DiagLog.Warn(nameof(GhostPopupGuard), "팝업 닫기 실패: " + ex.Message);
            }
        }
        return count;
    }

    internal static bool BelongsTo(ToolTip tt, Window window)
    {
        var owner = tt.PlacementTarget ?? tt.Parent;
        if (owner is null) return false;
        // An owner belongs to the window when Window.GetWindow returns it or when it lies in that
        // window's visual tree.
        return Window.GetWindow(owner) == window
               || FlowVisualTree.IsDescendantOf(owner, window);
    }

    private static int CloseToolTips(Window? window)
    {
        ToolTip[] snapshot;
        // Closing a tooltip raises Closed, whose handler removes it from _open, so the loop walks
        // a copy instead of the live set.
        lock (_open) snapshot = _open.ToArray();
        int count = 0;
        foreach (var tt in snapshot)
        {
            try
            {
                if (!tt.IsOpen) continue;
                // A null window closes open tooltips in all windows.
                if (window is not null && !BelongsTo(tt, window)) continue;
                // SetCurrentValue changes IsOpen without discarding any binding or local value set
                // on it.
                tt.SetCurrentValue(ToolTip.IsOpenProperty, false);
                count++;
            }
            catch (InvalidOperationException ex)
            {
                DiagLog.Warn(nameof(GhostPopupGuard), "툴팁 닫기 실패: " + ex.Message);
            }
        }
        return count;
    }
}

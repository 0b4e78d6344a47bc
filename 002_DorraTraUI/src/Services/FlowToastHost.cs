/*
 * Shows transient notifications on the WPF UI thread, either as borderless topmost windows stacked
 * at the bottom-right of a monitor's work area or as controls added to a caller's panel. Public
 * calls may come from any thread: untagged repeats are filtered first, and the rest of the work is
 * posted to the dispatcher. There, a same-tag window is replaced, the oldest windows beyond the
 * visible limit are closed, a sound is played if the type's severity is high enough, and an entry
 * is added to a bounded history that keeps the newest first. Every window is kept in the shared
 * active list. A new window pushes older ones upward, and each close removes the window from the
 * list and restacks the rest. Progress windows skip these steps, are returned wrapped in a handle
 * and have no auto-close until finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace DorraTra.UI.Services;

/// <summary>
/// FlowToast 호스트 서비스.
/// ToastWindow 를 통해 알림을 띄우고, 자동 닫기/직접 닫기/애니메이션을 처리합니다.
/// 섹션:
///   1. 명시적 인스턴스 API     — Show / ShowInPanel / Dismiss / ShowProgress
///   2. 개별 토스트 창            — ToastWindow (slide/fade/autoClose)
///   3. Helper 메서드             — MapVariant / DefaultTitle / CloseByTag / EnforceMaxVisible
/// </summary>
public static class FlowToastHost
{
    #region ── 1. 명시적 인스턴스 API ────────────────────────────────────────
    // ════════════════════════════════════════════════════════════════════════

    private static readonly List<ToastWindow> _active = new();
    // 알림 레이아웃 단일 진입점 — 위치/크기 튜닝 지점.
    public static double ToastWidth { get; set; } = 360;
    /// <summary>
    /// BottomMargin and RightMargin are distances in device-independent units from the work area's
    /// bottom and right edges, used by both SlideIn and RearrangeActive; e.g. work-area right 1920,
    /// margin 20 and ToastWidth 360 give a left edge of 1540.
    /// </summary>
    public static double BottomMargin { get; set; } = 20; 
    public static double RightMargin { get; set; } = 20;
    public static double ToastGap { get; set; } = 8;
    /// <summary>
    /// Slide-in starts and slide-out ends at the work-area right edge plus this gap, so the window
    /// is fully off the monitor at both ends.
    /// </summary>
    public static double OffscreenRightGap { get; set; } = 20;
    /// <summary>
    /// Floor for the time left when a hover pauses auto-close: if only 100 ms remain when the
    /// pointer enters, leaving restarts the timer with 800 ms.
    /// </summary>
    public static double HoverPauseMinimumMs { get; set; } = 800;
    /// <summary>
    /// The fade timings are used only by panel toasts from ShowInPanel; window toasts become opaque
    /// at once and slide instead.
    /// </summary>
    public static double FadeInMs { get; set; } = 180;
    public static double FadeOutMs { get; set; } = 220;
    public static double SlideInMs { get; set; } = 300;   // 슬라이드인 시간 (ms)
    /// <summary>
    /// Duration of the AnimateTo moves that shift stacked windows when one is added or removed.
    /// </summary>
    public static double RepositionMs { get; set; } = 220;
    public static double SlideOutMs { get; set; } = 250; // 슬라이드아웃 시간 (ms)
    public static double FallbackHeight { get; set; } = 80; // 높이 미측정(0)일 때 대체값 — 대략 1줄 토스트 높이.

    /// <summary>
    /// PushHistory trims from the oldest end after each insert, so with 0 the history is emptied
    /// every time.
    /// </summary>
    public static int MaxHistory { get; set; } = 100;
    /// <summary>
    /// Newest entry is at index 0; it is changed only inside dispatcher callbacks, so bound views
    /// are updated on the UI thread.
    /// </summary>
    public static ObservableCollection<FlowToastRecord> History { get; } = new();

    /// <summary>
    /// Read from the settings once, at type initialization; a later settings change takes effect
    /// only if this property is assigned again.
    /// </summary>
    public static bool PlaySounds { get; set; } = DorraTra.Platform.Settings.ToastSoundSettings.IsEnabled();

    /// <summary>
    /// Untagged toasts with the same title, message and type that arrive within this many
    /// milliseconds of the last accepted one are dropped; 0 or less turns the check off.
    /// </summary>
    public static int DedupThresholdMs { get; set; } = 400;
    /// <summary>
    /// Maps each dedup key to the time it was last accepted; it is locked with _dedupLock because
    /// Show and ShowInPanel run the check on the caller's thread.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _recentKeyTimes = new();
    private static readonly object _dedupLock = new();
    /// <summary>
    /// Once the map holds more keys than this, IsDuplicateWithinThreshold prunes it back to this
    /// count.
    /// </summary>
    private const int DedupMaxEntries = 64;

    /// <summary>
    /// Delay before a finished progress window slides out: the success value or the error value,
    /// depending on the result passed to Finish.
    /// </summary>
    public static double SuccessFinishSeconds { get; set; } = 3;
    public static double ErrorFinishSeconds { get; set; } = 4;
    /// <summary>
    /// The limit counts only non-progress windows that are not closing; 0 or a negative value turns
    /// it off.
    /// </summary>
    public static int MaxVisible { get; set; } = 5;
    /// <summary>
    /// With Warning as the minimum, Info and Success toasts make no sound and Warning and Error do.
    /// </summary>
    public static FlowToastType MinSoundLevel { get; set; } = FlowToastType.Warning;

    /// <summary>Undo 토스트의 액션 버튼 라벨.</summary>
    internal static string UndoActionLabel => SharedText.Get("Toast_UndoAction", "되돌리기", "Undo");

    /// <summary>
    /// The dedup check runs before marshaling and only for untagged toasts, because a tagged toast
    /// replaces its predecessor instead. Everything else is posted asynchronously, so the window
    /// does not exist yet when this returns. Without a current Application, nothing happens.
    /// </summary>
    public static void Show(string message, FlowToastType type = FlowToastType.Info, double durationSeconds = 3.0, string? tag = null, FlowToastAction? primaryAction = null, FlowToastAction? secondaryAction = null, string? title = null, Action? dismissedCallback = null)
    {
        if (tag is null && IsDuplicateWithinThreshold(title, message, type))
            return;
        var app = Application.Current;
        if (app is null) return;
        app.Dispatcher.InvokeAsync(() =>
        {
            // The same-tag window is closed first so that EnforceMaxVisible no longer counts it;
            // ForceClose marks it closing, and the visible filter skips it.
            CloseByTag(tag);
            // incoming: 1 reserves a slot for the new toast: with MaxVisible 5 and five visible
            // windows, excess is 5 + 1 - 5 = 1, so the oldest one closes.
            EnforceMaxVisible(incoming: 1);
            if (PlaySounds) PlaySoundFor(type);
            PushHistory(title ?? DefaultTitle(type), message, type);
            var toast = new ToastWindow(message, type, durationSeconds, tag, primaryAction, secondaryAction, false, null, title, dismissedCallback);
            // The window is added before Show so that tag lookups, the limit and stacking see it.
            // SlideIn skips the window itself when it pushes the others up.
            _active.Add(toast);
            toast.Show();
        });
    }

    /// <summary>
    /// Asynchronous; it closes the first active window whose constructor tag matches, without
    /// animation. Panel toasts are not affected.
    /// </summary>
    public static void Dismiss(string tag)
    {
        var app = Application.Current;
        if (app is null) return;
        app.Dispatcher.InvokeAsync(() => CloseByTag(tag));
    }

    /// <summary>
    /// On the UI thread the window is created at once and the handle is returned already bound.
    /// From another thread the handle starts empty and is bound later by ApplyWindow. Without an
    /// Application it is never bound.
    /// </summary>
    public static FlowToastProgressHandle ShowProgress(string title, string? initialMessage = null)
    {
        var app = Application.Current;
        if (app is null) return new FlowToastProgressHandle(null);
        if (app.Dispatcher.CheckAccess())
            return new FlowToastProgressHandle(CreateProgressWindow(title, initialMessage));
        var handle = new FlowToastProgressHandle(null);
        app.Dispatcher.InvokeAsync(() => handle.ApplyWindow(CreateProgressWindow(title, initialMessage)));
        return handle;
    }

    /// <summary>
    /// A non-cancellable request goes to the simple overload and onCancel is dropped. The handle is
    /// created before the window so that the Cancel button's action can point at handle.Cancel.
    /// </summary>
    public static FlowToastProgressHandle ShowProgress(string title, string? initialMessage, bool cancellable, Action? onCancel = null)
    {
        if (!cancellable) return ShowProgress(title, initialMessage);

        var handle = new FlowToastProgressHandle(null, onCancel);
        var app = Application.Current;
        if (app is null) return handle;

        var cancelAction = new FlowToastAction(UI.Resources.Strings.Cancel, handle.Cancel);
        if (app.Dispatcher.CheckAccess())
            handle.ApplyWindow(CreateProgressWindow(title, initialMessage, cancelAction));
        else
            app.Dispatcher.InvokeAsync(() => handle.ApplyWindow(CreateProgressWindow(title, initialMessage, cancelAction)));
        return handle;
    }

    /// <summary>
    /// Progress windows skip dedup, tag replacement, the visible limit, sound and history. Duration
    /// 0 and isProgress leave them without an auto-close timer. The title is passed both as the
    /// description and as the custom title, and initialMessage becomes the progress subtitle. A
    /// cancel action becomes the primary button, which slides the window out after its callback
    /// runs.
    /// </summary>
    private static ToastWindow CreateProgressWindow(string title, string? initialMessage, FlowToastAction? cancel = null)
    {
        var window = new ToastWindow(title, FlowToastType.Info, 0, null, cancel, null, true, initialMessage, title, null);
        _active.Add(window);
        window.Show();
        return window;
    }

    /// <summary>
    /// 되돌리기 액션이 붙은 토스트를 띄웁니다.
    /// 사용자가 표시 중에 누르면 <paramref name="undo"/> 를 실행하고,
    /// 누르지 않은 채 닫히면 <paramref name="onExpired"/> 를 실행합니다.
    /// </summary>
    public static void ShowUndo(string message, Action undo, double durationSeconds = 6.0, string? tag = null, Action? onExpired = null)
    {
        ArgumentNullException.ThrowIfNull(undo);
        // The flag is shared by both lambdas. It is set before undo runs, so when the window later
        // closes and fires the dismissed callback, onExpired is skipped. If the toast closes
        // without a click, the flag is still false and onExpired runs.
        bool undone = false;
        // With no tag, this passes through Show's dedup check; if it is dropped as a repeat, no
        // window appears and neither undo nor onExpired ever runs.
        Show(message, FlowToastType.Info, durationSeconds, tag, new FlowToastAction(UndoActionLabel, () =>
        {
            undone = true;
            undo();
        }),
        dismissedCallback: onExpired is null ? null : () =>
        {
            if (!undone) onExpired();
        });
    }

    /// <summary>
    /// Posts to the dispatcher even when already on it, so the entry appears after the current work
    /// item; without an Application the entry is silently dropped.
    /// </summary>
    private static void PushHistory(string title, string message, FlowToastType type)
    {
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            History.Insert(0, new FlowToastRecord { Title = title, Message = message, Type = type, TimeUtc = DateTime.UtcNow });
            while (History.Count > MaxHistory) History.RemoveAt(History.Count - 1);
        });
    }

    /// <summary>
    /// Builds the key from title, message and type, so a null title and an empty title match. A
    /// dropped repeat does not refresh the stored time. With the default 400 ms and calls every 300
    /// ms, the call at 0 is accepted, 300 is dropped and 600 is accepted because 600 - 0 is at
    /// least 400.
    /// </summary>
    private static bool IsDuplicateWithinThreshold(string? title, string message, FlowToastType type)
    {
        if (DedupThresholdMs <= 0) return false;
        var key = $"{title ?? string.Empty}|{message}|{type}";
        var now = DateTime.UtcNow;
        lock (_dedupLock)
        {
            if (_recentKeyTimes.TryGetValue(key, out var last) && (now - last).TotalMilliseconds < DedupThresholdMs) return true;
            _recentKeyTimes[key] = now;
            // Pruning first removes keys older than the threshold. If more than 64 are still left,
            // the oldest are removed until exactly 64 remain. Each key set is copied to a list
            // before removal so the dictionary is not changed while it is being enumerated.
            if (_recentKeyTimes.Count > DedupMaxEntries)
            {
                var cutoff = now.AddMilliseconds(-DedupThresholdMs);
                foreach (var k in _recentKeyTimes.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList()) _recentKeyTimes.Remove(k);
                if (_recentKeyTimes.Count > DedupMaxEntries)
                    foreach (var k in _recentKeyTimes.OrderBy(kv => kv.Value).Take(_recentKeyTimes.Count - DedupMaxEntries).Select(kv => kv.Key).ToList()) _recentKeyTimes.Remove(k);
            }
        }
        return false;
    }

    /// <summary>
    /// Mutable per-toast state shared by the ShowInPanel closures; it keeps the exact delegate
    /// instances so Cleanup can unsubscribe them.
    /// </summary>
    private sealed class PanelToastState
    {
        public DispatcherTimer? CloseTimer;
        public EventHandler? TickHandler;
        public MouseEventHandler? MouseEnterHandler;
        public MouseEventHandler? MouseLeaveHandler;
        public EventHandler? DismissedHandler;
        public MouseButtonEventHandler? ClickHandler;
        public TimeSpan? PausedRemaining;
        public DateTime StartedAt;
        public bool IsClosing;
    }

    /// <summary>
    /// Applies the same dedup, sound and history steps as Show. The toast becomes a child of the
    /// caller's panel and is not added to _active, so MaxVisible, Dismiss, CloseByTag and
    /// CleanupAll do not touch it.
    /// </summary>
    public static void ShowInPanel(System.Windows.Controls.Panel container, string message, FlowToastType type = FlowToastType.Info, double durationSeconds = 3.0, string? title = null, string? tag = null)
    {
        // Throws on the calling thread before anything is posted to the dispatcher.
        if (container is null) throw new ArgumentNullException(nameof(container));
        if (tag is null && IsDuplicateWithinThreshold(title, message, type)) return;
        var app = Application.Current;
        if (app is null) return;
        app.Dispatcher.InvokeAsync(() =>
        {
            if (tag is not null)
            {
                // Looping backwards keeps indices valid after RemoveAt. Matching earlier toasts in
                // this container are removed at once, without a fade.
                for (int i = container.Children.Count - 1; i >= 0; i--)
                    if (container.Children[i] is DorraTra.UI.Controls.FlowToast ft && (string?)ft.Tag == tag) container.Children.RemoveAt(i);
            }
            if (PlaySounds) PlaySoundFor(type);
            PushHistory(title ?? DefaultTitle(type), message, type);
            // The toast starts transparent for the fade-in, and Progress -1 matches non-progress
            // windows. When it closes is decided by the CloseTimer below rather than by the
            // control.
            var toast = new DorraTra.UI.Controls.FlowToast { Title = title ?? DefaultTitle(type), Description = message, Variant = MapVariant(type), AutoDismissMs = 0, IsOpen = true, Progress = -1, Opacity = 0, Tag = tag };
            container.Children.Add(toast);
            if (FlowAnimations.Default.Toast)
                toast.BeginAnimation(System.Windows.UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(FadeInMs)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            else
                toast.Opacity = 1;
            var state = new PanelToastState();
            state.CloseTimer = new DispatcherTimer();
            state.TickHandler = (s, e) => SlideOut();
            state.CloseTimer.Tick += state.TickHandler;
            // Remaining time is the timer interval minus the time since StartedAt, raised to
            // HoverPauseMinimumMs; e.g. a 3 s toast hovered after 2.5 s has 500 ms left, which
            // becomes 800 ms.
            state.MouseEnterHandler = (s, e) =>
            {
                if (state.IsClosing || state.CloseTimer is null || !state.CloseTimer.IsEnabled) return;
                var elapsed = DateTime.UtcNow - state.StartedAt;
                var remaining = state.CloseTimer.Interval - elapsed;
                var minRemaining = TimeSpan.FromMilliseconds(HoverPauseMinimumMs);
                if (remaining < minRemaining) remaining = minRemaining;
                state.PausedRemaining = remaining;
                state.CloseTimer.Stop();
            };
            // Restarts the timer with the paused remainder and resets StartedAt, so a second hover
            // measures against the new, shorter interval.
            state.MouseLeaveHandler = (s, e) =>
            {
                if (state.IsClosing || state.PausedRemaining is null) return;
                state.CloseTimer!.Interval = state.PausedRemaining.Value;
                state.PausedRemaining = null;
                state.CloseTimer.Start();
                state.StartedAt = DateTime.UtcNow;
            };
            state.DismissedHandler = (s, e) => SlideOut();
            // Walks up the visual tree from the clicked element; if it reaches a ButtonBase before
            // the toast, the button handles the click. A non-visual source ends the walk, and the
            // toast then closes.
            state.ClickHandler = (s, e) =>
            {
                var src = e.OriginalSource as DependencyObject;
                while (src is not null && src != toast) { if (src is ButtonBase) return; src = src is Visual v ? VisualTreeHelper.GetParent(v) : null; }
                SlideOut();
            };
            toast.MouseEnter += state.MouseEnterHandler;
            toast.MouseLeave += state.MouseLeaveHandler;
            toast.Dismissed += state.DismissedHandler;
            toast.MouseLeftButtonDown += state.ClickHandler;
            // A duration of 0 or less starts no timer; the toast then stays until it is clicked or
            // raises Dismissed.
            if (durationSeconds > 0) { state.CloseTimer.Interval = TimeSpan.FromSeconds(durationSeconds); state.CloseTimer.Start(); state.StartedAt = DateTime.UtcNow; }

            // 페이드아웃 후 패널에서 제거 — 중복 호출 가드.
            void SlideOut()
            {
                // The timer tick, Dismissed and a click can all call this; only the first call
                // proceeds.
                if (state.IsClosing) return;
                state.IsClosing = true;
                state.CloseTimer?.Stop();
                if (!FlowAnimations.Default.Toast)
                {
                    Cleanup();
                    return;
                }
                // The fade starts from the current opacity, so a toast that is still fading in
                // fades out without a jump.
                var fade = new DoubleAnimation(toast.Opacity, 0, TimeSpan.FromMilliseconds(FadeOutMs))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                fade.Completed += (_, _) => Cleanup();
                toast.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);
            }

            // 이벤트 구독 해제 + 타이머 정리 + 패널에서 제거.
            void Cleanup()
            {
                // Removes exactly the stored delegates and drops the timer; the Contains check
                // makes the call harmless if the toast has already left the panel.
                if (state.MouseEnterHandler is not null) toast.MouseEnter -= state.MouseEnterHandler;
                if (state.MouseLeaveHandler is not null) toast.MouseLeave -= state.MouseLeaveHandler;
                if (state.DismissedHandler is not null) toast.Dismissed -= state.DismissedHandler;
                if (state.ClickHandler is not null) toast.MouseLeftButtonDown -= state.ClickHandler;
                if (state.CloseTimer is not null && state.TickHandler is not null) state.CloseTimer.Tick -= state.TickHandler;
                state.CloseTimer = null;
                if (container.Children.Contains(toast)) container.Children.Remove(toast);
            }
        });
    }

    /// <summary>
    /// Uses synchronous Invoke, so the caller blocks until every window is closed. It iterates a
    /// copy because each close removes the window from _active in OnClosed. A failing window is
    /// logged and does not stop the rest. Without an Application the list is just cleared.
    /// </summary>
    public static void CleanupAll()
    {
        var app = Application.Current;
        if (app is null) { _active.Clear(); return; }
        app.Dispatcher.Invoke(() =>
        {
            foreach (var t in _active.ToList())
            {
                try { t.ForceClose(); }
                catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowToastHost.CleanupAll", ex.ToString() ?? ""); }
            }
            _active.Clear();
        });
    }
    #endregion

    #region ── 2. 개별 토스트 창 ─────────────────────────────────────────────
    // ════════════════════════════════════════════════════════════════════════

    internal sealed class ToastWindow : Window
    {
        /// <summary>
        /// Each window hosts one FlowToast. Lifecycle: the constructor arms the timers, Loaded runs
        /// SlideIn, and every close path goes through SlideOut or ForceClose to Close, whose
        /// OnClosed removes the window from _active and restacks the others.
        /// </summary>
        private readonly DorraTra.UI.Controls.FlowToast _toast;
        private readonly string? _tag;
        private Action? _dismissedCallback;
        /// <summary>
        /// Starts as the constructor type and is replaced by Finish with Success or Error.
        /// </summary>
        private FlowToastType _currentType;
        private DispatcherTimer? _autoCloseTimer;
        private DispatcherTimer? _finishCloseTimer;
        private DispatcherTimer? _indeterminateTimer;
        /// <summary>
        /// Non-null only while a hover has paused the auto-close timer.
        /// </summary>
        private TimeSpan? _hoverPausedRemaining;
        private DateTime _autoCloseStartedAt;
        /// <summary>
        /// Set once by SlideOut or ForceClose and never cleared; stacking, restacking and the
        /// visible limit all skip windows that have it set.
        /// </summary>
        private bool _isClosing;
        // 진행 창 여부 — 자동 닫기 타이머에서 제외.
        internal bool IsProgress { get; }

        internal bool IsClosingOrClosed => _isClosing;

        internal ToastWindow(string message, FlowToastType type, double duration, string? tag, FlowToastAction? primary, FlowToastAction? secondary, bool isProgress, string? progressSubtitle, string? customTitle = null, Action? dismissedCallback = null)
        {
            _tag = tag;
            _dismissedCallback = dismissedCallback;
            _currentType = type;
            IsProgress = isProgress;
            // The window neither activates nor takes focus when shown. Width is fixed at
            // ToastWidth while height follows the content, so ActualHeight is known only after
            // layout.
            WindowStyle = System.Windows.WindowStyle.None;
            AllowsTransparency = true;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            Background = Brushes.Transparent;
            SizeToContent = System.Windows.SizeToContent.Height;
            Width = ToastWidth;
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            Opacity = 0;
            ShowActivated = false;
            Focusable = false;
            DorraTra.UI.Controls.FlowDialogOwner.SetIsIneligible(this, true);
            // The native handle exists only from SourceInitialized on. If adding the extended
            // style fails, the failure is logged and the window is still shown.
            SourceInitialized += (_, _) =>
            {
                try
                {
                    var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    DorraTra.UI.Interop.NativeWindowing.AddExStyle(h, 0x08000080L); // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                }
                catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowToast.NoActivate", ex.Message ?? ""); }
            };

            // MinWidth equal to MaxWidth pins the control to the window width. Progress 0 shows an
            // empty bar for progress windows; -1 is used for the others.
            _toast = new DorraTra.UI.Controls.FlowToast
            {
                Title = customTitle ?? DefaultTitle(type),
                Description = message,
                Variant = MapVariant(type),
                AutoDismissMs = 0,
                IsOpen = true,
                Progress = isProgress ? 0 : -1,
                ProgressStatus = progressSubtitle ?? string.Empty,
                MinWidth = ToastWidth,
                MaxWidth = ToastWidth
            };
            // Each action command logs any exception from its callback and then slides the window
            // out, so a throwing callback still closes the toast.
            if (primary is not null)
            {
                _toast.PrimaryActionText = primary.Label;
                _toast.PrimaryActionCommand = new DorraTra.Core.Mvvm.RelayCommand(() =>
                {
                    try { primary.Callback?.Invoke(); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowToast.Primary", ex.ToString() ?? ""); }
                    SlideOut();
                });
            }
            if (secondary is not null)
            {
                _toast.SecondaryActionText = secondary.Label;
                _toast.SecondaryActionCommand = new DorraTra.Core.Mvvm.RelayCommand(() =>
                {
                    try { secondary.Callback?.Invoke(); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowToast.Secondary", ex.ToString() ?? ""); }
                    SlideOut();
                });
            }
            // The control's own Dismissed event uses the same guarded SlideOut path.
            _toast.Dismissed += (_, _) => SlideOut();
            Content = _toast;
            // Opacity stays 0 until SlideIn runs, so the window never shows at an unpositioned
            // location.
            Loaded += (_, _) => SlideIn(); // 표시 후 위치 재조정
            MouseEnter += (_, _) => PauseAutoCloseOnHover();
            MouseLeave += (_, _) => ResumeAutoCloseAfterHover();
            MouseLeftButtonDown += OnToastAreaClick;
            // Progress windows and durations of 0 or less get no timer here; they stay until
            // clicked, dismissed, finished or force-closed.
            if (!isProgress && duration > 0)
            {
                _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(duration) };
                _autoCloseTimer.Tick += (_, _) => { _autoCloseTimer?.Stop(); SlideOut(); };
                _autoCloseTimer.Start();
                // Recorded for the hover-pause calculation in PauseAutoCloseOnHover.
                _autoCloseStartedAt = DateTime.UtcNow;
            }
        }

        // Determinate: SetProgress(0.0~1.0) — Indeterminate: SetIndeterminate()
        internal void SetProgress(double value, string? status)
        {
            // Indeterminate 모드에서 Determinate로 전환 시 타이머 중지
            StopIndeterminate();
            // The bar is clamped to 0–1, while the text uses the raw value; e.g. 0.456 with status
            // "Copying" shows "46%  Copying", because F0 rounds.
            _toast.Progress = Math.Clamp(value, 0.0, 1.0);
            // 퍼센트 표시 (예: "50%") + 부제(status).
            _toast.ProgressStatus = status is null ? $"{value * 100:F0}%" : $"{value * 100:F0}%  {status}";
        }

        /// <summary>
        /// Moves the bar from 0 to 1 and back in steps of 0.02 every 30 ms, so one sweep takes
        /// about 50 ticks, or 1.5 s. The status text is updated even when the timer is already
        /// running.
        /// </summary>
        internal void SetIndeterminate(string? status)
        {
            _toast.ProgressStatus = status ?? DorraTra.UI.Resources.Strings.InProgress;
            if (_indeterminateTimer is not null) return; // 중복 호출 시 타이머를 재생성하지 않음.
            var step = 0.02;
            var rising = true;
            _toast.Progress = 0;
            _indeterminateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _indeterminateTimer.Tick += (_, _) =>
            {
                if (rising)
                {
                    _toast.Progress += step;
                    if (_toast.Progress >= 1) { _toast.Progress = 1; rising = false; }
                }
                else
                {
                    _toast.Progress -= step;
                    if (_toast.Progress <= 0) { _toast.Progress = 0; rising = true; }
                }
            };
            _indeterminateTimer.Start();
        }

        /// <summary>
        /// Also called by SetProgress and Finish, so a determinate value or a final state stops the
        /// bouncing.
        /// </summary>
        private void StopIndeterminate()
        {
            _indeterminateTimer?.Stop();
            _indeterminateTimer = null;
        }

        /// <summary>
        /// Switches the variant, sets the bar to full or empty and replaces the status. The history
        /// entry uses the default title for the new type, not the custom title. On progress windows
        /// the primary (cancel) button is removed. Calling this again stops the previous close
        /// timer and starts a new one.
        /// </summary>
        internal void Finish(bool isFail, string? message)
        {
            StopIndeterminate();
            _currentType = isFail ? FlowToastType.Error : FlowToastType.Success;
            _toast.Variant = MapVariant(_currentType);
            _toast.Progress = isFail ? 0.0 : 1.0;
            _toast.ProgressStatus = isFail ? UI.Resources.Strings.Failed : UI.Resources.Strings.Done_2;
            if (!string.IsNullOrEmpty(message)) _toast.Description = message;
            if (IsProgress)
            {
                _toast.PrimaryActionText = string.Empty;
                _toast.PrimaryActionCommand = null;
            }
            if (FlowToastHost.PlaySounds) FlowToastHost.PlaySoundFor(_currentType);
            FlowToastHost.PushHistory(FlowToastHost.DefaultTitle(_currentType), message ?? "", _currentType);
            _finishCloseTimer?.Stop();
            var seconds = isFail ? FlowToastHost.ErrorFinishSeconds : FlowToastHost.SuccessFinishSeconds;
            _finishCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
            _finishCloseTimer.Tick += (_, _) => { _finishCloseTimer?.Stop(); _finishCloseTimer = null; SlideOut(); };
            _finishCloseTimer.Start();
        }

        /// <summary>
        /// Same walk as the panel click handler, stopping at this window instead of at the control.
        /// </summary>
        private void OnToastAreaClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 버튼(액션) 클릭은 액션이 처리 — 토스트 본문 클릭만 슬라이드아웃.
            var src = e.OriginalSource as DependencyObject;
            while (src is not null && src != this)
            {
                if (src is ButtonBase) return;
                src = src is Visual v ? VisualTreeHelper.GetParent(v) : null;
            }
            SlideOut();
        }

        /// <summary>
        /// Only a running auto-close timer is paused; the Finish close timer keeps running while
        /// the pointer is over the window.
        /// </summary>
        private void PauseAutoCloseOnHover()
        {
            if (_isClosing) return;
            if (_autoCloseTimer is null || !_autoCloseTimer.IsEnabled) return;
            var elapsed = DateTime.UtcNow - _autoCloseStartedAt;
            var remaining = _autoCloseTimer.Interval - elapsed;
            var minRemaining = TimeSpan.FromMilliseconds(HoverPauseMinimumMs);
            if (remaining < minRemaining) remaining = minRemaining;
            _hoverPausedRemaining = remaining;
            _autoCloseTimer.Stop();
        }

        /// <summary>
        /// Does nothing unless a pause was recorded. The remainder is used once and cleared, and
        /// the start time is reset for the next pause.
        /// </summary>
        private void ResumeAutoCloseAfterHover()
        {
            if (_isClosing) return;
            if (!_hoverPausedRemaining.HasValue) return;
            var remaining = _hoverPausedRemaining.Value;
            _hoverPausedRemaining = null;
            // 타이머가 Stop 상태일 때만 재시작하는 대신, 타이머가 없으면 새로 만든다.
            if (_autoCloseTimer is null)
            {
                _autoCloseTimer = new DispatcherTimer();
                _autoCloseTimer.Tick += (_, _) => { _autoCloseTimer?.Stop(); SlideOut(); };
            }
            else
            {
                _autoCloseTimer.Stop();
            }
            _autoCloseTimer.Interval = remaining;
            _autoCloseTimer.Start();
            _autoCloseStartedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// The monitor is chosen by MonitorGeometry from the anchor window and this window.
        /// </summary>
        internal Rect ToastWorkArea() => MonitorGeometry.GetWorkAreaFor(FindAnchorWindow(), this);

        /// <summary>
        /// Returns the first visible, active, non-minimized window that is not a toast, or else the
        /// main window if it is visible and not minimized. It returns null off the UI thread or on
        /// error.
        /// </summary>
        private static Window? FindAnchorWindow()
        {
            try
            {
                var app = Application.Current;
                if (app is null || !app.Dispatcher.CheckAccess()) return null;
                foreach (Window w in app.Windows)
                    if (w is not ToastWindow && w.IsVisible && w.IsActive && w.WindowState != System.Windows.WindowState.Minimized)
                        return w;
                var main = app.MainWindow;
                if (main is not null && main.IsVisible && main is not ToastWindow && main.WindowState != System.Windows.WindowState.Minimized)
                    return main;
            }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowToast.Anchor", ex.Message ?? ""); }
            return null;
        }

        private void SlideIn()
        {
            // E.g. work-area bottom 1040, margin 20 and height 80 give a top of 940, and a window
            // already at 940 moves to 940 - 80 - 8 = 852.
            var wa = ToastWorkArea();
            var targetX = wa.Right - RightMargin - ToastWidth;
            // ActualHeight 가 0이면 Measure/Arrange 전이라 높이를 알 수 없으므로 대체값 사용.
            var height = ActualHeight > 0 ? ActualHeight : FallbackHeight;
            var baseTargetY = wa.Bottom - BottomMargin - height;
            // 스태킹: 뒤에 뜨는 알림이 아래로 층층이 쌓이도록, 화면에 떠 있는
            // 이전 알림들을 위로 밀어 올립니다.
            foreach (var other in _active)
            {
                if (other == this || other._isClosing) continue;
                other.AnimateTo(targetX, other.Top - height - ToastGap);
            }
            Top = baseTargetY;
            Opacity = 1;
            if (!FlowAnimations.Default.Toast)
            {
                Left = targetX;
                return;
            }

            // Left is set to the start value before the animation so the window never appears at
            // its target first.
            Left = wa.Right + OffscreenRightGap;
            var anim = new DoubleAnimation(wa.Right + OffscreenRightGap, targetX, TimeSpan.FromMilliseconds(SlideInMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(LeftProperty, anim);
        }

        // 떠 있는 모든 토스트 위치 재계산 — 닫힌 자리를 남은 알림들이 아래부터 다시 채웁니다.
        internal static void RearrangeActive()
        {
            // _active 자동 만료는 OnClosed 의 자식 정리일 수 있어 방어 복사본으로 순회.
            var anchor = FindAnchorWindow();
            // Walks _active in list order from the bottom up. The running edge is stored
            // multiplied by the scale of the window just placed and divided by the next window's
            // scale. E.g. at scale 1.5, bottom 1040 - 20 = 1020, minus height 80 gives 940, minus
            // gap gives 932, and 1398 is stored; a next window at 1.5 starts at 932.
            double? nextBottomDip = null;
            foreach (var t in _active.ToList())
            {
                // Hidden or closing windows keep no slot, so the ones above them drop down to fill
                // it.
                if (!t.IsVisible || t._isClosing) continue;
                // 모니터별 작업영역은 창 DPI로 변환돼 DIP로 돌아온다 — 좌/우와
                // 높이·간격은 그 DPI 인자로 나눠 같은 DIP 공간에서 쌓는다
                // (모니터 간 누적 오차 방지).
                var wa = MonitorGeometry.GetWorkAreaFor(anchor, t);
                var s = VisualScale(t);
                var tx = wa.Right - RightMargin - ToastWidth;
                var bottom = nextBottomDip.HasValue ? nextBottomDip.Value / s : wa.Bottom - BottomMargin;
                var height = t.ActualHeight > 0 ? t.ActualHeight : FallbackHeight;
                bottom -= height;
                t.AnimateTo(tx, bottom);
                bottom -= ToastGap;
                nextBottomDip = bottom * s;
            }
        }

        // 토스트가 그려진 모니터의 DPI 배율(1.0 기본, 150% → 1.5). 측정 실패 시 1.0.
        private static double VisualScale(Visual v)
        {
            // Returns the vertical DPI scale of the monitor the visual is on; a non-positive value
            // or an exception gives 1.0.
            try
            {
                var scaleY = System.Windows.Media.VisualTreeHelper.GetDpi(v).DpiScaleY;
                return scaleY > 0 ? scaleY : 1.0;
            }
            catch (Exception ex)
            {
                DorraTra.Core.Logging.DiagLog.Warn("FlowToast.Dpi", ex.Message ?? "");
                return 1.0;
            }
        }

        /// <summary>
        /// Without animations, running animations are cleared first, because an active animation's
        /// value would override the local Left and Top. With animations, omitting From starts each
        /// move at the current value, so a move that is still running is retargeted smoothly.
        /// </summary>
        private void AnimateTo(double targetL, double targetT)
        {
            if (!FlowAnimations.Default.Toast)
            {
                BeginAnimation(LeftProperty, null);
                BeginAnimation(TopProperty, null);
                Left = targetL;
                Top = targetT;
                return;
            }
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            BeginAnimation(LeftProperty, new DoubleAnimation(targetL, TimeSpan.FromMilliseconds(RepositionMs)) { EasingFunction = ease });
            BeginAnimation(TopProperty, new DoubleAnimation(targetT, TimeSpan.FromMilliseconds(RepositionMs)) { EasingFunction = ease });
        }


        // 외부(FlowToastProgressHandle)용 슬라이드아웃 래퍼.
        internal void CloseForCancel() => SlideOut();
        /// <summary>
        /// Timers are stopped first so that no tick calls this again. A NaN Left means the window
        /// was never positioned, so it is closed directly; otherwise it slides to just past the
        /// right edge and then closes.
        /// </summary>
        private void SlideOut()
        {
            // 이미 닫기 진행 중이면 무시 — 클릭·호버 타이머 등 중복 호출 가드.
            if (_isClosing) return;
            _isClosing = true;
            StopAllTimers();
            // 창 트랜지션 비활성 시 슬라이드아웃 스킵 — 바로 닫기.
            if (!FlowAnimations.Default.Toast || double.IsNaN(Left))
            {
                Close();
                return;
            }
            var wa = ToastWorkArea();
            var anim = new DoubleAnimation(Left, wa.Right + OffscreenRightGap, TimeSpan.FromMilliseconds(SlideOutMs))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // 애니메이션 완료 후 창 닫기
            anim.Completed += (_, _) => Close();
            BeginAnimation(LeftProperty, anim);
        }

        /// <summary>
        /// 수동으로 토스트를 즉시 닫습니다.
        /// 닫히면 목록에서 제거되고 남은 토스트가 재정렬됩니다.
        /// </summary>
        internal void ForceClose()
        {
            // The close without animation used by tag replacement, the visible limit and
            // CleanupAll; the _isClosing guard also blocks a slide-out that is already running.
            if (_isClosing) return;
            _isClosing = true;
            StopAllTimers();
            Close();
        }

        /// <summary>
        /// Runs for every close path. The window is removed and the others restacked before the
        /// dismissed callback runs, so a toast shown from the callback sees the updated list. The
        /// callback is cleared so it runs at most once.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopAllTimers();
            _active.Remove(this);
            // 정렬 통합: 닫기(자동 만료/클릭/ForceClose 공통 경로)도 정렬 한 경로 경유 —
            // 닫힌 슬롯 자리를 남은 알림들이 즉시 채웁니다.
            RearrangeActive();
            // Dismissed 이벤트 트리거
            try { _dismissedCallback?.Invoke(); }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowToast.Dismissed", ex.ToString() ?? ""); }
            _dismissedCallback = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Timers are dropped as well as stopped, so a later hover or Finish cannot reuse one.
        /// </summary>
        private void StopAllTimers()
        {
            _autoCloseTimer?.Stop();
            _autoCloseTimer = null;
            _finishCloseTimer?.Stop();
            _finishCloseTimer = null;
            _indeterminateTimer?.Stop();
            _indeterminateTimer = null;
        }

        /// <summary>
        /// Exposes the constructor tag for CloseByTag; it is separate from the inherited
        /// FrameworkElement.Tag, which is not set here.
        /// </summary>
        internal string? Tag_ => _tag;
    }
    #endregion

    #region ── 3. Helper 메서드 ────────────────────────────────────────────
    // ════════════════════════════════════════════════════════════════════════

    private static DorraTra.UI.Controls.FlowToastVariant MapVariant(FlowToastType type) => type switch
    {
        FlowToastType.Success => DorraTra.UI.Controls.FlowToastVariant.Success,
        FlowToastType.Warning => DorraTra.UI.Controls.FlowToastVariant.Warning,
        FlowToastType.Error => DorraTra.UI.Controls.FlowToastVariant.Error,
        _ => DorraTra.UI.Controls.FlowToastVariant.Info
    };

    /// <summary>
    /// As in MapVariant, any type not listed falls back to the Info title.
    /// </summary>
    private static string DefaultTitle(FlowToastType type) => type switch
    {
        FlowToastType.Success => DorraTra.UI.Controls.FlowStrings.SuccessTitle,
        FlowToastType.Warning => DorraTra.UI.Controls.FlowStrings.WarningTitle,
        FlowToastType.Error => DorraTra.UI.Controls.FlowStrings.ErrorTitle,
        _ => DorraTra.UI.Controls.FlowStrings.InfoTitle
    };

    /// <summary>
    /// Success and Info share the generic toast sound; only Warning and Error have their own.
    /// </summary>
    private static void PlaySoundFor(FlowToastType type)
    {
        // 임계 레벨보다 낮은 토스트는 무음 → 사운드가 시끄러울 때 Success/Info 만 죽이기 용이.
        if (!ShouldPlaySound(type, MinSoundLevel)) return;
        var kind = type switch
        {
            FlowToastType.Warning => Platform.Audio.FlowSoundKind.Warning,
            FlowToastType.Error => Platform.Audio.FlowSoundKind.Error,
            _ => Platform.Audio.FlowSoundKind.Toast
        };
        Platform.Audio.FlowSound.Play(kind);
    }

    /// <summary>
    /// 주어진 타입이 토스트 사운드를 조건별로 재생시켜야 하는지.
    /// 순위 Info &lt; Success &lt; Warning &lt; Error 로 비교.
    /// </summary>
    internal static bool ShouldPlaySound(FlowToastType type, FlowToastType minLevel) => Severity(type) >= Severity(minLevel);

    // 순서는 Error &gt; Warning &gt; Success &gt; Info. ShouldPlaySound(type, min) 의 분기점과 일치.
    private static int Severity(FlowToastType type) => type switch
    {
        FlowToastType.Error => 3,
        FlowToastType.Warning => 2,
        FlowToastType.Success => 1,
        _ => 0
    };

    /// <summary>
    /// Closes only the first match; Show replaces any earlier same-tag window before adding a new
    /// one. Progress windows have a null tag and are never matched.
    /// </summary>
    private static void CloseByTag(string? tag)
    {
        if (tag is null) return;
        _active.FirstOrDefault(t => t.Tag_ == tag)?.ForceClose();
    }

    /// <summary>
    /// MaxVisible 초과분 정리 — <paramref name="incoming"/>(곧 한두 개 더 뜰 예정)을 감안해,
    /// 오래된 것부터 순서대로 즉시 닫는다.
    /// 떠 있는 진행창(IsProgress)은 건드리지 않는다.
    /// </summary>
    private static void EnforceMaxVisible(int incoming)
    {
        // E.g. MaxVisible lowered to 5 with six visible and incoming 1 gives excess 2, so
        // visible[0] and visible[1], the oldest since _active is kept in insertion order, are
        // closed. Zero or negative excess closes nothing.
        var max = MaxVisible;
        if (max <= 0) return; // 0/음수 → 제한 없음

        // A snapshot, because each ForceClose removes its window from _active.
        var visible = _active.Where(w => !w.IsProgress && !w.IsClosingOrClosed).ToList();
        var excess = visible.Count + incoming - max;
        for (int i = 0; i < excess && i < visible.Count; i++)
        {
            try { visible[i].ForceClose(); }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowToastHost.EnforceMaxVisible", ex.Message ?? ""); }
        }
    }
    #endregion
}

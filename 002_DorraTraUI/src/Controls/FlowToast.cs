/*
 * Shows a notification that closes itself after AutoDismissMs milliseconds, unless it is closed
 * earlier by its close button or by setting IsOpen. Closing raises Dismissed. The countdown is
 * kept both as a DispatcherTimer and as an absolute UTC deadline. The deadline lets the countdown
 * survive unload and reload. It also lets hover and keyboard focus pause the countdown and resume
 * it with only the remaining time. RestartAutoDismissTimer starts a full new window. It runs on
 * open, on AutoDismissMs changes and when Progress reaches 1. StartAutoDismissTimer and
 * StopAutoDismissTimer guarantee that at most one timer is ever live.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// A transient notification with a light status-icon leader, optional primary/secondary
    /// actions, a close button, and an auto-dismiss timeout. <see cref="Dismissed"/> fires
    /// when the toast closes so the host can remove the instance.
    /// </summary>
    public class FlowToast : ContentControl
    {
        /// <summary>
        /// The close button is found under this name in OnApplyTemplate. A template without it
        /// simply has no close wiring.
        /// </summary>
        private const string PartCloseButton = "PART_CloseButton";

        /// <summary>
        /// Non-null only while a countdown is actually running. Null means paused, stopped,
        /// unloaded or disabled, and both OnLoaded and PauseAutoDismiss test it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _autoDismissTimer;
        private ButtonBase? _closeButton;
        /// <summary>
        /// The absolute deadline of the current window. It is kept when the timer stops for unload
        /// or pause, and cleared on close or when AutoDismissMs is 0 or less.
        /// </summary>
        private DateTime? _dismissAtUtc;

        public static readonly DependencyProperty VariantProperty =
            DependencyProperty.Register(nameof(Variant), typeof(FlowToastVariant), typeof(FlowToast),
                new PropertyMetadata(FlowToastVariant.Info));

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowToast),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowToast),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Defaults to 4000 ms. Changing it on an open toast restarts a full window of the new
        /// length.
        /// </summary>
        public static readonly DependencyProperty AutoDismissMsProperty =
            DependencyProperty.Register(nameof(AutoDismissMs), typeof(int), typeof(FlowToast),
                new PropertyMetadata(4000, OnAutoDismissMsChanged));

        /// <summary>
        /// Defaults to true. A default value raises no change callback, so the first countdown
        /// starts from OnLoaded instead.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(FlowToast),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnIsOpenChanged));

        /// <summary>
        /// Remaining dismiss time captured while the pointer hovers or a descendant holds
        /// keyboard focus; null when the timer is not paused.
        /// </summary>
        private TimeSpan? _hoverHeldRemaining;

        /// <summary>
        /// Task-coupled progress: a value in [0,1], or -1 (the default) for no progress bar.
        /// When Progress reaches >= 1 on an open toast, the auto-dismiss timer is re-armed so
        /// completion reads for a full AutoDismissMs window before leaving.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(nameof(Progress), typeof(double), typeof(FlowToast),
                new PropertyMetadata(-1.0, OnProgressChanged));

        /// <summary>Status text under the progress bar ("Downloading…", "Syncing…", "Done").</summary>
        public static readonly DependencyProperty ProgressStatusProperty =
            DependencyProperty.Register(nameof(ProgressStatus), typeof(string), typeof(FlowToast),
                new PropertyMetadata(string.Empty));

        /// <summary>Optional footer action.</summary>
        public static readonly DependencyProperty PrimaryActionTextProperty =
            DependencyProperty.Register(nameof(PrimaryActionText), typeof(string), typeof(FlowToast),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Only stored. Nothing in this class executes the command.
        /// </summary>
        public static readonly DependencyProperty PrimaryActionCommandProperty =
            DependencyProperty.Register(nameof(PrimaryActionCommand), typeof(ICommand), typeof(FlowToast),
                new PropertyMetadata(null));

        /// <summary>Optional plain footer action after the primary action.</summary>
        public static readonly DependencyProperty SecondaryActionTextProperty =
            DependencyProperty.Register(nameof(SecondaryActionText), typeof(string), typeof(FlowToast),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Like PrimaryActionCommand, this command is held but never executed here.
        /// </summary>
        public static readonly DependencyProperty SecondaryActionCommandProperty =
            DependencyProperty.Register(nameof(SecondaryActionCommand), typeof(ICommand), typeof(FlowToast),
                new PropertyMetadata(null));

        /// <summary>
        /// Defaults to square corners (0), unlike the 4 used by the other controls here.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowToast),
                new PropertyMetadata(new CornerRadius(0)));

        static FlowToast()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowToast),
                new FrameworkPropertyMetadata(typeof(FlowToast)));
        }

        /// <summary>
        /// Unloaded stops the timer but keeps the deadline, and Loaded picks the countdown up
        /// again.
        /// </summary>
        public FlowToast()
        {
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Example: a 4 s toast unloaded after 1 s and reloaded after 2.5 s resumes with 1.5 s
        /// left. If it is reloaded after the deadline, it closes at once, which raises Dismissed.
        /// PlayEntrance runs on every Loaded, even when the toast is closed.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PlayEntrance();
            // Skips the timer setup when the toast is closed or a countdown is already running, so
            // a second Loaded does not reset a live window.
            if (!IsOpen || _autoDismissTimer is not null)
                return;
            if (_dismissAtUtc is DateTime dismissAt)
            {
                TimeSpan remaining = dismissAt - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    IsOpen = false;
                    return;
                }
                StartAutoDismissTimer(remaining);
                return;
            }
            RestartAutoDismissTimer();
        }

        /// <summary>Slide-and-fade arrival: opacity 0→1 plus a 30px translate, 200ms
        /// cubic-out. Reduced motion is an instant appear (opacity 1, offset 0). A
        /// template without the animated ToastRoot shape degrades to "no animation".</summary>
        private void PlayEntrance()
        {
            // GetTemplateChild returns null until a template with a Border named ToastRoot is
            // applied.
            if (GetTemplateChild("ToastRoot") is not Border root)
                return;
            var slide = root.RenderTransform as System.Windows.Media.TranslateTransform;
            // When the Toast animation switch is off, the end state is written directly and no
            // animation is started.
            if (!Services.FlowAnimations.Default.Toast)
            {
                root.Opacity = 1;
                if (slide != null) slide.X = 0;
                return;
            }
            var ease = new System.Windows.Media.Animation.CubicEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            };
            var dur = new System.Windows.Duration(TimeSpan.FromMilliseconds(200));
            // The fade always starts from 0, so each Loaded replays the entrance even if the toast
            // was already visible.
            root.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, dur) { EasingFunction = ease });
            // The slide runs only when the root's RenderTransform is a TranslateTransform. Any
            // other transform gets the fade alone.
            if (slide != null)
                slide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(30, 0, dur)
                    { EasingFunction = ease });
        }

        /// <summary>
        /// The deadline stays set, so OnLoaded can compute the time left after a reload.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopAutoDismissTimer();
        }

        /// <summary>
        /// The old button is unhooked before the lookup, so re-templating neither leaves a stale
        /// button wired nor subscribes the handler twice.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (_closeButton is not null)
                _closeButton.Click -= OnCloseClick;

            _closeButton = GetTemplateChild(PartCloseButton) as ButtonBase;

            if (_closeButton is not null)
                _closeButton.Click += OnCloseClick;
        }

        /// <summary>
        /// Marking the Click handled stops it from bubbling past the toast.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            IsOpen = false;
            e.Handled = true;
        }

        public FlowToastVariant Variant
        {
            get => (FlowToastVariant)GetValue(VariantProperty);
            set => SetValue(VariantProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        /// <summary>
        /// Milliseconds before the IsOpen=false and Dismissed events fire. Use 0
        /// to disable auto-dismiss entirely.
        /// </summary>
        public int AutoDismissMs
        {
            get => (int)GetValue(AutoDismissMsProperty);
            set => SetValue(AutoDismissMsProperty, value);
        }

        /// <summary>
        /// Example: raising the value from 4000 to 10000 one second into the window gives 10 s from
        /// now, not 9 s. Setting it to 0 stops the countdown.
        /// </summary>
        private static void OnAutoDismissMsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FlowToast toast && toast.IsOpen)
                toast.RestartAutoDismissTimer();
        }

        /// <summary>
        /// Whether the toast is displayed. Two-way bindable. Setting this to
        /// false stops any pending auto-dismiss timer and fires
        /// <see cref="Dismissed"/>.
        /// </summary>
        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        /// <summary>
        /// Dependency property callbacks fire only on an actual change. Setting IsOpen to false
        /// twice therefore raises Dismissed once, and reopening always starts a fresh window.
        /// </summary>
        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FlowToast toast)
                return;

            bool isOpen = (bool)e.NewValue;
            if (isOpen)
            {
                toast.RestartAutoDismissTimer();
                return;
            }

            toast.StopAutoDismissTimer();
            // Clearing the deadline leaves no stale time behind for OnLoaded or ResumeAutoDismiss
            // to act on.
            toast._dismissAtUtc = null;
            toast.Dismissed?.Invoke(toast, EventArgs.Empty);
        }

        /// <summary>
        /// Discards any held pause time. With AutoDismissMs at 0 or less, neither a timer nor a
        /// deadline exists, so PauseAutoDismiss and ResumeAutoDismiss both do nothing. Example:
        /// 4000 sets the deadline to now + 4 s.
        /// </summary>
        private void RestartAutoDismissTimer()
        {
            StopAutoDismissTimer();
            _hoverHeldRemaining = null;

            if (AutoDismissMs <= 0)
            {
                _dismissAtUtc = null;
                return;
            }

            TimeSpan interval = TimeSpan.FromMilliseconds(AutoDismissMs);
            _dismissAtUtc = DateTime.UtcNow + interval;
            StartAutoDismissTimer(interval);
        }

        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            PauseAutoDismiss();
        }

        /// <summary>
        /// Leaving with the mouse does not resume while keyboard focus is still inside. Pointer and
        /// focus must both be gone.
        /// </summary>
        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (IsKeyboardFocusWithin)
                return;
            ResumeAutoDismiss();
        }

        /// <summary>
        /// Mirrors OnMouseLeave: losing focus resumes only if the pointer is no longer over the
        /// toast.
        /// </summary>
        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (e.NewValue is true)
            {
                PauseAutoDismiss();
                return;
            }

            if (!IsMouseOver)
                ResumeAutoDismiss();
        }

        /// <summary>
        /// Runs only while a timer is running, so a second pause (for example, focus after hover)
        /// keeps the first held value. Example: a deadline 2.5 s away holds 2.5 s, and an overdue
        /// deadline holds zero. The deadline is kept because ResumeAutoDismiss requires it.
        /// </summary>
        private void PauseAutoDismiss()
        {
            if (_autoDismissTimer is null || AutoDismissMs <= 0)
                return;
            if (_dismissAtUtc is DateTime dismissAt)
            {
                TimeSpan remaining = dismissAt - DateTime.UtcNow;
                _hoverHeldRemaining = remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }

            StopAutoDismissTimer();
        }

        /// <summary>
        /// Prefers the held time and falls back to the deadline when nothing was held. The deadline
        /// is rebased to now plus the remaining time, so time spent paused does not count. After a
        /// 10 s hover with 2.5 s held, the toast closes 2.5 s after the pointer leaves, and zero
        /// held time closes it at once.
        /// </summary>
        private void ResumeAutoDismiss()
        {
            if (!IsOpen || AutoDismissMs <= 0 || _dismissAtUtc is null)
                return;

            TimeSpan remaining = _hoverHeldRemaining
                ?? (_dismissAtUtc.Value - DateTime.UtcNow);
            _hoverHeldRemaining = null;
            if (remaining <= TimeSpan.Zero)
            {
                IsOpen = false;
                return;
            }

            _dismissAtUtc = DateTime.UtcNow + remaining;
            StartAutoDismissTimer(remaining);
        }

        /// <summary>
        /// Always stops any existing timer first, so only one timer and one Tick subscription exist
        /// at a time.
        /// </summary>
        private void StartAutoDismissTimer(TimeSpan interval)
        {
            StopAutoDismissTimer();
            _autoDismissTimer = new System.Windows.Threading.DispatcherTimer { Interval = interval };
            _autoDismissTimer.Tick += OnAutoDismissTick;
            _autoDismissTimer.Start();
        }

        /// <summary>
        /// Unsubscribing and nulling the field makes a null timer mean that no countdown is
        /// running.
        /// </summary>
        private void StopAutoDismissTimer()
        {
            if (_autoDismissTimer is null)
                return;
            _autoDismissTimer.Stop();
            _autoDismissTimer.Tick -= OnAutoDismissTick;
            _autoDismissTimer = null;
        }

        /// <summary>
        /// The timer is one-shot: it is stopped before closing, so it cannot tick again.
        /// </summary>
        private void OnAutoDismissTick(object? sender, EventArgs e)
        {
            StopAutoDismissTimer();
            IsOpen = false;
        }

        /// <summary>
        /// Raised after IsOpen has turned false — i.e. the surface has finished
        /// "leaving" and its host may remove the instance. Never fires
        /// while IsOpen remains true.
        /// </summary>
        public event EventHandler? Dismissed;

        /// <summary>
        /// Values below 1, including the default -1, never touch the timer. Because callbacks fire
        /// only on change, setting 1.0 twice re-arms the window once.
        /// </summary>
        private static void OnProgressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FlowToast toast)
                return;
            if (!toast.IsOpen)
                return;
            if ((double)e.NewValue >= 1.0)
            {
                // Task complete: re-arm the auto-dismiss window so the completion reads for a
                // full AutoDismissMs before the surface leaves.
                toast.RestartAutoDismissTimer();
            }
        }

        /// <summary>
        /// Not coerced. Any double is stored as given.
        /// </summary>
        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public string ProgressStatus
        {
            get => (string)GetValue(ProgressStatusProperty);
            set => SetValue(ProgressStatusProperty, value);
        }

        public string PrimaryActionText
        {
            get => (string)GetValue(PrimaryActionTextProperty);
            set => SetValue(PrimaryActionTextProperty, value);
        }

        public ICommand? PrimaryActionCommand
        {
            get => (ICommand?)GetValue(PrimaryActionCommandProperty);
            set => SetValue(PrimaryActionCommandProperty, value);
        }

        public string SecondaryActionText
        {
            get => (string)GetValue(SecondaryActionTextProperty);
            set => SetValue(SecondaryActionTextProperty, value);
        }

        public ICommand? SecondaryActionCommand
        {
            get => (ICommand?)GetValue(SecondaryActionCommandProperty);
            set => SetValue(SecondaryActionCommandProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}

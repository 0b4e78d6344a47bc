using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorraTra.UI.Controls;

/// <summary>
/// Full-surface busy overlay hosting content; the template must supply PART_Cancel, PART_Secondary
/// and an element named Overlay for cancel, secondary actions and focus handling to work.
/// </summary>
public class FlowBusyOverlay : ContentControl
{
    public static readonly DependencyProperty IsBusyProperty =
        DependencyProperty.Register(nameof(IsBusy), typeof(bool), typeof(FlowBusyOverlay),
            new FrameworkPropertyMetadata(false));

    public static readonly DependencyProperty BusyMessageProperty =
        DependencyProperty.Register(nameof(BusyMessage), typeof(string), typeof(FlowBusyOverlay),
            new PropertyMetadata(string.Empty));

    // Progress defaults to NaN, meaning "no progress info, show indeterminate";
    // setting a finite value (shown clamped to 0..100) fills the bar.
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(FlowBusyOverlay),
            new PropertyMetadata(double.NaN, static (d, e) =>
            {
                var o = (FlowBusyOverlay)d;
                // HasProgress and PercentText are read-only and only ever set here, so both always
                // match Progress; NaN or Infinity gives false and an empty string.
                o.SetValue(HasProgressPropertyKey, IsDeterminate((double)e.NewValue));
                o.SetValue(PercentTextPropertyKey, FormatPercent((double)e.NewValue));
            }));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(FlowBusyOverlay),
            new PropertyMetadata(string.Empty));

    // Optional secondary line under Detail.
    public static readonly DependencyProperty SubDetailProperty =
        DependencyProperty.Register(nameof(SubDetail), typeof(string), typeof(FlowBusyOverlay),
            new PropertyMetadata(string.Empty));

    // When on, IsBusy follows FlowAsyncGuard's busy notifications instead of a
    // binding, so one overlay can cover several commands. Default off.
    public static readonly DependencyProperty TrackGlobalBusyProperty =
        DependencyProperty.Register(nameof(TrackGlobalBusy), typeof(bool), typeof(FlowBusyOverlay),
            new PropertyMetadata(false, OnTrackGlobalBusyChanged));

    static FlowBusyOverlay()
    {
        // Points the default style at this type so the theme's template for FlowBusyOverlay is
        // used instead of ContentControl's.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowBusyOverlay),
            new FrameworkPropertyMetadata(typeof(FlowBusyOverlay)));
    }
    /// <summary>
    /// Non-null exactly while subscribed to FlowAsyncGuard; the same delegate instance is needed to
    /// unsubscribe.
    /// </summary>
    private Action<bool> _busyListener;
    /// <summary>
    /// Set on unload when a subscription was live, so the next load knows busy changes may have
    /// been missed while detached.
    /// </summary>
    private bool _resyncOnLoad;
    /// <summary>
    /// Element that had focus when busy began; cleared when busy ends, whether or not focus is
    /// returned.
    /// </summary>
    private IInputElement _focusBeforeBusy;

    public FlowBusyOverlay()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// True while a tracked async operation is in flight. While busy, keyboard
    /// and text input are swallowed (Escape runs the cancel command), keyboard
    /// focus moves onto the overlay surface, and on release focus returns to
    /// the previously focused element if the overlay still holds it.
    /// </summary>
    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    /// <summary>Fallback caption when <see cref="Detail"/> is empty.</summary>
    public string BusyMessage
    {
        get => (string)GetValue(BusyMessageProperty);
        set => SetValue(BusyMessageProperty, value);
    }

    /// <summary>Current phase line shown under the caption. Falls back to <see cref="BusyMessage"/> when empty.</summary>
    public string Detail
    {
        get => (string)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public string SubDetail
    {
        get => (string)GetValue(SubDetailProperty);
        set => SetValue(SubDetailProperty, value);
    }

    // When on, a percent counter bound to PercentText (e.g. "47%") is shown
    // next to the detail text.
    public static readonly DependencyProperty ShowPercentProperty =
        DependencyProperty.Register(nameof(ShowPercent), typeof(bool), typeof(FlowBusyOverlay),
            new PropertyMetadata(false));

    public bool ShowPercent
    {
        get => (bool)GetValue(ShowPercentProperty);
        set => SetValue(ShowPercentProperty, value);
    }

    private static readonly DependencyPropertyKey PercentTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(PercentText), typeof(string), typeof(FlowBusyOverlay),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty PercentTextProperty =
        PercentTextPropertyKey.DependencyProperty;

    /// <summary>
    /// Derived display string for the percent counter (e.g. "47%"). Read-only:
    /// set by the Progress changed handler from <see cref="FormatPercent"/>.
    /// Empty while indeterminate.
    /// </summary>
    public string PercentText => (string)GetValue(PercentTextProperty);

    /// <summary>
    /// Single source of truth for the determinate display format: {0:0}% with
    /// clamp(0..100) and InvariantCulture.
    /// </summary>
    public static string FormatPercent(double progress)
    {
        // NaN and Infinity give an empty string so the counter disappears instead of showing
        // "NaN%".
        if (!IsDeterminate(progress)) return string.Empty;
        // Out-of-range values are shown pinned, e.g. 132.4 gives "100%" and -5 gives "0%"; 47.6
        // rounds to "48%".
        var clamped = Math.Clamp(progress, 0d, 100d);
        return clamped.ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    // Rate / ETA line under the progress bar.
    public static readonly DependencyProperty RateTextProperty =
        DependencyProperty.Register(nameof(RateText), typeof(string), typeof(FlowBusyOverlay),
            new PropertyMetadata(string.Empty));

    public string RateText
    {
        get => (string)GetValue(RateTextProperty);
        set => SetValue(RateTextProperty, value);
    }

    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    private static readonly DependencyPropertyKey HasProgressPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasProgress), typeof(bool), typeof(FlowBusyOverlay),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasProgressProperty = HasProgressPropertyKey.DependencyProperty;

    /// <summary>
    /// Progress is shown determinately when this is true; false shows the
    /// indeterminate bar. Set in sync with Progress by the Progress changed
    /// handler so the template can bind to it without value converters.
    /// </summary>
    public bool HasProgress => (bool)GetValue(HasProgressProperty);

    /// <summary>Shared rule for callers/tests: NaN/Infinity → indeterminate, finite values → determinate.</summary>
    public static bool IsDeterminate(double progress) =>
        !double.IsNaN(progress) && !double.IsInfinity(progress);
    /// <summary>
    /// Command run by the PART_Cancel button, or by Escape while busy. Inert
    /// unless set and CanExecute returns true.
    /// </summary>
    public ICommand CancelCommand
    {
        get => (ICommand)GetValue(CancelCommandProperty);
        set => SetValue(CancelCommandProperty, value);
    }

    public object CancelCommandParameter
    {
        get => GetValue(CancelCommandParameterProperty);
        set => SetValue(CancelCommandParameterProperty, value);
    }

    public bool HasCancel => (bool)GetValue(HasCancelProperty);

    /// <summary>Optional label for the cancel button.</summary>
    public string CancelText
    {
        get => (string)GetValue(CancelTextProperty);
        set => SetValue(CancelTextProperty, value);
    }

    public static readonly DependencyProperty CancelCommandProperty =
        DependencyProperty.Register(nameof(CancelCommand), typeof(ICommand), typeof(FlowBusyOverlay),
            new PropertyMetadata(null, (d, _) =>
                ((FlowBusyOverlay)d).SetValue(HasCancelPropertyKey, ((FlowBusyOverlay)d).CancelCommand is not null)));
    public static readonly DependencyProperty CancelCommandParameterProperty =
        DependencyProperty.Register(nameof(CancelCommandParameter), typeof(object), typeof(FlowBusyOverlay),
            new PropertyMetadata(null, null));

    private static readonly DependencyPropertyKey HasCancelPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasCancel), typeof(bool), typeof(FlowBusyOverlay),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasCancelProperty =
        HasCancelPropertyKey.DependencyProperty;

    public static readonly DependencyProperty CancelTextProperty =
        DependencyProperty.Register(nameof(CancelText), typeof(string), typeof(FlowBusyOverlay),
            new PropertyMetadata(null, null));

    /// <summary>
    /// Optional secondary action rendered by PART_Secondary next to PART_Cancel.
    /// Null (the default) leaves <see cref="HasSecondary"/> false. The click
    /// handler runs the command without a parameter when CanExecute allows it.
    /// </summary>
    public static readonly DependencyProperty SecondaryCommandProperty =
        DependencyProperty.Register(nameof(SecondaryCommand), typeof(ICommand), typeof(FlowBusyOverlay),
            new PropertyMetadata(null, (d, _) =>
                ((FlowBusyOverlay)d).SetValue(HasSecondaryPropertyKey, ((FlowBusyOverlay)d).SecondaryCommand is not null)));

    public static readonly DependencyProperty SecondaryTextProperty =
        DependencyProperty.Register(nameof(SecondaryText), typeof(string), typeof(FlowBusyOverlay),
            new PropertyMetadata(""));

    private static readonly DependencyPropertyKey HasSecondaryPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasSecondary), typeof(bool), typeof(FlowBusyOverlay),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasSecondaryProperty =
        HasSecondaryPropertyKey.DependencyProperty;

    public static readonly DependencyProperty ScrimOpacityProperty =
        DependencyProperty.Register(nameof(ScrimOpacity), typeof(double), typeof(FlowBusyOverlay),
            new PropertyMetadata(0.65));

    public ICommand SecondaryCommand
    {
        get => (ICommand)GetValue(SecondaryCommandProperty);
        set => SetValue(SecondaryCommandProperty, value);
    }

    public string SecondaryText
    {
        get => (string)GetValue(SecondaryTextProperty);
        set => SetValue(SecondaryTextProperty, value);
    }

    public bool HasSecondary => (bool)GetValue(HasSecondaryProperty);

    /// <summary>Invokes CancelCommand per WPF's CanExecute contract; true when a command ran.</summary>
    public bool RequestCancel()
    {
        var command = CancelCommand;
        var param = CancelCommandParameter;
        // A null command or CanExecute false leaves nothing run and returns false, so Escape and
        // the button do nothing in that state.
        if (command is null || !command.CanExecute(param)) return false;
        command.Execute(param);
        return true;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Detach before attaching so a template applied again does not add a second handler to the
        // same button.
        if (GetTemplateChild("PART_Cancel") is ButtonBase cancel)
        {
            cancel.Click -= OnCancelClick;
            cancel.Click += OnCancelClick;
        }
        if (GetTemplateChild("PART_Secondary") is ButtonBase secondary)
        {
            secondary.Click -= OnSecondaryClick;
            secondary.Click += OnSecondaryClick;
        }
    }

    private void OnSecondaryClick(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not bubble to ancestors while the overlay is up.
        e.Handled = true;
        var command = SecondaryCommand;
        if (command is not null && command.CanExecute(null))
            command.Execute(null);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        RequestCancel();
    }

    /// <summary>Opacity of the busy scrim; defaults to 0.65.</summary>
    public double ScrimOpacity
    {
        get => (double)GetValue(ScrimOpacityProperty);
        set => SetValue(ScrimOpacityProperty, value);
    }

    /// <summary>When true, drive IsBusyProperty from FlowAsyncGuard's busy notifications (multi-call overlays).</summary>
    public bool TrackGlobalBusy
    {
        get => (bool)GetValue(TrackGlobalBusyProperty);
        set => SetValue(TrackGlobalBusyProperty, value);
    }

    /// <summary>Toggles the subscription while loaded: subscribes on true, detaches on false.</summary>
    private static void OnTrackGlobalBusyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var overlay = (FlowBusyOverlay)d;
        // While unloaded the change only takes effect through OnLoaded, which subscribes if the
        // flag is on at that point.
        if (!overlay.IsLoaded) return;
        if ((bool)e.NewValue) overlay.SubscribeGlobalBusy();
        else overlay.UnsubscribeGlobalBusy();
    }

    /// <summary>Syncs IsBusyProperty against FlowAsyncGuard.IsBusy on re-mount; no-ops when TrackGlobalBusy is off.</summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var wasTracking = _resyncOnLoad;
        _resyncOnLoad = false;
        if (!TrackGlobalBusy) return;
        SubscribeGlobalBusy();
        // A change of FlowAsyncGuard.IsBusy while detached was never heard, so the value is read
        // back directly. SetCurrentValue keeps any binding on IsBusy in place.
        if (wasTracking && IsBusy != FlowAsyncGuard.IsBusy)
            SetCurrentValue(IsBusyProperty, FlowAsyncGuard.IsBusy);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Checked before unsubscribing, because unsubscribing clears the listener.
        _resyncOnLoad = _busyListener is not null;
        UnsubscribeGlobalBusy();
    }

    private void SubscribeGlobalBusy()
    {
        // Guards against a second subscription when both Loaded and the property callback call
        // this.
        if (_busyListener is not null) return;
        _busyListener = busy =>
        {
            // Notifications may come from worker threads; dependency properties can only be set on
            // the dispatcher thread, so other threads post the update.
            if (Dispatcher.CheckAccess()) SetCurrentValue(IsBusyProperty, busy);
            else Dispatcher.BeginInvoke(() => SetCurrentValue(IsBusyProperty, busy));
        };
        FlowAsyncGuard.SubscribeBusy(_busyListener);
        if (IsBusy != FlowAsyncGuard.IsBusy) SetCurrentValue(IsBusyProperty, FlowAsyncGuard.IsBusy);
    }

    private void UnsubscribeGlobalBusy()
    {
        if (_busyListener is null) return;
        FlowAsyncGuard.UnsubscribeBusy(_busyListener);
        _busyListener = null;
    }

    /// <summary>
    /// While busy: Escape runs Cancel, Enter/Space on PART_Cancel runs Cancel,
    /// and all other keys except system keys are swallowed.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape cancels only when a cancel command is set; otherwise it falls through and is
        // swallowed like other keys.
        if (IsBusy && e.Key == Key.Escape && HasCancel)
        {
            e.Handled = true;
            RequestCancel();
            return;
        }
        // The cancel button stays operable from the keyboard while busy.
        if (IsBusy && e.Key is Key.Enter or Key.Space
            && e.OriginalSource is ButtonBase button && button.Name == "PART_Cancel")
        {
            e.Handled = true;
            RequestCancel();
            return;
        }
        // Key.System covers Alt combinations, so window-level shortcuts such as Alt+F4 still work
        // while busy.
        if (IsBusy && e.Key != Key.System)
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Swallows literal text composition while busy (Handled → WPF never feeds it
    /// to text controls). The non-busy path passes through unchanged.
    /// </summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        if (IsBusy)
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewTextInput(e);
    }

    /// <summary>Takes focus when busy starts and restores it when busy ends.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Focus handling runs on every IsBusy change, whether from a binding, SetCurrentValue or
        // the global listener.
        if (e.Property != IsBusyProperty) return;
        if ((bool)e.NewValue) TakeFocus();
        else RestoreFocus();
    }

    /// <summary>
    /// Takes keyboard focus onto the overlay surface on busy start so a
    /// keyboard-default button cannot fire behind the scrim. Only acts when
    /// focus is inside this overlay; the focused element is remembered for
    /// release-time restore.
    /// </summary>
    private void TakeFocus()
    {
        // Without an Overlay part in the template focus is left as is and nothing is remembered
        // for restore.
        if (GetTemplateChild("Overlay") is not UIElement surface) return;
        var focused = System.Windows.Input.Keyboard.FocusedElement;
        var focusedVisual = focused as DependencyObject;
        // Focus elsewhere in the window is not taken; only focus on this control or its
        // descendants is moved.
        if ((focusedVisual is null || (focusedVisual != this && !IsAncestorOf(focusedVisual)))
            && !IsKeyboardFocusWithin)
            return;
        // If the surface already has focus, such as when busy starts again before restore, the
        // earlier element is kept, so restore never targets the surface itself.
        _focusBeforeBusy = focused == surface ? _focusBeforeBusy : focused;
        System.Windows.Input.Keyboard.Focus(surface);
    }

    /// <summary>
    /// Returns focus to the element that held it before busy started, deferred
    /// to input priority.
    /// </summary>
    private void RestoreFocus()
    {
        // Copied and cleared first so a later busy cycle starts with nothing remembered even when
        // this restore is skipped.
        var target = _focusBeforeBusy;
        _focusBeforeBusy = null;
        if (target is null) return;
        // Only act if focus is unset or still on the overlay surface, and the
        // target can still take focus.
        Dispatcher.BeginInvoke(() =>
        {
            var focused = System.Windows.Input.Keyboard.FocusedElement;
            if (focused is not null)
            {
                // If the user or the app moved focus somewhere else in the meantime, that choice
                // is left alone.
                if (GetTemplateChild("Overlay") is not UIElement surface || focused != surface) return;
            }
            // A target that has become hidden, disabled or not focusable is skipped instead of
            // taking focus it cannot hold.
            if (target is UIElement ui && (!ui.IsVisible || !ui.IsEnabled || !ui.Focusable)) return;
            System.Windows.Input.Keyboard.Focus(target);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}

/*
 * Implements an overlay dialog whose open state is the IsOpen property, together with the event
 * argument types for cancellable close requests and completed closes. Escape, a backdrop click,
 * Close and a direct IsOpen = false all end in OnIsOpenChanged, which restores focus and calls
 * OnClosedCore to raise Closed and complete any pending ShowAsync task. A static list keeps open
 * dialogs in opening order, so Escape reaches only the topmost dialog in the window that received
 * the key. ShowAsync also watches the owner window, so its task completes with null if that window
 * closes first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Core_Keyboard = System.Windows.Input.Keyboard;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>Why a dialog closed.</summary>
public enum FlowDialogCloseReason
{
    /// <summary>
    /// OkButton is fixed at zero, and IsDismissed treats every other reason as a dismissal.
    /// </summary>
    OkButton = 0,
    CancelButton,
    Escape,
    Backdrop,
    Programmatic,
    OwnerClosed
}

/// <summary>Cancellable close request (Escape / backdrop / OK / Cancel).</summary>
public sealed class FlowDialogClosingEventArgs : RoutedEventArgs
{
    public FlowDialogClosingEventArgs(RoutedEvent routedEvent, object source, FlowDialogCloseReason reason)
        : base(routedEvent, source)
    {
        Reason = reason;
    }

    public FlowDialogCloseReason Reason { get; }

    /// <summary>When true, the dialog stays open (e.g. unsaved changes).</summary>
    public bool Cancel { get; set; }
}

/// <summary>Fired after a dialog closes; includes reason and optional result.</summary>
public sealed class FlowDialogClosedEventArgs : RoutedEventArgs
{
    public FlowDialogClosedEventArgs(RoutedEvent routedEvent, object source, FlowDialogCloseReason reason, object? result)
        : base(routedEvent, source)
    {
        Reason = reason;
        Result = result;
    }

    public FlowDialogCloseReason Reason { get; }

    public object? Result { get; }

    public bool IsDismissed => Reason != FlowDialogCloseReason.OkButton;
}

/// <summary>
/// Themeable centered dialog. Host as an overlay child of a Grid;
/// the template parts "Backdrop" and "Panel" are looked up by name.
/// </summary>
public class FlowDialog : ContentControl
{
    /// <summary>
    /// Shared by all dialogs in all windows, in opening order, with the last entry being the
    /// topmost. It is guarded by locking the list itself.
    /// </summary>
    private static readonly List<FlowDialog> OpenStack = new();
    /// <summary>
    /// Focus target to return to on close. It is null when focus was already inside the dialog at
    /// opening.
    /// </summary>
    private IInputElement? _focusBeforeOpen;
    /// <summary>
    /// Set by CloseWithReason just before IsOpen flips. OnClosedCore reads it and resets it to
    /// Programmatic, so a later direct IsOpen = false is reported as Programmatic.
    /// </summary>
    private FlowDialogCloseReason _pendingReason;
    /// <summary>
    /// Non-null while a ShowAsync wait is pending. It is cleared before completion so each task
    /// completes only once.
    /// </summary>
    private TaskCompletionSource<object?>? _showTcs;

    public static readonly RoutedEvent ClosingEvent = EventManager.RegisterRoutedEvent(
        nameof(Closing), RoutingStrategy.Bubble, typeof(EventHandler<FlowDialogClosingEventArgs>), typeof(FlowDialog));

    public event EventHandler<FlowDialogClosingEventArgs> Closing
    {
        add => AddHandler(ClosingEvent, value);
        remove => RemoveHandler(ClosingEvent, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowDialog),
            new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowDialog),
            new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty ShowChromeProperty =
        DependencyProperty.Register(nameof(ShowChrome), typeof(bool), typeof(FlowDialog), new PropertyMetadata(true));
    /// <summary>
    /// Binds two-way by default, so a bound flag follows closes made inside the dialog. Every
    /// change runs OnIsOpenChanged.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(FlowDialog),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsOpenChanged));
    public static readonly DependencyProperty CloseOnEscapeProperty =
        DependencyProperty.Register(nameof(CloseOnEscape), typeof(bool), typeof(FlowDialog), new PropertyMetadata(true));
    public static readonly DependencyProperty CloseOnBackdropClickProperty =
        DependencyProperty.Register(nameof(CloseOnBackdropClick), typeof(bool), typeof(FlowDialog),
            new PropertyMetadata(true));
    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(nameof(Footer), typeof(object), typeof(FlowDialog), new PropertyMetadata(null));
    public static readonly DependencyProperty DialogWidthProperty =
        DependencyProperty.Register(nameof(DialogWidth), typeof(double), typeof(FlowDialog), new PropertyMetadata(480.0));
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowDialog),
            new PropertyMetadata(new CornerRadius(0)));
    public static readonly DependencyProperty ResultProperty =
        DependencyProperty.Register(nameof(Result), typeof(object), typeof(FlowDialog),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent(
        nameof(Closed), RoutingStrategy.Bubble, typeof(EventHandler<FlowDialogClosedEventArgs>), typeof(FlowDialog));

    static FlowDialog()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDialog),
            new FrameworkPropertyMetadata(typeof(FlowDialog)));
        // Registered once for all windows. Any Escape that is unhandled in a Window reaches
        // OnWindowKeyDownClass without a per-dialog subscription.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.KeyDownEvent,
            new KeyEventHandler(OnWindowKeyDownClass), handledEventsToo: false);
    }

    public FlowDialog()
    {
        // An unloaded dialog leaves the stack. On Loaded it is added back only if it is still
        // open, and then at the top.
        Unloaded += (_, _) =>
        {
            lock (OpenStack)
            {
                OpenStack.Remove(this);
            }
        };
        Loaded += (_, _) =>
        {
            if (!IsOpen)
            {
                return;
            }

            lock (OpenStack)
            {
                if (!OpenStack.Contains(this))
                {
                    OpenStack.Add(this);
                }
            }
        };
    }

    private static void OnWindowKeyDownClass(object sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Escape)
        {
            return;
        }

        if (sender is not Window window)
        {
            return;
        }

        FlowDialog[] stack;
        lock (OpenStack)
        {
            // Copied under the lock because closing a dialog removes it from the list while the
            // loop is running.
            stack = OpenStack.ToArray();
        }

        // Walks from the newest entry. The first dialog on this thread and in this window decides
        // the outcome and ends the loop. For example, a topmost dialog with CloseOnEscape false
        // blocks Escape for the dialogs below it.
        for (int i = stack.Length - 1; i >= 0; i--)
        {
            FlowDialog dialog = stack[i];
            // Dialogs owned by another dispatcher thread are skipped, because their properties
            // cannot be read from this thread.
            if (!dialog.CheckAccess())
            {
                continue;
            }

            if (Window.GetWindow(dialog) != window)
            {
                continue;
            }

            if (dialog.IsOpen && dialog.CloseOnEscape)
            {
                dialog.CloseWithReason(FlowDialogCloseReason.Escape);
                e.Handled = true;
            }

            return;
        }
    }

    /// <summary>
    /// Returns false when the dialog is already closed or a Closing handler cancels. Otherwise it
    /// records the reason and flips IsOpen, and OnIsOpenChanged then does the close work.
    /// </summary>
    private bool CloseWithReason(FlowDialogCloseReason reason)
    {
        if (!IsOpen)
        {
            return false;
        }

        var closing = new FlowDialogClosingEventArgs(ClosingEvent, this, reason);
        RaiseEvent(closing);
        if (closing.Cancel)
        {
            return false;
        }

        _pendingReason = reason;
        // SetCurrentValue keeps any binding on IsOpen in place, and the two-way binding pushes
        // false back to the source.
        SetCurrentValue(IsOpenProperty, false);
        return true;
    }

    public bool ShowChrome { get => (bool)GetValue(ShowChromeProperty); set => SetValue(ShowChromeProperty, value); }

    /// <summary>Reason for the last close (set after <see cref="Closed"/> / task completion).</summary>
    public FlowDialogCloseReason LastCloseReason { get; private set; }

    public object? Result
    {
        get => GetValue(ResultProperty);
        set => SetValue(ResultProperty, value);
    }

    public event EventHandler<FlowDialogClosedEventArgs> Closed
    {
        add => AddHandler(ClosedEvent, value);
        remove => RemoveHandler(ClosedEvent, value);
    }

    public void Close(object? result = null)
    {
        // The value stays readable through Result. However, the Programmatic reason means that
        // Closed and the ShowAsync task both report null.
        SetCurrentValue(ResultProperty, result);
        CloseWithReason(FlowDialogCloseReason.Programmatic);
    }

    /// <summary>
    /// Opens the dialog and awaits dismissal. Closes with <see langword="null"/> if the owner window closes first.
    /// </summary>
    public Task<object?> ShowAsync()
    {
        // A call made while a wait is pending returns the same task instead of starting a second
        // wait.
        if (_showTcs is not null)
        {
            return _showTcs.Task;
        }

        var tcs = new TaskCompletionSource<object?>();
        _showTcs = tcs;

        // When the dialog is already open, for example through a binding, Result is left as it is
        // and only the wait begins.
        if (!IsOpen)
        {
            SetCurrentValue(ResultProperty, null);
            SetCurrentValue(IsOpenProperty, true);
        }

        HookOwnerWindowClosed();
        return tcs.Task;
    }

    /// <summary>
    /// Subscribes once to the owner window's Closed event. If the dialog is not yet in a window, it
    /// retries on Loaded, removing that handler first so repeated calls leave only one.
    /// </summary>
    private void HookOwnerWindowClosed()
    {
        if (_showTcs is null || _ownerHooked is not null)
        {
            return;
        }

        Window? owner = Window.GetWindow(this);
        if (owner is null)
        {
            Loaded -= OnLoadedHookOwner;
            Loaded += OnLoadedHookOwner;
            return;
        }

        _ownerHooked = owner;
        owner.Closed += OnOwnerWindowClosed;
    }

    private void OnLoadedHookOwner(object sender, RoutedEventArgs e)
    {
        Loaded -= OnLoadedHookOwner;
        HookOwnerWindowClosed();
    }

    private Window? _ownerHooked;

    private void UnhookOwnerWindow()
    {
        Loaded -= OnLoadedHookOwner;
        Window? owner = _ownerHooked;
        if (owner is not null)
        {
            owner.Closed -= OnOwnerWindowClosed;
        }

        _ownerHooked = null;
    }

    /// <summary>
    /// Completes the wait with null without changing IsOpen, so neither Closing nor Closed is
    /// raised on this path.
    /// </summary>
    private void OnOwnerWindowClosed(object? sender, EventArgs e)
    {
        UnhookOwnerWindow();
        var tcs = _showTcs;
        _showTcs = null;
        lock (OpenStack)
        {
            OpenStack.Remove(this);
        }

        LastCloseReason = FlowDialogCloseReason.Programmatic;
        tcs?.TrySetResult(null);
    }

    private void OnClosedCore()
    {
        FlowDialogCloseReason reason = _pendingReason;
        _pendingReason = FlowDialogCloseReason.Programmatic;
        LastCloseReason = reason;
        // Result is passed on only for an OkButton close; every other reason yields null.
        object? result = reason == FlowDialogCloseReason.OkButton ? Result : null;

        UnhookOwnerWindow();
        var tcs = _showTcs;
        _showTcs = null;
        // Completing in finally releases awaiting callers even if a Closed handler throws.
        try
        {
            RaiseEvent(new FlowDialogClosedEventArgs(ClosedEvent, this, reason, result));
        }
        finally
        {
            tcs?.TrySetResult(result);
        }
    }

    /// <summary>
    /// Does nothing when dialog animations are off or the template lacks a Border named Backdrop, a
    /// Border named Panel or a ScaleTransform on Panel. Otherwise it fades the backdrop in over 150
    /// ms and scales the panel from 0.98 to 1 over 180 ms.
    /// </summary>
    private void PlayEntrance()
    {
        if (!FlowAnimations.Default.Dialog) return;
        if (GetTemplateChild("Backdrop") is not Border backdrop) return;
        if (GetTemplateChild("Panel") is not Border panelBorder) return;
        if (panelBorder.RenderTransform is not ScaleTransform scale) return;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        backdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        var scaleAnim = new DoubleAnimation(0.98, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
    }

    public string Title { get => (string)GetValue(TitleProperty)!; set => SetValue(TitleProperty, value); }
    public string Description { get => (string)GetValue(DescriptionProperty)!; set => SetValue(DescriptionProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowDialog dialog)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            // Focus that is already inside the dialog is not recorded, so closing does not send
            // focus back into the collapsing dialog.
            IInputElement? focused = Core_Keyboard.FocusedElement;
            dialog._focusBeforeOpen =
                focused is DependencyObject fo && dialog.IsAncestorOf(fo) ? null : focused;
            lock (OpenStack)
            {
                // Removing before adding moves a reopened dialog to the top instead of listing it
                // twice.
                OpenStack.Remove(dialog);
                OpenStack.Add(dialog);
            }

            // Deferred to Loaded priority so template parts and layout exist before the animation
            // and the focus search look them up.
            dialog.Dispatcher.BeginInvoke(() =>
            {
                dialog.PlayEntrance();
                dialog.MoveInitialFocus();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else
        {
            lock (OpenStack)
            {
                OpenStack.Remove(dialog);
            }

            // RestoreFocus only queues the focus change, so Closed handlers raised by OnClosedCore
            // run before focus actually moves.
            dialog.RestoreFocus();
            dialog.OnClosedCore();
        }
    }

    private void RestoreFocus()
    {
        IInputElement? target = _focusBeforeOpen;
        _focusBeforeOpen = null;
        if (target is null)
        {
            return;
        }

        // When focus has already moved to another element outside the dialog, it is left there.
        // Focus is returned only when it is inside the dialog or nowhere.
        if (!IsKeyboardFocusWithin && Core_Keyboard.FocusedElement is not null)
        {
            return;
        }

        // Queued at Input priority and rechecked when it runs, because close handlers may change
        // focus or the target in the meantime.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (target is UIElement uie
                && (!uie.IsVisible || !uie.IsEnabled || !uie.Focusable))
            {
                return;
            }

            if (target is ContentElement ce && !ce.Focusable)
            {
                return;
            }

            // Stops if focus has by then landed on something outside the dialog.
            if (Core_Keyboard.FocusedElement is DependencyObject current
                && !this.IsAncestorOf(current)
                && !ReferenceEquals(current, this))
            {
                return;
            }

            Core_Keyboard.Focus(target);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Keeps focus that is already inside the panel. Otherwise it focuses the first usable
    /// descendant found by FindFirstFocusable, or the panel itself when there is none.
    /// </summary>
    private void MoveInitialFocus()
    {
        if (GetTemplateChild("Panel") is not Border panel)
        {
            return;
        }

        if (panel.IsKeyboardFocusWithin)
        {
            return;
        }

        IInputElement? first = FindFirstFocusable(panel);
        if (first is not null)
        {
            Core_Keyboard.Focus(first);
        }
        else
        {
            Core_Keyboard.Focus(panel);
        }
    }

    /// <summary>
    /// Depth-first, pre-order search. A child that is focusable but hidden or disabled is not
    /// returned, but its descendants are still searched.
    /// </summary>
    private static IInputElement? FindFirstFocusable(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is IInputElement ie && ie.Focusable)
            {
                if (child is UIElement uie && uie.IsVisible && uie.IsEnabled)
                {
                    return ie;
                }
            }

            IInputElement? nested = FindFirstFocusable(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    public bool CloseOnEscape
    {
        get => (bool)GetValue(CloseOnEscapeProperty);
        set => SetValue(CloseOnEscapeProperty, value);
    }

    public bool CloseOnBackdropClick
    {
        get => (bool)GetValue(CloseOnBackdropClickProperty);
        set => SetValue(CloseOnBackdropClickProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("Backdrop") is Border backdrop)
        {
            // Removing before adding stops a re-applied template from attaching the handler twice
            // to the same Border.
            backdrop.PreviewMouseLeftButtonDown -= OnBackdropPreviewMouseDown;
            backdrop.PreviewMouseLeftButtonDown += OnBackdropPreviewMouseDown;
        }
    }

    private void OnBackdropPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsOpen || !CloseOnBackdropClick)
        {
            return;
        }

        // Only presses whose original source is the backdrop Border itself count. Presses on
        // elements layered inside it, such as the panel, are ignored.
        if (!ReferenceEquals(e.OriginalSource, sender))
        {
            return;
        }

        CloseWithReason(FlowDialogCloseReason.Backdrop);
        // Marked handled so the press goes no further once the dialog has closed.
        e.Handled = true;
    }

    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public double DialogWidth
    {
        get => (double)GetValue(DialogWidthProperty);
        set => SetValue(DialogWidthProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

/*
 * Shows a step-progress rail as an ItemsControl whose containers are FlowStepperItem buttons. The
 * host's Current index drives everything: a change to Current or to the item collection, and each
 * newly prepared container, runs ApplyStateForIndex. That method renumbers the step, marks the
 * last one and derives its Completed, Current or Pending state. Clicks bubble from the item
 * buttons to one host handler and keys arrive in OnKeyDown, and both act only by writing Current.
 * An item whose State is written from outside is flagged manual and keeps that state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorraTra.UI.Controls;

/// <summary>
/// Individual step inside a <see cref="FlowStepper"/>. Renders a numbered
/// (or check-marked) circle with a label and optional description. Clicking
/// a completed step requests navigation through the parent stepper's
/// <c>Current</c> property.
/// </summary>
public class FlowStepperItem : ButtonBase
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FlowStepperItem), new PropertyMetadata(string.Empty));
    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowStepperItem), new PropertyMetadata(string.Empty));
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(FlowStepperState), typeof(FlowStepperItem), new PropertyMetadata(FlowStepperState.Pending, OnStateChanged));
    /// <summary>
    /// The change callback only runs when the value actually changes, so assigning Pending to a
    /// fresh item, which is already the default, does not mark it manual; any other outside value
    /// does.
    /// </summary>
    public FlowStepperState State
    {
        get => (FlowStepperState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    // Set by the host's ApplyStateForIndex around its own programmatic write, so that
    // OnStateChanged only marks the state as manual when State is set externally.
    internal bool _internalStateSet;
    /// <summary>
    /// Runs synchronously inside SetValue, so the host's flag, set just before its write, is still
    /// true here. While IsStateManual is true the host stops deriving State for this item but still
    /// updates StepNumber and IsLast.
    /// </summary>
    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowStepperItem item && !item._internalStateSet)
            item.IsStateManual = true;
    }

    public static readonly DependencyProperty StepNumberProperty =
        DependencyProperty.Register(nameof(StepNumber), typeof(int), typeof(FlowStepperItem), new PropertyMetadata(1));
    /// <summary>
    /// Defaults to 1; the host overwrites it with index + 1 whenever it applies states.
    /// </summary>
    public int StepNumber
    {
        get => (int)GetValue(StepNumberProperty);
        set => SetValue(StepNumberProperty, value);
    }

    public static readonly DependencyProperty IsLastProperty =
        DependencyProperty.Register(nameof(IsLast), typeof(bool), typeof(FlowStepperItem), new PropertyMetadata(false));
    public bool IsLast
    {
        get => (bool)GetValue(IsLastProperty);
        set => SetValue(IsLastProperty, value);
    }

    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(FlowStepperOrientation), typeof(FlowStepperItem),
            new PropertyMetadata(FlowStepperOrientation.Horizontal));
    public FlowStepperOrientation Orientation
    {
        get => (FlowStepperOrientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public static readonly DependencyProperty IsStateManualProperty =
        DependencyProperty.Register(nameof(IsStateManual), typeof(bool), typeof(FlowStepperItem), new PropertyMetadata(false));
    public bool IsStateManual
    {
        get => (bool)GetValue(IsStateManualProperty);
        set => SetValue(IsStateManualProperty, value);
    }

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowStepperItem),
            new PropertyMetadata(new CornerRadius(999))); // pill default
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    static FlowStepperItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowStepperItem),
            new FrameworkPropertyMetadata(typeof(FlowStepperItem)));
    }
}

/// <summary>
/// Horizontal-or-vertical stepper rail. Completed steps are clickable, and the
/// arrow keys, Home and End move <see cref="Current"/>.
/// </summary>
public class FlowStepper : ItemsControl
{
    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(FlowStepperOrientation), typeof(FlowStepper),
            new PropertyMetadata(FlowStepperOrientation.Horizontal, OnOrientationChanged));
    public FlowStepperOrientation Orientation
    {
        get => (FlowStepperOrientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// Index of the user's current step. Steps before this index are
    /// <see cref="FlowStepperState.Completed"/>; this step is <see cref="FlowStepperState.Current"/>;
    /// later steps stay <see cref="FlowStepperState.Pending"/>. Two-way-bindable.
    /// </summary>
    public static readonly DependencyProperty CurrentProperty =
        DependencyProperty.Register(nameof(Current), typeof(int), typeof(FlowStepper),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCurrentChanged));
    /// <summary>
    /// No coercion is applied, so out-of-range values stand: with 3 steps, Current = 5 makes all
    /// three Completed and Current = -1 leaves all three Pending.
    /// </summary>
    public int Current
    {
        get => (int)GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    static FlowStepper()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowStepper),
            new FrameworkPropertyMetadata(typeof(FlowStepper)));
    }

    /// <summary>
    /// After any add, remove or move, states are reapplied so numbers and IsLast stay right;
    /// containers not yet generated are skipped here and handled later in
    /// PrepareContainerForItemOverride.
    /// </summary>
    public FlowStepper()
    {
        ((System.Collections.Specialized.INotifyCollectionChanged)Items).CollectionChanged += (_, _) => ApplyStates();
        // Click bubbles, so this one handler sees clicks from every item button without
        // subscribing to each container.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
    }

    private void OnItemClick(object sender, RoutedEventArgs e)
    {
        // Clicks from other buttons inside item templates bubble here too and are ignored.
        if (e.OriginalSource is not FlowStepperItem item) return;
        // Only completed steps navigate, so clicking the current or a pending step does nothing.
        // An item set manually to Completed is clickable too.
        if (item.State != FlowStepperState.Completed) return;
        var index = ItemContainerGenerator.IndexFromContainer(item);
        // IndexFromContainer gives -1 for an element that is not this stepper's container.
        // Example: with Current 3, clicking index 1 makes Current 1, which turns steps 2 and 3
        // Pending.
        if (index >= 0) Current = index;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || Items.Count == 0) return;

        int delta;
        switch (e.Key)
        {
            case Key.Left:
            case Key.Up:    delta = -1; break;
            case Key.Right:
            case Key.Down:  delta = +1; break;
            // Home and End assign directly and mark the key handled even when Current is already
            // there; unlike clicks, keys can move onto pending steps.
            case Key.Home:
                Current = 0; e.Handled = true; return;
            case Key.End:
                Current = Items.Count - 1; e.Handled = true; return;
            default: return;
        }

        // The clamp also pulls an out-of-range Current back: with 4 steps and Current 7, Left
        // gives Clamp(6, 0, 3) = 3.
        var target = Math.Clamp(Current + delta, 0, Items.Count - 1);
        // At either end the target equals Current, so the key stays unhandled and keeps bubbling;
        // with 4 steps and Current 3, Right gives Clamp(4, 0, 3) = 3.
        if (target == Current) return;
        Current = target;
        e.Handled = true;
    }

    /// <summary>
    /// FlowStepperItem elements put directly in Items are used as they are; any other item is
    /// wrapped in a new FlowStepperItem.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item)
        => item is FlowStepperItem;

    protected override DependencyObject GetContainerForItemOverride()
        => new FlowStepperItem();

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is FlowStepperItem fsi)
        {
            fsi.Orientation = Orientation;
            // Newly generated containers get their number, last flag and state here.
            ApplyStateForIndex(fsi, ItemContainerGenerator.IndexFromContainer(fsi));
        }
    }

    private static void OnCurrentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((FlowStepper)d).ApplyStates();

    private static void OnOrientationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var stepper = (FlowStepper)d;
        var orientation = (FlowStepperOrientation)e.NewValue;
        // Propagate the new orientation to every already-generated container.
        for (int i = 0; i < stepper.Items.Count; i++)
        {
            // Containers not yet generated pick up the orientation later in
            // PrepareContainerForItemOverride.
            if (stepper.ItemContainerGenerator.ContainerFromIndex(i) is FlowStepperItem fsi)
                fsi.Orientation = orientation;
        }
    }

    private void ApplyStates()
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (ItemContainerGenerator.ContainerFromIndex(i) is FlowStepperItem fsi)
                ApplyStateForIndex(fsi, i);
        }
    }

    private void ApplyStateForIndex(FlowStepperItem item, int index)
    {
        if (index < 0) return;
        item.StepNumber = index + 1;
        item.IsLast = index == Items.Count - 1;
        if (item.IsStateManual) return;
        // The flag tells OnStateChanged that this write comes from the host, so the item is not
        // marked manual; finally clears it even if the write throws.
        item._internalStateSet = true;
        try
        {
            // Example with Current 2: indices 0 and 1 are Completed, 2 is Current, and 3 and above
            // are Pending.
            item.State = index < Current ? FlowStepperState.Completed
                       : index == Current ? FlowStepperState.Current
                                          : FlowStepperState.Pending;
        }
        finally
        {
            item._internalStateSet = false;
        }
    }
}

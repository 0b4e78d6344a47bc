/*
 * Displays content as a chip that can be toggled by click or Space and can signal removal through
 * its remove button or Delete/Backspace. Removal is only signalled through RemoveRequested; the
 * chip never takes itself out of its parent, so a subscriber must do that. PART_RemoveButton and
 * PART_Root are hooked when the template is applied and again on every Loaded, and unhooked on
 * Unloaded. Each part therefore holds one subscription while the chip is in the tree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorraTra.UI;

namespace DorraTra.UI.Controls;

public class FlowChip : ContentControl
{
    private const string PartRemoveButton = "PART_RemoveButton";

    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(FlowBadgeVariant), typeof(FlowChip),
            new PropertyMetadata(FlowBadgeVariant.Neutral));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowChip),
            new PropertyMetadata(FlowControlSize.Base));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowChip));

    public static readonly DependencyProperty IsRemovableProperty =
        DependencyProperty.Register(nameof(IsRemovable), typeof(bool), typeof(FlowChip),
            new PropertyMetadata(false));

    /// <summary>
    /// Binds two-way by default, so toggles made by the chip itself flow back to a bound source.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(FlowChip),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Off by default, so clicks and Space leave IsSelected unchanged until a caller enables
    /// selection.
    /// </summary>
    public static readonly DependencyProperty CanSelectProperty =
        DependencyProperty.Register(nameof(CanSelect), typeof(bool), typeof(FlowChip),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowChip),
            new PropertyMetadata(new CornerRadius(0)));

    private Button? _removeButton;
    private FrameworkElement? _rootElement;

    static FlowChip()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowChip),
            new FrameworkPropertyMetadata(typeof(FlowChip)));
    }

    public FlowChip()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public FlowBadgeVariant Variant
    {
        get => (FlowBadgeVariant)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public FlowControlSize Size
    {
        get => (FlowControlSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool IsRemovable
    {
        get => (bool)GetValue(IsRemovableProperty);
        set => SetValue(IsRemovableProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public bool CanSelect
    {
        get => (bool)GetValue(CanSelectProperty);
        set => SetValue(CanSelectProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public event EventHandler<EventArgs>? RemoveRequested;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        HookTemplateParts();
    }

    private void HookTemplateParts()
    {
        // Unhooking first means the back-to-back calls from OnApplyTemplate and Loaded still leave
        // exactly one subscription per part.
        UnhookTemplateParts();

        _removeButton = GetTemplateChild(PartRemoveButton) as Button;
        if (_removeButton != null)
            _removeButton.Click += OnRemoveButtonClick;

        _rootElement = GetTemplateChild("PART_Root") as FrameworkElement;
        if (_rootElement != null)
            _rootElement.MouseLeftButtonUp += OnRootMouseLeftButtonUp;
    }

    private void UnhookTemplateParts()
    {
        if (_removeButton != null)
            _removeButton.Click -= OnRemoveButtonClick;
        if (_rootElement != null)
            _rootElement.MouseLeftButtonUp -= OnRootMouseLeftButtonUp;
        _removeButton = null;
        _rootElement = null;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Restores the handlers that OnUnloaded removed when the chip re-enters the tree.
        HookTemplateParts();
    }

    private void OnRemoveButtonClick(object sender, RoutedEventArgs e)
    {
        // Marking Click handled stops it from bubbling on to ancestors that also listen for Click.
        e.Handled = true;
        RemoveRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnRootMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!CanSelect)
            return;
        // SetCurrentValue changes the value without replacing a binding or local value set by the
        // owner, so two-way bindings keep working.
        SetCurrentValue(IsSelectedProperty, !IsSelected);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        UnhookTemplateParts();
    }

    // Keyboard path: Delete / Backspace removes a removable chip; Space toggles a selectable
    // chip. Only acts while this chip itself owns focus, not a child button that handles its
    // own input.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.OriginalSource != this)
            return;

        // Raises the same event as the remove button, so subscribers need not tell mouse and
        // keyboard removal apart.
        if (IsRemovable && e.Key is Key.Delete or Key.Back)
        {
            RemoveRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
        else if (CanSelect && e.Key == Key.Space)
        {
            SetCurrentValue(IsSelectedProperty, !IsSelected);
            e.Handled = true;
        }
    }
}

/*
 * Defines a content control that stores a flyout's open state, placement settings and corner
 * radius, and closes it when Escape is pressed. This class only stores the placement values;
 * positioning and drawing come from the default style that the static constructor keys to this
 * type. The key-down handler added in the constructor sees Escape only when no inner element has
 * already handled it. It closes the flyout through SetCurrentValue, so a two-way binding on IsOpen
 * carries the change back to its source.
 */
namespace DorraTra.UI.Controls;

using System.Windows;
using System.Windows.Controls;

using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;

using PropertyChangedEventArgs = System.Windows.DependencyPropertyChangedEventArgs;

/// <summary>
/// A selectable, keyboard-navigable surface popup with a corner-radius property.
/// </summary>
/// <remarks>
/// Adds a corner-radius property and closes on Escape when the flyout is open
/// and is not set to stay open.
/// </remarks>
public class FlowFlyout : ContentControl
{
    /// <summary>
    /// Binds two-way by default, so a binding written without a Mode still learns when Escape
    /// closes the flyout.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen),
        typeof(bool),
        typeof(FlowFlyout),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register(
        nameof(Placement),
        typeof(System.Windows.Controls.Primitives.PlacementMode),
        typeof(FlowFlyout),
        new PropertyMetadata(System.Windows.Controls.Primitives.PlacementMode.Bottom));

    public static readonly DependencyProperty PlacementTargetProperty = DependencyProperty.Register(
        nameof(PlacementTarget),
        typeof(UIElement),
        typeof(FlowFlyout),
        new PropertyMetadata(null));

    /// <summary>
    /// False by default, so Escape closes the flyout unless a caller opts out.
    /// </summary>
    public static readonly DependencyProperty StaysOpenProperty = DependencyProperty.Register(
        nameof(StaysOpen),
        typeof(bool),
        typeof(FlowFlyout),
        new PropertyMetadata(false));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius),
        typeof(CornerRadius),
        typeof(FlowFlyout),
        new PropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// Keys the default style to this type, so the theme's FlowFlyout style applies instead of
    /// ContentControl's.
    /// </summary>
    static FlowFlyout() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowFlyout), new FrameworkPropertyMetadata(typeof(FlowFlyout)));

    /// <summary>
    /// With handledEventsToo false, a child that handles Escape for itself, such as cancelling its
    /// own edit, keeps the flyout open.
    /// </summary>
    public FlowFlyout() => AddHandler(KeyDownEvent, new KeyEventHandler(this.OnFlyoutKeyDown), handledEventsToo: false);

    private void OnFlyoutKeyDown(object sender, KeyEventArgs e)
    {
        // All three conditions must hold; on a closed or stay-open flyout, Escape is left
        // unhandled and reaches ancestors.
        if (e.Key == Key.Escape && this.IsOpen && !this.StaysOpen)
        {
            // SetCurrentValue, unlike SetValue, changes the value without replacing a binding or
            // style setter on IsOpen.
            this.SetCurrentValue(IsOpenProperty, false);
            // Stops the same Escape from also bubbling to ancestors such as a dialog.
            e.Handled = true;
        }
    }

    public bool IsOpen
    {
        get => (bool)this.GetValue(IsOpenProperty);
        set => this.SetValue(IsOpenProperty, value);
    }

    public System.Windows.Controls.Primitives.PlacementMode Placement
    {
        get => (System.Windows.Controls.Primitives.PlacementMode)this.GetValue(PlacementProperty);
        set => this.SetValue(PlacementProperty, value);
    }

    public UIElement? PlacementTarget
    {
        get => (UIElement?)this.GetValue(PlacementTargetProperty);
        set => this.SetValue(PlacementTargetProperty, value);
    }

    public bool StaysOpen
    {
        get => (bool)this.GetValue(StaysOpenProperty);
        set => this.SetValue(StaysOpenProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)this.GetValue(CornerRadiusProperty);
        set => this.SetValue(CornerRadiusProperty, value);
    }
}

/*
 * Expander subclass that only adds a CornerRadius dependency property, defaulting to 0, and points
 * its default style key at its own type so a dedicated theme style applies.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

public class FlowExpander : Expander
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowExpander),
            new PropertyMetadata(new CornerRadius(0)));

    static FlowExpander()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowExpander),
            new FrameworkPropertyMetadata(typeof(FlowExpander)));
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

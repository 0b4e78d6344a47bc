/*
 * Declares a badge that shows its Content with a variant, a size, optional icon geometry, a dot
 * mode and a corner radius. None of these properties has a change callback, so any effect they
 * have comes from the control's style and template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

public class FlowBadge : ContentControl
{
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(
            nameof(Variant),
            typeof(FlowBadgeVariant),
            typeof(FlowBadge),
            new PropertyMetadata(FlowBadgeVariant.Neutral));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(
            nameof(Size),
            typeof(FlowControlSize),
            typeof(FlowBadge),
            new PropertyMetadata(FlowControlSize.Base));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(Geometry),
            typeof(FlowBadge),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IsDotProperty =
        DependencyProperty.Register(
            nameof(IsDot),
            typeof(bool),
            typeof(FlowBadge),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(FlowBadge),
            new PropertyMetadata(new CornerRadius(0)));

    static FlowBadge()
    {
        // Makes WPF look up a default style keyed by FlowBadge instead of the one inherited from
        // ContentControl, which would not read the properties below.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowBadge), new FrameworkPropertyMetadata(typeof(FlowBadge)));
    }

    public FlowBadgeVariant Variant
    {
        // The fallback after ?? matches the registered default, Neutral.
        get => (FlowBadgeVariant)(GetValue(VariantProperty) ?? FlowBadgeVariant.Neutral);
        set => SetValue(VariantProperty, value);
    }

    public FlowControlSize Size
    {
        get => (FlowControlSize)(GetValue(SizeProperty) ?? FlowControlSize.Base);
        set => SetValue(SizeProperty, value);
    }

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool IsDot
    {
        get => (bool)(GetValue(IsDotProperty) ?? false);
        set => SetValue(IsDotProperty, value);
    }

    public CornerRadius CornerRadius
    {
        // The default radius is 0, giving square corners unless a style or caller sets a value.
        get => (CornerRadius)(GetValue(CornerRadiusProperty) ?? new CornerRadius(0));
        set => SetValue(CornerRadiusProperty, value);
    }
}

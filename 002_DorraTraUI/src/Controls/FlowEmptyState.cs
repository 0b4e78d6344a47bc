/*
 * Templated ContentControl for an empty-state placeholder that shows a geometry icon, a title and
 * a description beside its content. The class only declares bindable properties with defaults; how
 * they are laid out is left to the default style, which the static constructor looks up by this
 * type. Title and Description default to empty strings and Icon to null, so an unset placeholder
 * shows no text or icon unless the style supplies one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

public class FlowEmptyState : ContentControl
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowEmptyState),
            new PropertyMetadata(null));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowEmptyState),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowEmptyState),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to 48 device-independent units.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(FlowEmptyState),
            new PropertyMetadata(48d));

    /// <summary>
    /// Defaults to false; only the style decides what compact mode changes.
    /// </summary>
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(FlowEmptyState),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IconCornerRadiusProperty =
        DependencyProperty.Register(nameof(IconCornerRadius), typeof(CornerRadius), typeof(FlowEmptyState),
            new PropertyMetadata(new CornerRadius(999)));

    static FlowEmptyState()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowEmptyState),
            new FrameworkPropertyMetadata(typeof(FlowEmptyState)));
    }

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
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

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public bool Compact
    {
        get => (bool)GetValue(CompactProperty);
        set => SetValue(CompactProperty, value);
    }

    public CornerRadius IconCornerRadius
    {
        get => (CornerRadius)GetValue(IconCornerRadiusProperty);
        set => SetValue(IconCornerRadiusProperty, value);
    }
}

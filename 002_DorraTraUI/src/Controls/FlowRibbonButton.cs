using System.Windows;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// A command button on the Workbench ribbon. It shows an icon with an
/// optional caption and an optional palette swatch. It derives from
/// <see cref="FlowButton"/>.
/// </summary>
public class FlowRibbonButton : FlowButton
{
    /// <summary>
    /// The changed callback only runs when the value differs from the default, so the empty default
    /// never touches the accessible name.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FlowRibbonButton),
            new PropertyMetadata(string.Empty, OnLabelChanged));

    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(FlowRibbonButton),
            new PropertyMetadata(false));

    public static readonly DependencyProperty SwatchBrushProperty =
        DependencyProperty.Register(nameof(SwatchBrush), typeof(Brush), typeof(FlowRibbonButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ShowSwatchProperty =
        DependencyProperty.Register(nameof(ShowSwatch), typeof(bool), typeof(FlowRibbonButton),
            new PropertyMetadata(false));

    static FlowRibbonButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRibbonButton),
            new FrameworkPropertyMetadata(typeof(FlowRibbonButton)));
    }

    /// <summary>
    /// These are local values, so they take precedence over the default style's setters for
    /// Variant, IconSize and MinWidth.
    /// </summary>
    public FlowRibbonButton()
    {
        // A ribbon command is a ghost cell at the 20px glyph size.
        Variant = FlowButtonVariant.Ghost;
        IconSize = 20;
        // No inherited minimum width: a ribbon cell sizes to its content.
        MinWidth = 0;
    }

    /// <summary>The button's name. It is also pushed into <c>AutomationProperties.Name</c>.</summary>
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    /// <summary>
    /// Pushes a non-blank <see cref="Label"/> into
    /// <c>AutomationProperties.Name</c>, so an icon-only button still
    /// reports an accessible name.
    /// </summary>
    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A blank or null label leaves the existing accessible name in place; clearing Label never
        // clears AutomationProperties.Name.
        if (d is FlowRibbonButton owner && e.NewValue is string label && !string.IsNullOrWhiteSpace(label))
        {
            // Set as a local value, so a later non-blank Label overwrites any name assigned
            // directly to the button.
            System.Windows.Automation.AutomationProperties.SetName(owner, label);
        }
    }

    /// <summary>Whether the caption is painted.</summary>
    public bool ShowLabel { get => (bool)GetValue(ShowLabelProperty); set => SetValue(ShowLabelProperty, value); }

    /// <summary>
    /// For palette cells only: the colour this cell paints together with
    /// <see cref="FlowButton.Icon"/>.
    /// </summary>
    public Brush SwatchBrush { get => (Brush)GetValue(SwatchBrushProperty); set => SetValue(SwatchBrushProperty, value); }

    /// <summary>
    /// Whether SwatchBrush is painted.
    /// </summary>
    public bool ShowSwatch { get => (bool)GetValue(ShowSwatchProperty); set => SetValue(ShowSwatchProperty, value); }
}

using System.Windows;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// A latching command button on the Workbench ribbon. It is a
/// <see cref="System.Windows.Controls.Primitives.ToggleButton"/> with the
/// same face as <see cref="FlowRibbonButton"/>: an icon with an optional
/// caption.
/// </summary>
public class FlowRibbonToggle : System.Windows.Controls.Primitives.ToggleButton
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowRibbonToggle), new PropertyMetadata(null));

    /// <summary>
    /// Defaults to 20 to match the glyph size FlowRibbonButton sets in its constructor.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(FlowRibbonToggle), new PropertyMetadata(20.0));

    /// <summary>
    /// Pushed into <c>AutomationProperties.Name</c> when it is not blank,
    /// for the same reason as <see cref="FlowRibbonButton.Label"/>.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FlowRibbonToggle),
            new PropertyMetadata(string.Empty, OnLabelChanged));

    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(FlowRibbonToggle), new PropertyMetadata(false));

    static FlowRibbonToggle()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRibbonToggle), new FrameworkPropertyMetadata(typeof(FlowRibbonToggle)));
    }

    public Geometry Icon { get => (Geometry)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public double IconSize { get => (double)GetValue(IconSizeProperty); set => SetValue(IconSizeProperty, value); }

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    private static void OnLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A blank or null label leaves the current accessible name as it was; a non-blank one
        // replaces any name set directly.
        if (d is FlowRibbonToggle owner && e.NewValue is string label && !string.IsNullOrWhiteSpace(label))
        {
            System.Windows.Automation.AutomationProperties.SetName(owner, label);
        }
    }

    public bool ShowLabel { get => (bool)GetValue(ShowLabelProperty); set => SetValue(ShowLabelProperty, value); }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Loading indicator — a styled 2px ring whose 270° sweep tracks
/// ThemeTextSecondaryColor and rotates continuously, mirroring Flow's
/// <c>.flow-spinner</c>. The rotation wrapper carries the sweep; the arc is a
/// StreamGeometry WPF rasterizes into an offscreen layer, so the visible edge must
/// stay free of any other control geometry.
/// </summary>
public class FlowSpinner : Control
{
    /// <summary>
    /// Diameter and StrokeThickness are read only by the theme template; the class itself does not
    /// validate or clamp them.
    /// </summary>
    public static readonly DependencyProperty DiameterProperty =
        DependencyProperty.Register(nameof(Diameter), typeof(double), typeof(FlowSpinner),
            new PropertyMetadata(20.0));
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(FlowSpinner),
            new PropertyMetadata(2.0));

    static FlowSpinner()
    {
        // Without this, the ring and its rotation from the theme would never be applied.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSpinner),
            new FrameworkPropertyMetadata(typeof(FlowSpinner)));
    }

    public double Diameter { get => (double)GetValue(DiameterProperty); set => SetValue(DiameterProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
}

/*
 * Pairs a Label with the hosted Content as one non-focusable row. The label column width is a
 * dependency property that defaults to 48. The static constructor points the default style key at
 * this type, so that style lays out both parts.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Label + content row for detail strips. The label column width is caller-tunable
/// via <see cref="LabelWidth"/>.
/// </summary>
public class FlowDetailField : ContentControl
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(object), typeof(FlowDetailField), new PropertyMetadata(null));
    public static readonly DependencyProperty LabelWidthProperty =
        DependencyProperty.Register(nameof(LabelWidth), typeof(double), typeof(FlowDetailField), new PropertyMetadata(48.0));

    static FlowDetailField()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDetailField),
            new FrameworkPropertyMetadata(typeof(FlowDetailField)));
        // Only the row itself is kept out of keyboard focus; focusable elements inside its content
        // still take focus.
        FocusableProperty.OverrideMetadata(typeof(FlowDetailField), new FrameworkPropertyMetadata(false));
    }

    public object? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public double LabelWidth { get => (double)GetValue(LabelWidthProperty); set => SetValue(LabelWidthProperty, value); }
}

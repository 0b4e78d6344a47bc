/*
 * Holds two pane contents, their grid lengths, minimum sizes and split orientation as dependency
 * properties; the class has no layout or drag code of its own and only stores these values for its
 * template to use.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Two resizable panes with a themed drag gutter. Orientation is the
/// direction of the SPLIT: Horizontal = side-by-side panes (the editor page's
/// query|results split), Vertical = stacked panes (sheet|console). Hosts can
/// bind <see cref="FirstSize"/> both ways to persist the split.
/// </summary>
public class FlowSplitter : Control
{
    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(FlowSplitter),
            new PropertyMetadata(Orientation.Horizontal));
    public static readonly DependencyProperty FirstProperty =
        DependencyProperty.Register(nameof(First), typeof(object), typeof(FlowSplitter));
    public static readonly DependencyProperty SecondProperty =
        DependencyProperty.Register(nameof(Second), typeof(object), typeof(FlowSplitter));
    /// <summary>
    /// Both sizes default to 1*, so the panes get equal shares when used as grid star lengths; for
    /// example, FirstSize 2* against the default SecondSize gives a 2:1 split.
    /// </summary>
    public static readonly DependencyProperty FirstSizeProperty =
        DependencyProperty.Register(nameof(FirstSize), typeof(GridLength), typeof(FlowSplitter),
            new PropertyMetadata(new GridLength(1, GridUnitType.Star)));
    public static readonly DependencyProperty SecondSizeProperty =
        DependencyProperty.Register(nameof(SecondSize), typeof(GridLength), typeof(FlowSplitter),
            new PropertyMetadata(new GridLength(1, GridUnitType.Star)));
    /// <summary>
    /// No validation callback is registered, so any double, including zero or a negative value, is
    /// stored as given.
    /// </summary>
    public static readonly DependencyProperty MinFirstProperty =
        DependencyProperty.Register(nameof(MinFirst), typeof(double), typeof(FlowSplitter), new PropertyMetadata(80.0));
    public static readonly DependencyProperty MinSecondProperty =
        DependencyProperty.Register(nameof(MinSecond), typeof(double), typeof(FlowSplitter), new PropertyMetadata(80.0));

    /// <summary>
    /// The default-style-key override makes WPF look up a style keyed by FlowSplitter; without it
    /// the control would pick up no template of its own.
    /// </summary>
    static FlowSplitter()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSplitter),
            new FrameworkPropertyMetadata(typeof(FlowSplitter)));
    }

    public Orientation Orientation { get => (Orientation)GetValue(OrientationProperty); set => SetValue(OrientationProperty, value); }
    public object? First { get => GetValue(FirstProperty); set => SetValue(FirstProperty, value); }
    public object? Second { get => GetValue(SecondProperty); set => SetValue(SecondProperty, value); }
    /// <summary>
    /// The metadata does not set BindsTwoWayByDefault, so a host persisting FirstSize must set
    /// Mode=TwoWay on its binding explicitly.
    /// </summary>
    public GridLength FirstSize { get => (GridLength)GetValue(FirstSizeProperty); set => SetValue(FirstSizeProperty, value); }
    public GridLength SecondSize { get => (GridLength)GetValue(SecondSizeProperty); set => SetValue(SecondSizeProperty, value); }
    public double MinFirst { get => (double)GetValue(MinFirstProperty); set => SetValue(MinFirstProperty, value); }
    public double MinSecond { get => (double)GetValue(MinSecondProperty); set => SetValue(MinSecondProperty, value); }
}

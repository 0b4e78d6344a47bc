/*
 * Draws a ring-shaped progress indicator. Value over Maximum becomes a fraction from 0 to 1, which
 * sets the length of an arc drawn into the template's PART_Arc path. Unless Label is set, the same
 * fraction also becomes a percentage shown in PART_Label. Redraw is the single drawing routine: it
 * runs when the template is applied, on every size change, and from the change callback of Value,
 * Maximum, StrokeThickness, ShowLabel and Label. TrackBrush and ProgressBrush have no callback and
 * are not read by this code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DorraTra.UI.Controls;

public class FlowCircularProgress : Control
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(FlowCircularProgress),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender,
                OnVisualChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(FlowCircularProgress),
            new PropertyMetadata(100.0, OnVisualChanged));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(FlowCircularProgress),
            new PropertyMetadata(6.0, OnVisualChanged));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(FlowCircularProgress));

    public static readonly DependencyProperty ProgressBrushProperty =
        DependencyProperty.Register(nameof(ProgressBrush), typeof(Brush), typeof(FlowCircularProgress));

    public static readonly DependencyProperty ShowLabelProperty =
        DependencyProperty.Register(nameof(ShowLabel), typeof(bool), typeof(FlowCircularProgress),
            new PropertyMetadata(true, OnVisualChanged));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FlowCircularProgress),
            new PropertyMetadata(string.Empty, OnVisualChanged));

    private const string PartArc = "PART_Arc";
    private const string PartLabel = "PART_Label";

    private Path? _arc;
    private TextBlock? _labelText;
    /// <summary>
    /// Kept in a field so the subscription made for an earlier template can be removed before a new
    /// one is added.
    /// </summary>
    private SizeChangedEventHandler? _sizeChangedHandler;

    static FlowCircularProgress()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowCircularProgress),
            new FrameworkPropertyMetadata(typeof(FlowCircularProgress)));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Brush? TrackBrush
    {
        get => (Brush?)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public Brush? ProgressBrush
    {
        get => (Brush?)GetValue(ProgressBrushProperty);
        set => SetValue(ProgressBrushProperty, value);
    }

    public bool ShowLabel
    {
        get => (bool)GetValue(ShowLabelProperty);
        set => SetValue(ShowLabelProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_sizeChangedHandler != null)
        {
            SizeChanged -= _sizeChangedHandler;
        }
        _arc = GetTemplateChild(PartArc) as Path;
        _labelText = GetTemplateChild(PartLabel) as TextBlock;
        // The arc geometry is built in absolute pixel coordinates from ActualWidth and
        // ActualHeight, so it must be rebuilt whenever the size changes.
        _sizeChangedHandler = (_, _) => Redraw();
        SizeChanged += _sizeChangedHandler;
        Redraw();
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((FlowCircularProgress)d).Redraw();
    }

    // Redraws the progress arc (clockwise from 12 o'clock) and keeps the center label's
    // visibility/text in sync. No-op before the template is applied or while the control is
    // still unmeasured (its smaller dimension is zero).
    private void Redraw()
    {
        if (_arc == null)
            return;
        // Uses the smaller side so the ring fits a non-square control; the circle is centered at
        // (size / 2, size / 2), the middle of the top-left square.
        double size = System.Math.Min(ActualWidth, ActualHeight);
        if (size <= 0)
            return;

        // The stroke is centered on the path, so half the thickness comes off each side to keep it
        // inside the square: size 100 and thickness 6 give radius 47 around center 50. A stroke as
        // thick as the size leaves radius zero and nothing is drawn.
        double radius = (size - StrokeThickness) / 2;
        if (radius <= 0)
            return;
        double center = size / 2;

        // A Maximum at or below zero is raised to 0.0001 so the division cannot be by zero;
        // clamping then caps the result, so Value 150 of 100 draws a full ring and negative values
        // draw none.
        double max = System.Math.Max(0.0001, Maximum);
        double fraction = System.Math.Clamp(Value / max, 0, 1);

        if (_labelText != null)
        {
            _labelText.Visibility = ShowLabel ? Visibility.Visible : Visibility.Collapsed;
            // The "0" format rounds, so fraction 0.756 shows "76%". The label is set before the
            // early returns below so it is also correct at 0% and 100%.
            _labelText.Text = string.IsNullOrEmpty(Label) ? $"{fraction * 100:0}%" : Label;
        }

        if (fraction <= 0)
        {
            _arc.Data = Geometry.Empty;
            return;
        }
        // A single ArcSegment whose end equals its start draws nothing, so full progress uses an
        // EllipseGeometry instead.
        if (fraction >= 1)
        {
            _arc.Data = new EllipseGeometry(new Point(center, center), radius, radius);
            return;
        }

        // Subtracting 90 moves zero degrees from 3 o'clock to 12 o'clock, and because screen Y
        // grows downward, larger angles run clockwise. Example with size 100, thickness 6 and
        // Value 75 of 100: angle 270, radians π, so end = (50 − 47, 50) = (3, 50).
        double angle = fraction * 360;
        double radians = (angle - 90) * System.Math.PI / 180;
        var start = new Point(center, center - radius);
        var end = new Point(center + radius * System.Math.Cos(radians),
            center + radius * System.Math.Sin(radians));
        // Above 180 degrees the large-arc flag is required, otherwise WPF draws the shorter of the
        // two arcs between the points, the 90-degree one at 270.
        bool large = angle > 180;
        // The figure stays open so no chord is drawn back from the arc's end to its start.
        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, large,
            SweepDirection.Clockwise, isStroked: true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        _arc.Data = geometry;
    }
}

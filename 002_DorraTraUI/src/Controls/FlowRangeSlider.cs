/*
 * Keeps two values, LowValue no greater than HighValue, inside Minimum..Maximum, and shows them as
 * two thumbs and a bar in the control template. The coerce callbacks enforce that order, and
 * Layout turns the values into pixel positions. Layout runs after any change to the four range
 * values, after a resize, and when the template is applied. Thumb drags, bar drags, clicks on the
 * track and arrow keys all turn input into value changes, with Step snapping through Snap, and let
 * coercion and Layout do the rest.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorraTra.UI.Controls;

/// <summary>
/// Horizontal two-handle domain range slider. Both thumbs stay draggable; the full track is the
/// drag zone (press-to-jump moves the nearest thumb). Dragging the range bar moves both handles
/// by the same delta, width preserved — the filter-bar "drag the range" interaction.
/// </summary>
public class FlowRangeSlider : Control
{
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(FlowRangeSlider),
            new PropertyMetadata(0.0, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(FlowRangeSlider),
            new PropertyMetadata(100.0, OnRangeChanged));

    public static readonly DependencyProperty LowValueProperty =
        DependencyProperty.Register(nameof(LowValue), typeof(double), typeof(FlowRangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnRangeChanged, CoerceLow));

    public static readonly DependencyProperty HighValueProperty =
        DependencyProperty.Register(nameof(HighValue), typeof(double), typeof(FlowRangeSlider),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnRangeChanged, CoerceHigh));

    /// <summary>Snap increment; 0 = continuous.</summary>
    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(double), typeof(FlowRangeSlider),
            new PropertyMetadata(0.0));

    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double LowValue { get => (double)GetValue(LowValueProperty); set => SetValue(LowValueProperty, value); }
    public double HighValue { get => (double)GetValue(HighValueProperty); set => SetValue(HighValueProperty, value); }
    public double Step { get => (double)GetValue(StepProperty); set => SetValue(StepProperty, value); }

    /// <summary>
    /// Clamps a proposed low value to [Minimum, HighValue]; with Minimum 0 and HighValue 40,
    /// setting 55 stores 40.
    /// </summary>
    private static object CoerceLow(DependencyObject d, object baseValue)
    {
        var c = (FlowRangeSlider)d;
        var v = (double)baseValue;
        if (v < c.Minimum) v = c.Minimum;
        if (v > c.HighValue) v = c.HighValue;
        return v;
    }

    /// <summary>
    /// Clamps a proposed high value to [LowValue, Maximum]; with LowValue 20, setting 10 stores 20.
    /// </summary>
    private static object CoerceHigh(DependencyObject d, object baseValue)
    {
        var c = (FlowRangeSlider)d;
        var v = (double)baseValue;
        if (v > c.Maximum) v = c.Maximum;
        if (v < c.LowValue) v = c.LowValue;
        return v;
    }

    /// <summary>
    /// Step has no callback, so changing it alone does not reposition anything.
    /// </summary>
    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FlowRangeSlider)d).Layout();

    private Thumb? _lowThumb, _highThumb, _bar;
    private Border? _trackBg;
    private SizeChangedEventHandler? _sizeChangedHandler;
    /// <summary>
    /// Records which thumb was used last, so keys act on it when focus is on neither thumb.
    /// </summary>
    private bool _activeIsHigh;
    /// <summary>
    /// Bar-drag state captured in OnBarDragStarted; _barDragLow builds up the unsnapped position so
    /// small moves are not lost to rounding.
    /// </summary>
    private double _barDragWidth;
    private double _barDragLow;

    static FlowRangeSlider()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRangeSlider),
            new FrameworkPropertyMetadata(typeof(FlowRangeSlider)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Detaches from the previous parts before new ones are fetched, so a second template
        // application leaves no stale subscriptions.
        if (_lowThumb is not null) { _lowThumb.DragDelta -= OnLowDrag; _lowThumb.GotKeyboardFocus -= OnLowThumbFocused; }
        if (_highThumb is not null) { _highThumb.DragDelta -= OnHighDrag; _highThumb.GotKeyboardFocus -= OnHighThumbFocused; }
        if (_bar is not null) { _bar.DragStarted -= OnBarDragStarted; _bar.DragDelta -= OnBarDrag; }
        if (_sizeChangedHandler is not null) SizeChanged -= _sizeChangedHandler;

        // Any part may be absent; handlers are wired only for parts that exist, and Layout does
        // nothing unless all four exist.
        _trackBg = GetTemplateChild("PART_TrackBg") as Border;
        _lowThumb = GetTemplateChild("PART_LowThumb") as Thumb;
        _highThumb = GetTemplateChild("PART_HighThumb") as Thumb;
        _bar = GetTemplateChild("PART_Bar") as Thumb;

        if (_lowThumb is not null) { _lowThumb.DragDelta += OnLowDrag; _lowThumb.GotKeyboardFocus += OnLowThumbFocused; }
        if (_highThumb is not null) { _highThumb.DragDelta += OnHighDrag; _highThumb.GotKeyboardFocus += OnHighThumbFocused; }
        if (_bar is not null) { _bar.DragStarted += OnBarDragStarted; _bar.DragDelta += OnBarDrag; }

        // OnApplyTemplate can run again on theme-dictionary swap; avoid stacking handlers.
        _sizeChangedHandler = (_, _) => Layout();
        SizeChanged += _sizeChangedHandler;
        Layout();
    }

    private void OnLowThumbFocused(object sender, KeyboardFocusChangedEventArgs e) => _activeIsHigh = false;
    private void OnHighThumbFocused(object sender, KeyboardFocusChangedEventArgs e) => _activeIsHigh = true;

    /// <summary>
    /// The 1e-4 floor keeps the divisions below finite when Maximum is not above Minimum.
    /// </summary>
    private double Range => Math.Max(1e-4, Maximum - Minimum);
    /// <summary>
    /// Falls back to the control's own width when the template has no track border.
    /// </summary>
    private double TrackPx => _trackBg?.ActualWidth ?? ActualWidth;

    /// <summary>
    /// Rounds the offset from Minimum to a whole number of steps. Math.Round rounds halves to even,
    /// so with Minimum 0 and Step 5, 12.6 becomes 15 but 12.5 becomes 10.
    /// </summary>
    private double Snap(double v)
    {
        if (Step <= 0) return v;
        return Math.Clamp(Math.Round((v - Minimum) / Step) * Step + Minimum, Minimum, Maximum);
    }

    private void OnLowDrag(object sender, DragDeltaEventArgs e)
    {
        if (TrackPx <= 0) return;
        _activeIsHigh = false;
        // Scales pixels to value units; on a 200 px track with range 100, a +30 px drag adds 15.
        var deltaValue = e.HorizontalChange / TrackPx * Range;
        LowValue = Snap(LowValue + deltaValue);
    }

    private void OnHighDrag(object sender, DragDeltaEventArgs e)
    {
        if (TrackPx <= 0) return;
        _activeIsHigh = true;
        var deltaValue = e.HorizontalChange / TrackPx * Range;
        HighValue = Snap(HighValue + deltaValue);
    }

    private void OnBarDragStarted(object sender, DragStartedEventArgs e)
    {
        // Width and start position are fixed here, so the band keeps its width even when snapping
        // or clamping shifts it during the drag.
        _barDragWidth = Math.Max(0, HighValue - LowValue);
        _barDragLow = LowValue;
    }

    /// <summary>
    /// Bar-drag: translate the whole band, width preserved. Accumulates from the width captured at
    /// drag-start, as two ordered assigns chosen by direction so Low&lt;=High holds at every
    /// intermediate step.
    /// </summary>
    private void OnBarDrag(object sender, DragDeltaEventArgs e)
    {
        if (TrackPx <= 0) return;

        // The highest low that still fits the band; range 0..100 with width 30 gives 70, and a
        // band wider than the range pins low at Minimum.
        var maxLow = Math.Max(Minimum, Maximum - _barDragWidth);
        _barDragLow = Math.Clamp(_barDragLow + e.HorizontalChange / TrackPx * Range, Minimum, maxLow);

        var newLow = Snap(_barDragLow);
        // The two writes below are ordered so coercion never clips them. Moving Low 20/High 30 to
        // 40/50 must raise High first, because writing Low 40 first would be coerced down to 30.
        var newHigh = Math.Clamp(newLow + _barDragWidth, Minimum, Maximum);

        // Ordered assignment: each write must leave a valid pair.
        if (newLow >= LowValue) { HighValue = newHigh; LowValue = newLow; } // moving right
        else { LowValue = newLow; HighValue = newHigh; }                    // moving left
    }

    /// <summary>
    /// Runs as a preview so it sees the press before child elements handle it. Presses that start
    /// on any Thumb, including the bar, are left to the drag logic.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        if (_trackBg is null || TrackPx <= 0) return;
        if (e.Source is Thumb) return;

        var pos = e.GetPosition(_trackBg);
        if (pos.X < 0 || pos.X > TrackPx) return;

        // On a tie the low value moves; with Low 20 and High 60, a click at value 40 sets LowValue
        // to 40.
        var value = Snap(Minimum + pos.X / TrackPx * Range);
        // Jump the closer thumb (preserve the non-crossing invariant).
        if (Math.Abs(value - LowValue) <= Math.Abs(value - HighValue)) LowValue = value;
        else HighValue = value;
    }

    /// <summary>
    /// Without a Step these are 1% and 10% of the range; for 0..200 they are 2 and 20.
    /// </summary>
    private double SmallChange => Step > 0 ? Step : Range / 100;
    private double LargeChange => Step > 0 ? Step * 10 : Range / 10;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        double Current(bool isHigh) => isHigh ? HighValue : LowValue;

        var focused = Keyboard.FocusedElement;
        // A focused thumb decides which value moves; otherwise the last dragged or focused thumb
        // does.
        var isHigh = ReferenceEquals(focused, _highThumb)
                     || (!ReferenceEquals(focused, _lowThumb) && _activeIsHigh);
        double? next = e.Key switch
        {
            Key.Left or Key.Down => Current(isHigh) - SmallChange,
            Key.Right or Key.Up => Current(isHigh) + SmallChange,
            Key.PageDown => Current(isHigh) - LargeChange,
            Key.PageUp => Current(isHigh) + LargeChange,
            Key.Home => Minimum,
            Key.End => Maximum,
            _ => null
        };

        if (next is null)
        {
            base.OnKeyDown(e);
            return;
        }

        // Coercion still applies, so Home on the high value asks for Minimum but stores LowValue.
        var v = Snap(Math.Clamp(next.Value, Minimum, Maximum));
        if (isHigh) HighValue = v;
        else LowValue = v;
        _activeIsHigh = isHigh;
        e.Handled = true;
    }

    /// <summary>
    /// Values map linearly to pixels; with 0..100 on a 200 px track, 25 and 75 become 50 and 150
    /// px. The thumbs are centred on those points, and the bar's margins leave 50 px on each side.
    /// Canvas.Left only takes effect when the thumbs sit in a Canvas.
    /// </summary>
    private void Layout()
    {
        if (_lowThumb is null || _highThumb is null || _bar is null || _trackBg is null) return;
        var track = TrackPx;
        if (track <= 0) return;

        var lowPx = (LowValue - Minimum) / Range * track;
        var highPx = (HighValue - Minimum) / Range * track;

        Canvas.SetLeft(_lowThumb, lowPx - _lowThumb.ActualWidth / 2);
        Canvas.SetLeft(_highThumb, highPx - _highThumb.ActualWidth / 2);

        _bar.Margin = new Thickness(lowPx, 0, Math.Max(0, track - highPx), 0);
    }
}

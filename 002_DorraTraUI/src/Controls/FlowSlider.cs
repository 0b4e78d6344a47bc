using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorraTra.UI.Controls;

/// <summary>
/// Slider over the core <see cref="Slider"/> engine — track + pill thumb
/// themed in FlowSlider.xaml. The theme adapter also exposes the screened
/// <c>Min</c>/<c>Max</c>/<c>Value</c> DPs flat so MQL can drive it.
/// </summary>
public class FlowSlider : Slider
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowSlider),
            new PropertyMetadata(new CornerRadius(7.0)));

    static FlowSlider()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSlider),
            new FrameworkPropertyMetadata(typeof(FlowSlider)));
    }

    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    /// <summary>Half the pill-thumb width — the track is inset by this so the value
    /// math maps exactly to where the thumb centre can sit.</summary>
    public double TrackInset
    {
        get
        {
            var thumb = (GetTemplateChild("PART_Track") as Track)?.Thumb;
            // Before layout the thumb has no width yet, so 16 is used as the half-width, for
            // example a thumb 24 wide gives 12.
            return thumb is { ActualWidth: > 0 } ? thumb.ActualWidth / 2 : 16;
        }
    }

    /// <summary>Value at a track-local x position.</summary>
    public double ValueFromX(double x)
    {
        var inset = TrackInset;
        var trackWidth = ActualWidth - 2 * inset;
        // A collapsed control or an empty or inverted range returns Minimum rather than dividing
        // by zero or a negative width.
        if (trackWidth <= 0 || Maximum <= Minimum) return Minimum;
        // With ActualWidth 232, inset 16 and range 0 to 100, x = 124 gives ratio 0.5 and value 50;
        // x outside the track clamps to the ends.
        var ratio = Math.Clamp((x - inset) / trackWidth, 0, 1);
        return Minimum + ratio * (Maximum - Minimum);
    }

    public double XFromValue(double value)
    {
        var inset = TrackInset;
        var trackWidth = ActualWidth - 2 * inset;
        if (trackWidth <= 0 || Maximum <= Minimum) return inset;
        // The inverse of ValueFromX, so a value of 50 on the same 0 to 100 track maps back to x
        // 124.
        return inset + Math.Clamp((value - Minimum) / (Maximum - Minimum), 0, 1) * trackWidth;
    }

    /// <summary>Mouse wheel over the slider is CAPTURED by its ScrollViewer parent
    /// (it scrolls the page, value unchanged). WPF tunnels the wheel from the top, so
    /// a PreviewMouseWheel override here — no handler registration needed — runs before
    /// the ScrollViewer. While the slider holds keyboard focus the wheel steps the value
    /// instead (Ctrl = LargeChange); otherwise it falls through to page scrolling.</summary>
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        base.OnPreviewMouseWheel(e);
        // Without keyboard focus the event is left unhandled, so the ScrollViewer still scrolls
        // the page.
        if (!IsKeyboardFocusWithin) return;
        var step = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control ? LargeChange : SmallChange;
        var delta = e.Delta > 0 ? step : -step;
        // Clamped so repeated wheel steps cannot push Value past the range.
        Value = Math.Clamp(Value + delta, Minimum, Maximum);
        e.Handled = true;
    }
}

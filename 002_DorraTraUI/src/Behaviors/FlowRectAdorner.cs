/*
 * Draws an accent-colored rectangle over an element on its adorner layer without taking mouse
 * input: a solid fill in line mode, or a faint fill with an outline. Add creates and attaches it,
 * SetRect moves it, and Remove detaches it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorraTra.UI.Behaviors;

internal sealed class FlowRectAdorner : System.Windows.Documents.Adorner
{
    private readonly Brush _fill;
    private readonly Pen? _pen;
    private Rect _rect = Rect.Empty;

    private FlowRectAdorner(UIElement adorned, bool line) : base(adorned)
    {
        IsHitTestVisible = false;
        // Uses the AccentBrush resource when it resolves to a SolidColorBrush, otherwise a fixed
        // fallback color.
        var accent = (adorned as FrameworkElement)?.TryFindResource("AccentBrush") as SolidColorBrush
            ?? new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2));
        // Line mode draws opaque with no outline; region mode uses an 18% fill with a 1-pixel
        // outline at 85%.
        var f = new SolidColorBrush(accent.Color) { Opacity = line ? 1.0 : 0.18 };
        f.Freeze();
        _fill = f;
        if (!line)
        {
            var p = new SolidColorBrush(accent.Color) { Opacity = 0.85 };
            p.Freeze();
            _pen = new Pen(p, 1.0);
            _pen.Freeze();
        }
    }

    /// <summary>
    /// Returns null when the element has no adorner layer above it.
    /// </summary>
    public static FlowRectAdorner? Add(UIElement adorned, bool line)
    {
        var layer = AdornerLayer.GetAdornerLayer(adorned);
        if (layer is null) return null;
        var a = new FlowRectAdorner(adorned, line);
        layer.Add(a);
        return a;
    }

    public void Remove() =>
        AdornerLayer.GetAdornerLayer(AdornedElement)?.Remove(this);

    public void SetRect(Rect r)
    {
        if (r == _rect) return;
        _rect = r;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Skips an empty rect or one under 1 in both dimensions, so a thin line at least 1 long on
        // one axis still draws.
        if (_rect.IsEmpty || (_rect.Width < 1 && _rect.Height < 1)) return;
        drawingContext.DrawRectangle(_fill, _pen, _rect);
    }
}

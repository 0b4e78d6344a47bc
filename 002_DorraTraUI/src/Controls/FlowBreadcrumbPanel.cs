using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Layout panel for FlowBreadcrumb's segments: lays slots out left-to-right and, when they exceed
/// the available width, keeps the LAST segment and hides leading ones (reported via <see cref="HiddenCount"/>).
/// <see cref="OverflowElement"/> takes a leading slot when segments are hidden and there is room for it.
/// </summary>
public class FlowBreadcrumbPanel : Panel
{
    private readonly List<double> _slots = new();
    private UIElement? _overflow;
    private double _overflowSlot;

    public UIElement? OverflowElement
    {
        get => _overflow;
        set
        {
            if (ReferenceEquals(_overflow, value)) return;
            _overflow = value;
            InvalidateMeasure();
        }
    }

    /// <summary>Number of leading non-overflow children left unarranged in the last layout pass.</summary>
    public int HiddenCount { get; private set; }

    private List<UIElement> CollectSegments()
    {
        var segments = new List<UIElement>(InternalChildren.Count);
        foreach (UIElement child in InternalChildren)
        {
            // Never treat the overflow control as a segment.
            if (child == null || ReferenceEquals(child, _overflow)) continue;
            segments.Add(child);
        }
        return segments;
    }

    private static readonly Size ZeroSize = new(0, 0);
    private static readonly Rect ZeroRect = new(0, 0, 0, 0);

    protected override Size MeasureOverride(Size availableSize)
    {
        _slots.Clear();
        _overflowSlot = 0;
        HiddenCount = 0;
        var segments = CollectSegments();

        // With unlimited or NaN width nothing is ever hidden; every segment just lays out at its
        // natural width.
        bool width = !double.IsInfinity(availableSize.Width) && !double.IsNaN(availableSize.Width);
        double available = width ? System.Math.Max(0, availableSize.Width) : double.PositiveInfinity;
        double height = double.IsNaN(availableSize.Height) ? double.PositiveInfinity : availableSize.Height;

        // Measure every segment and the overflow button at their own desired sizes.
        var infinite = new Size(double.PositiveInfinity, height);
        var natural = new double[segments.Count];
        double used = 0;
        for (int i = 0; i < segments.Count; i++)
        {
            segments[i].Measure(infinite);
            natural[i] = segments[i].DesiredSize.Width;
            used += natural[i];
        }
        double overflowWidth = 0;
        if (_overflow != null)
        {
            _overflow.Measure(infinite);
            overflowWidth = _overflow.DesiredSize.Width;
        }

        // Reserve room for the overflow button when there is no width limit, or when the width left
        // after it is at least the last segment's width capped at half the available width.
        double compressionMinFloor = segments.Count > 0 ? System.Math.Min(natural[^1], System.Math.Max(0d, available * 0.5)) : 0d;
        bool reserveOverflow = _overflow != null && (!width || (available - overflowWidth) >= compressionMinFloor);

        // When the segments outgrow the budget, keep the last segment and as many preceding ones as fit;
        // the leading ones are hidden and go to the "…" menu.
        if (width && segments.Count > 0 && used > available)
        {
            // Without a reserved button the whole width goes to segments, but the leading ones are
            // still hidden, with nothing to reach them by.
            double budget = System.Math.Max(0, available - (reserveOverflow ? overflowWidth : 0));
            int firstVisible = segments.Count - 1;
            // The last segment is always kept even when it alone is wider than the budget; its
            // measure further down clips it to what remains.
            double packed = natural[^1];
            for (int i = segments.Count - 2; i >= 0; i--)
            {
                // Stops at the first segment that will not fit, so visible segments stay one
                // unbroken run ending at the last.
                if (packed + natural[i] > budget) break;
                packed += natural[i];
                firstVisible = i;
            }
            HiddenCount = firstVisible;
        }

        // The overflow button gets its leading slot first.
        double used2 = 0;
        double maxHeight = 0;
        double remaining = available;

        // The overflow slot only appears when something is actually hidden and the floor test
        // allowed it.
        bool reserveOverflowSpace = HiddenCount > 0 && reserveOverflow && _overflow != null;
        if (reserveOverflowSpace)
        {
            double overflowAvailable = width ? System.Math.Max(0, remaining) : double.PositiveInfinity;
            _overflow!.Measure(new Size(overflowAvailable, height));
            _overflowSlot = width ? System.Math.Min(_overflow.DesiredSize.Width, System.Math.Max(0, remaining)) : _overflow.DesiredSize.Width;
            if (width) remaining -= _overflowSlot;
            used2 += _overflowSlot;
            maxHeight = System.Math.Max(maxHeight, _overflow.DesiredSize.Height);
        }
        else
        {
            // Measuring at zero gives the unused button a zero desired size, matching the zero
            // rect it is arranged into.
            _overflow?.Measure(ZeroSize);
        }

        for (int i = 0; i < segments.Count; i++)
        {
            if (i < HiddenCount)
            {
                segments[i].Measure(ZeroSize);
                _slots.Add(0);
                continue;
            }

            // Visible segments take their width, clipped to what remains.
            double available2 = width ? System.Math.Max(0, remaining) : double.PositiveInfinity;
            segments[i].Measure(new Size(available2, height));
            double natW = segments[i].DesiredSize.Width;
            if (width)
            {
                natW = System.Math.Min(natW, System.Math.Max(0, remaining));
                remaining -= natW;
            }
            _slots.Add(natW);
            used2 += natW;
            maxHeight = System.Math.Max(maxHeight, segments[i].DesiredSize.Height);
        }

        // The result is capped at the available width, so the panel never asks for more than it
        // was given.
        return new Size(width ? System.Math.Min(used2, available) : used2, maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var segments = CollectSegments();
        double height = System.Math.Max(0, finalSize.Height);
        // A change of children between measure and arrange can leave stale slots; each segment
        // then falls back to its own desired width.
        bool slotsMatch = _slots.Count == segments.Count;

        double x = 0;
        if (_overflow != null)
        {
            if (_overflowSlot > 0)
            {
                _overflow.Arrange(new Rect(x, 0, _overflowSlot, height));
                SetInert(_overflow, false);
                x += _overflowSlot;
            }
            else
            {
                _overflow.Arrange(ZeroRect);
                SetInert(_overflow, true);
            }
        }

        for (int i = 0; i < segments.Count; i++)
        {
            double slot = slotsMatch ? _slots[i] : segments[i].DesiredSize.Width;
            // Zero-width slots, hidden segments included, are arranged empty and made
            // non-hit-testable so they cannot take clicks.
            if (slot <= 0)
            {
                segments[i].Arrange(ZeroRect);
                SetInert(segments[i], true);
                continue;
            }
            segments[i].Arrange(new Rect(x, 0, slot, height));
            SetInert(segments[i], false);
            x += slot;
        }
        return finalSize;
    }

    private static void SetInert(UIElement element, bool inert)
    {
        bool hitTestVisible = !inert;
        // Writes only on change, since each set of IsHitTestVisible raises its own property
        // change.
        if (element.IsHitTestVisible != hitTestVisible) element.IsHitTestVisible = hitTestVisible;
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// Pure selection/hit-test math (no control types).
/// Click/marquee semantics + keyboard navigation.
/// </summary>
public static class FlowSelectionMath
{
    /// <summary>Result value for <see cref="Click"/>.</summary>
    public readonly record struct ClickResult(
        IReadOnlyList<int> Selected, int Anchor, int Focus);

    /// <summary>
    /// Pure click state evaluator. <paramref name="clicked"/> = -1
    /// is an empty-canvas click: the selection and anchor are kept and the
    /// focus is cleared. Output list is item-order sorted; callers treat it as a set.
    /// </summary>
    public static ClickResult Click(
        IReadOnlyCollection<int> current,
        int anchor,
        int clicked,
        ModifierKeys mods)
    {
        // Null current throws here, before the empty-canvas branch, so even a background click
        // needs a collection.
        ArgumentNullException.ThrowIfNull(current);
        bool toggle = (mods & ModifierKeys.Control) != 0;
        bool range = (mods & ModifierKeys.Shift) != 0;

        if (clicked < 0)
        {
            // Empty canvas: keep the selection, drop the focus.
            return new ClickResult(
                current.OrderBy(i => i).ToList(),
                anchor,
                -1);
        }

        // Shift is tested before Ctrl, so Ctrl+Shift takes this branch and adds the range to the
        // existing set instead of toggling the clicked item.
        if (range)
        {
            // With no anchor yet, the clicked item becomes the anchor and the range holds just
            // that index.
            int a = anchor < 0 ? clicked : anchor;
            // Plain Shift replaces the selection with the range; Ctrl+Shift keeps the current
            // items and unions the range in.
            var set = toggle ? new SortedSet<int>(current) : new SortedSet<int>();
            set.UnionWith(Range(a, clicked));
            // The anchor stays put across Shift clicks, so repeated Shift clicks re-span from the
            // same origin.
            return new ClickResult(set.ToList(), a, clicked);
        }

        if (toggle)
        {
            var set = new SortedSet<int>(current);
            // Remove returning false means the item was not selected, so it is added; this is the
            // toggle.
            if (!set.Remove(clicked))
                set.Add(clicked);
            return new ClickResult(set.ToList(), clicked, clicked);
        }

        // A plain click selects only the clicked item and moves both anchor and focus to it.
        return new ClickResult(new[] { clicked }, clicked, clicked);
    }

    /// <summary>Inclusive index range in either direction (order-independent).</summary>
    public static IReadOnlyList<int> Range(int a, int b)
    {
        int lo = Math.Min(a, b);
        int hi = Math.Max(a, b);
        // A negative end is clamped to 0, so Range(-1, 3) gives 0..3; if both ends are negative,
        // hi < lo and the result is empty.
        if (lo < 0) lo = 0;
        return hi < lo ? [] : Enumerable.Range(lo, (hi - lo) + 1).ToList();
    }

    public static Rect RectFromPoints(Point a, Point b) =>
        new Rect(
            new Point(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            new Point(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    /// <summary>
    /// Indices whose bounds intersect the marquee (rect INTERSECTION — any
    /// partial overlap counts). Result is ascending.
    /// </summary>
    public static IReadOnlyList<int> MarqueeHits(
        IReadOnlyList<Rect> bounds,
        Rect marquee)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        var hits = new List<int>();
        if (marquee.IsEmpty)
            return hits;
        for (int i = 0; i < bounds.Count; i++)
        {
            Rect r = bounds[i];
            // Zero-size items, such as collapsed ones, can never be hit by the marquee.
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0)
                continue;
            // The comparisons are strict, so a marquee edge that only touches an item edge does
            // not count as a hit.
            if (marquee.Left < r.Right && marquee.Right > r.Left
                && marquee.Top < r.Bottom && marquee.Bottom > r.Top)
                hits.Add(i);
        }
        return hits;
    }

    /// <summary>
    /// Marquee resolution against the pre-drag selection:
    /// replace (none) / toggle hits (ctrl) / union (shift).
    /// </summary>
    public static IReadOnlyList<int> CombineMarquee(
        IReadOnlyCollection<int> before,
        IReadOnlyList<int> hits,
        ModifierKeys mods)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(hits);
        if ((mods & ModifierKeys.Control) != 0)
        {
            var set = new SortedSet<int>(before);
            // Ctrl flips each hit: hits already selected are removed and new hits are added.
            set.SymmetricExceptWith(hits);
            return set.ToList();
        }
        if ((mods & ModifierKeys.Shift) != 0)
        {
            var set = new SortedSet<int>(before);
            set.UnionWith(hits);
            return set.ToList();
        }
        // Hits may arrive unsorted or repeated; they are sorted and duplicates removed so the
        // result is an ascending set.
        return hits.OrderBy(i => i).Distinct().ToList();
    }

    /// <summary>
    /// Arrow-key focus navigation: nearest item in the pressed
    /// direction, cost = primary distance + 2·orthogonal distance, minimum
    /// primary 1px (genuinely same-line siblings still win). Home/End jump
    /// to index 0 / last. Returns <paramref name="current"/> when in-
    /// direction candidates are empty (clamp).
    /// </summary>
    public static int Navigate(IReadOnlyList<Rect> bounds, int current, Key key)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        int n = bounds.Count;
        if (n == 0)
            return -1;

        if (key == Key.Home)
            return 0;
        if (key == Key.End)
            return n - 1;

        // A stale or invalid focus resets to the first item instead of searching from it.
        if (current < 0 || current >= n || bounds[current].IsEmpty)
            return 0;

        Point c = Center(bounds[current]);
        int best = current;
        double bestCost = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            if (i == current || bounds[i].IsEmpty)
                continue;
            Point p = Center(bounds[i]);
            double primary, ortho;
            switch (key)
            {
                case Key.Left:
                    primary = c.X - p.X; ortho = Math.Abs(p.Y - c.Y); break;
                case Key.Right:
                    primary = p.X - c.X; ortho = Math.Abs(p.Y - c.Y); break;
                case Key.Up:
                    primary = c.Y - p.Y; ortho = Math.Abs(p.X - c.X); break;
                case Key.Down:
                    primary = p.Y - c.Y; ortho = Math.Abs(p.X - c.X); break;
                default:
                    // A key other than the arrows returns at once and leaves the focus unchanged.
                    return current;
            }
            // Items less than 1px ahead on the pressed axis are skipped, so items level with the
            // current one are not candidates.
            if (primary < 1)
                continue;
            // The orthogonal offset counts double: 100px ahead with a 10px offset costs 120, while
            // 50px ahead with a 40px offset costs 130, so the first wins.
            double cost = primary + 2.0 * ortho;
            // The comparison is strict, so on equal cost the lower index is kept.
            if (cost < bestCost)
            {
                bestCost = cost;
                best = i;
            }
        }
        return best;
    }

    private static Point Center(Rect r) => new Point(
        r.X + r.Width / 2.0,
        r.Y + r.Height / 2.0);
}

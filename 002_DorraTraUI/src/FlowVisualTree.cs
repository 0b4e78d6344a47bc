/*
 * Helpers for walking WPF element trees. GetParent prefers the visual parent and falls back to the
 * logical parent, so elements outside a visual tree can still climb. FindAncestor and
 * IsDescendantOf use it to walk upward. The downward searches use Descendants, a lazy
 * breadth-first walk over visual children only. Because of that, FindDescendant returns the
 * shallowest match and FindDescendants yields matches level by level.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace DorraTra.UI;

public static class FlowVisualTree
{
    /// <summary>
    /// Returns null for null. A Visual or Visual3D with a visual parent gets that parent. Other
    /// nodes, such as content elements or a visual root, get their logical parent.
    /// </summary>
    public static DependencyObject? GetParent(DependencyObject? d)
    {
        if (d is null) return null;
        if (d is Visual or System.Windows.Media.Media3D.Visual3D)
        {
            var vp = VisualTreeHelper.GetParent(d);
            if (vp is not null) return vp;
        }

        return LogicalTreeHelper.GetParent(d);
    }

    public static T? FindAncestor<T>(DependencyObject? start, bool includeSelf = true)
        where T : DependencyObject
    {
        var cur = includeSelf ? start : GetParent(start);
        // The walk stops after 4096 hops and returns null if nothing matched. With includeSelf
        // true, start itself is tested first.
        for (int i = 0; cur is not null && i < 4096; cur = GetParent(cur), i++)
        {
            if (cur is T hit) return hit;
        }

        return null;
    }

    public static T? FindAncestor<T>(
        DependencyObject? start,
        Func<T, bool> match,
        bool includeSelf = true)
        where T : DependencyObject
    {
        // Throws even when start is null, before any walking.
        ArgumentNullException.ThrowIfNull(match, nameof(match));
        var cur = includeSelf ? start : GetParent(start);
        for (int i = 0; cur is not null && i < 4096; cur = GetParent(cur), i++)
        {
            // A node must be a T and also pass match. Ancestors of type T that fail match are
            // skipped and the climb goes on.
            if (cur is T hit && match(hit)) return hit;
        }

        return null;
    }

    public static T? FindDescendant<T>(
        DependencyObject? root,
        Func<T, bool>? match = null)
        where T : DependencyObject
    {
        // The root is never tested, because Descendants yields only nodes below it. A null match
        // takes the first T in breadth-first order.
        foreach (var d in Descendants(root))
        {
            if (d is not T hit) continue;
            if (match is null || match(hit)) return hit;
        }

        return null;
    }

    /// <summary>
    /// Lazy: the tree is walked only as the caller enumerates, so changes made to the tree during
    /// enumeration affect what is yielded.
    /// </summary>
    public static IEnumerable<T> FindDescendants<T>(DependencyObject? root)
        where T : DependencyObject
    {
        foreach (var d in Descendants(root))
        {
            if (d is T hit) yield return hit;
        }
    }

    public static FrameworkElement? FindByName(DependencyObject? root, string name)
    {
        // Throws on a null or empty name. The comparison is ordinal, so it is case-sensitive, and
        // the root's own name is not checked.
        ArgumentException.ThrowIfNullOrEmpty(name, nameof(name));
        return FindDescendant<FrameworkElement>(
            root,
            fe => string.Equals(fe.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns true when node and ancestor are the same object. This upward walk has no hop limit.
    /// </summary>
    public static bool IsDescendantOf(DependencyObject? node, DependencyObject? ancestor)
    {
        if (node is null || ancestor is null) return false;
        for (var cur = node; cur is not null; cur = GetParent(cur))
        {
            if (ReferenceEquals(cur, ancestor)) return true;
        }

        return false;
    }

    /// <summary>
    /// Yields nothing unless root is a Visual or Visual3D. Example: root with children A and B,
    /// where A has child C, yields A, B, C.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject? root)
    {
        if (root is not (Visual or System.Windows.Media.Media3D.Visual3D)) yield break;
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            var n = VisualTreeHelper.GetChildrenCount(cur);
            for (int i = 0; i < n; i++)
            {
                var c = VisualTreeHelper.GetChild(cur, i);
                yield return c;
                queue.Enqueue(c);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// 插入点规范化结果：<see cref="Index"/> 为 0..Count 的插入索引（底层 0..N
/// 坐标，不含拖拽 adorner 浮层），<see cref="Line"/> 为插入线（Horizontal 行：
/// 2px-wide × 项高 竖线；Vertical 列：项宽 × 2px-tall 横线）。
/// </summary>
public readonly record struct FlowInsertionPoint(int Index, Rect Line);

/// <summary>Pure drag-insertion math (no control types).</summary>
public static class FlowReorderMath
{
    public const double LineThickness = 2d;
    public const double DragThreshold = 4d;

    /// <summary>
    /// 拖拽阈值判定：<paramref name="now"/> 相对 <paramref name="start"/> 任一轴
    /// 差绝对值 ≥ <paramref name="threshold"/> 视为越过阈值（须从
    /// MouseDown 点记录算起）。
    /// </summary>
    public static bool PassedThreshold(Point start, Point now, double threshold = DragThreshold)
        => Math.Abs(now.X - start.X) >= threshold || Math.Abs(now.Y - start.Y) >= threshold;

    /// <summary>
    /// 指针坐标 → 插入点。算法：取视觉最近项（包含 <paramref name="p"/> 的项
    /// 距离为 0，距离相同取靠前者），按主轴半段定侧：Horizontal 行用 X（前 50% 取
    /// Index = i、后 50% 取 i+1），Vertical 列用 Y；Auto 时由 <see cref="IsRowLayout"/>
    /// 决定。完全无 in-bounds 项（bounds 全空）→ Index=0、Line=Rect.Empty。
    /// </summary>
    public static FlowInsertionPoint InsertionAt(
        IReadOnlyList<Rect> bounds,
        Point p,
        FlowInsertAxis axis = FlowInsertAxis.Auto)
    {
        ArgumentNullException.ThrowIfNull(bounds);

        // 找视觉最近的项（距离平方）
        int nearest = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < bounds.Count; i++)
        {
            Rect r = bounds[i];
            if (r.IsEmpty)
                continue;
            // This is the distance to the rectangle edge, not the center; a point inside the item
            // gets 0.
            double dx = p.X < r.Left ? r.Left - p.X : p.X > r.Right ? p.X - r.Right : 0;
            double dy = p.Y < r.Top ? r.Top - p.Y : p.Y > r.Bottom ? p.Y - r.Bottom : 0;
            double dist2 = dx * dx + dy * dy;
            // The comparison is strict, so on a tie the earlier index wins and overlapping items
            // resolve to the first.
            if (dist2 < bestDist)
            {
                bestDist = dist2;
                nearest = i;
            }
        }

        if (nearest < 0)
        {
            // 无 in-bounds 项（bounds 全空）
            return new FlowInsertionPoint(0, Rect.Empty);
        }

        Rect rn = bounds[nearest];
        bool horizontal = axis == FlowInsertAxis.Horizontal
            || (axis == FlowInsertAxis.Auto && IsRowLayout(bounds));

        if (horizontal)
        {
            // The exact midpoint counts as after: with X=0 and Width=100, a point at 50 gives
            // Index = i+1.
            bool afterMid = (p.X) >= rn.X + rn.Width / 2.0;
            double x = afterMid ? rn.Right : rn.Left;
            int index = afterMid ? nearest + 1 : nearest;
            return new FlowInsertionPoint(
                index, new Rect(x - LineThickness / 2, rn.Top, LineThickness, rn.Height));
        }
        else
        {
            bool afterMid = p.Y >= rn.Y + rn.Height / 2.0;
            double y = afterMid ? rn.Bottom : rn.Top;
            int index = afterMid ? nearest + 1 : nearest;
            return new FlowInsertionPoint(
                index, new Rect(rn.Left, y - LineThickness / 2, rn.Width, LineThickness));
        }
    }

    /// <summary>
    /// 行布局判定：按 bounds 顺序，任一相邻对的纵向重叠 > 较小项高 50% 且
    /// 横向左锚差 > 1px → 行（Horizontal）；否则列（Vertical）。
    /// </summary>
    public static bool IsRowLayout(IReadOnlyList<Rect> bounds)
    {
        ArgumentNullException.ThrowIfNull(bounds);
        var items = bounds.Where(r => !r.IsEmpty).ToList();
        for (int i = 1; i < items.Count; i++)
        {
            Rect a = items[i - 1];
            Rect b = items[i];
            double overlap = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
            // Side-by-side neighbours share more than half their height but start at different
            // Left values; stacked items fail the overlap test.
            if (overlap > Math.Min(a.Height, b.Height) / 2.0
                && Math.Abs(a.Left - b.Left) > 1.0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 把 <paramref name="insertionIndex"/>（0..Count 底层坐标）规范为最终
    /// Move 目标位。插在自身前后 → 退化同位，返回 -1（no-op）。
    /// </summary>
    public static int MoveTarget(int oldIndex, int insertionIndex)
    {
        // Dropping just before or just after the item itself leaves the order unchanged.
        if (insertionIndex == oldIndex || insertionIndex == oldIndex + 1)
            return -1;
        if (insertionIndex <= oldIndex)
            return insertionIndex;
        // Removing the item first shifts later slots down by one: with oldIndex 1 and insertion 4,
        // the target is 3.
        return insertionIndex - 1;
    }

    /// <summary>
    /// 多选重排算法。把选中集整体抽出成一块（块内按原索引升序），插入到
    /// <paramref name="insertionIndex"/> 处，非选区保留相对顺序。返回每个位置
    /// 当前元素的原索引序列（<c>arr[i]</c>=原始元素索引）；无有效选中项或位置
    /// 全部不变时返回 null（no-op）。
    /// </summary>
    public static IReadOnlyList<int> MoveMany(int count, IReadOnlyCollection<int> moving, int insertionIndex)
    {
        ArgumentNullException.ThrowIfNull(moving);
        // Out-of-range and duplicate indices are dropped quietly instead of throwing.
        var set = new HashSet<int>(moving.Where(i => i >= 0 && i < count));
        if (set.Count == 0)
            return null;

        // An out-of-range insertion point is clamped to the ends, never rejected.
        insertionIndex = Math.Clamp(insertionIndex, 0, count);

        var kept = Enumerable.Range(0, count).Where(i => !set.Contains(i)).ToList();
        // The insertion index is in original coordinates, so it counts the unmoved items before
        // it. With count 5, moving {1,3} at insertion 4 gives kept [0,2,4], before 2, and a result
        // of [0,2,1,3,4].
        int before = kept.Count(i => i < insertionIndex);

        var seq = new List<int>(count);
        seq.AddRange(kept.Take(before));
        seq.AddRange(set.OrderBy(i => i));
        seq.AddRange(kept.Skip(before));

        // Dropping a contiguous block onto its own position returns null, as for an empty
        // selection.
        return seq.SequenceEqual(Enumerable.Range(0, count)) ? null : seq;
    }
}

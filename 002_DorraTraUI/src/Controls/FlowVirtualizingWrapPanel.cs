/*
 * Lays out fixed-size items in wrapped lines, creates containers only for the lines around the
 * scroll position, and scrolls itself. MeasureOverride computes items per line, the viewport and
 * the extent, and clamps the offset. It then realizes the visible index range and removes or
 * recycles every other container. ArrangeOverride places each realized child from its item index
 * and the ItemsPerLine stored by measure, so it depends on measure having run first. Scroll calls
 * change _offset and invalidate measure, which realizes the new range. Item changes drop the
 * affected children, and a reset returns the offset to zero.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Virtualizing wrap panel for fixed-size items: only the visible lines (plus a buffer line)
/// get containers, and the panel scrolls itself through <see cref="IScrollInfo"/>.
/// </summary>
public class FlowVirtualizingWrapPanel : VirtualizingPanel, IScrollInfo
{
    /// <summary>
    /// Total scrollable size, set only by UpdateScrollInfo during measure; in row-major layout its
    /// height is lines × ItemHeight.
    /// </summary>
    private Size _extent;
    /// <summary>
    /// Size reported to ScrollOwner: the available size, or the content size along an axis that was
    /// measured unbounded.
    /// </summary>
    private Size _viewport;
    /// <summary>
    /// Scroll position; X and Y are clamped to [0, extent − viewport] on every measure and every
    /// Set*Offset call.
    /// </summary>
    private Point _offset;
    /// <summary>
    /// 측정에서 계산한 줄당 항목 수 — 정렬과 스크롤이 같은 값을 쓰도록 단일 소스로 둔다.
    /// </summary>
    public int ItemsPerLine { get; private set; } = 1;

    /// <summary>
    /// Every child is measured and arranged at exactly ItemWidth × ItemHeight, whatever size it
    /// would prefer.
    /// </summary>
    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public double ItemHeight
    {
        get => (double)GetValue(ItemHeightProperty);
        set => SetValue(ItemHeightProperty, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>
    /// Changing either cell size invalidates measure, which recomputes items per line, the extent
    /// and the visible range.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(nameof(ItemWidth), typeof(double),
            typeof(FlowVirtualizingWrapPanel), new FrameworkPropertyMetadata(96d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(double),
            typeof(FlowVirtualizingWrapPanel), new FrameworkPropertyMetadata(96d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Besides remeasuring, an orientation change runs ResetOffsets through the property-changed
    /// callback.
    /// </summary>
    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(Orientation),
            typeof(FlowVirtualizingWrapPanel),
            new FrameworkPropertyMetadata(Orientation.Horizontal,
                FrameworkPropertyMetadataOptions.AffectsMeasure,
                (d, _) => ((FlowVirtualizingWrapPanel)d).ResetOffsets()));

    // 방향이 바뀌면 이전 축의 오프셋이 의미가 없으므로 오프셋을 초기화한다.
    private void ResetOffsets()
    {
        // Both axes are zeroed, not only the one that was scrolling.
        _offset = default;
        ScrollOwner?.InvalidateScrollInfo();
    }

    /// <summary>
    /// Null when this panel is not an items host; ItemCount is then 0 and nothing is realized.
    /// </summary>
    private ItemsControl? Owner => ItemsControl.GetItemsOwner(this);

    private int ItemCount => Owner?.Items.Count ?? 0;

    /// <summary>
    /// True: items fill along X and lines stack and scroll along Y. False: items fill along Y and
    /// lines stack and scroll along X.
    /// </summary>
    private bool RowMajor => Orientation == Orientation.Horizontal;

    /// <summary>줄당 항목 수 — 보이는 줄 범위의 단일 계산식(측정/정렬 공용).</summary>
    internal static int ComputeItemsPerLine(double available, double cell)
        => (!(cell <= 0) && !double.IsInfinity(available) && !double.IsNaN(available))
            ? Math.Max(1, (int)Math.Floor((available + 0.5) / cell))
            : 1;

    /// <summary>
    /// 보이는 항목 인덱스 범위(first..last). 앞쪽 버퍼 1줄과 뒤쪽 여유 줄을 포함한다.
    /// </summary>
    internal static (int First, int Last) ComputeVisibleRange(int count, int perLine, double offset, double viewport, double lineSize)
    {
        // Returns an empty range (last < first), so measure generates nothing, and CleanUpItems
        // removes every child that does not hold focus.
        if (count <= 0 || perLine <= 0 || lineSize <= 0)
        {
            return (0, -1);
        }

        // Ceiling division: 10 items at 3 per line gives 4 lines.
        int lines = (count + perLine - 1) / perLine;
        int firstVisibleLine = Math.Max(0, (int)Math.Floor(offset / lineSize) - 1);
        // Takes at least one line of viewport and rounds the far edge up, which adds a trailing
        // line. With viewport 300: ceil(550 / 96) = 6, then the value is capped at lines − 1.
        int lastVisibleLine = Math.Min(lines - 1, (int)Math.Ceiling((offset + Math.Max(viewport, lineSize)) / lineSize));
        int first = Math.Min(count - 1, firstVisibleLine * perLine);
        int last = Math.Min(count - 1, (lastVisibleLine + 1) * perLine - 1);
        return (first, last);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int count = ItemCount;
        double itemWidth = ItemWidth;
        double itemHeight = ItemHeight;

        // How many items fit on one line; at least 1.
        int perLine = ComputeItemsPerLine(RowMajor ? availableSize.Width : availableSize.Height, RowMajor ? itemWidth : itemHeight);
        // Stored for arrange and BringIndexIntoView. ComputeItemsPerLine adds 0.5 before flooring,
        // so 287.6 px with 96 px cells gives floor(288.1 / 96) = 3. An infinite or NaN size, or a
        // cell that is not positive, gives 1.
        ItemsPerLine = perLine;
        // No items means zero lines, so the extent is zero along the line axis.
        int lines = count == 0 ? 0 : (count + perLine - 1) / perLine;

        // An unbounded axis falls back to the content size: an unbounded height with 4 lines of 96
        // gives 384. This size is also returned to the parent.
        var viewport = new Size(
            double.IsInfinity(availableSize.Width) ? (RowMajor ? perLine * itemWidth : lines * itemWidth) : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? (RowMajor ? lines * itemHeight : perLine * itemHeight) : availableSize.Height);
        // The fill axis is at least the viewport. It grows past the viewport only when one cell is
        // larger than the viewport, because perLine is forced to 1; cross-axis scrolling then
        // becomes possible.
        var extent = RowMajor
            ? new Size(Math.Max(viewport.Width, perLine * itemWidth), lines * itemHeight)
            : new Size(lines * itemWidth, Math.Max(viewport.Height, perLine * itemHeight));

        // This must run before the range is computed, because it clamps _offset to the new extent.
        // After items are removed, an offset past the end is pulled back first.
        UpdateScrollInfo(viewport, extent);

        int first, last;
        // In column layout the lines advance along X, so the horizontal offset and the viewport
        // width select the lines.
        if (!RowMajor)
        {
            (first, last) = ComputeVisibleRange(count, perLine, _offset.X, viewport.Width, itemWidth);
        }
        else
        {
            (first, last) = ComputeVisibleRange(count, perLine, _offset.Y, viewport.Height, itemHeight);
        }

        var children = InternalChildren;
        var childGenerator = ItemContainerGenerator;
        if (childGenerator is not null && last >= first && count > 0)
        {
            // Offset 0 means item first is already realized at child Index. Otherwise it lies
            // after realized item Index, so new children go in at Index + 1. With nothing
            // realized, Index is −1 and the insert lands at 0.
            var position = childGenerator.GeneratorPositionFromIndex(first);
            int insertIndex = position.Offset == 0 ? position.Index : position.Index + 1;
            // The true argument lets generation start on an already-realized item, so existing
            // containers are walked in order as well.
            using (childGenerator.StartAt(position, GeneratorDirection.Forward, true))
            {
                for (int i = first; i <= last; i++)
                {
                    var child = childGenerator.GenerateNext(out bool newlyRealized) as UIElement;
                    if (child is null)
                    {
                        break;
                    }

                    if (newlyRealized)
                    {
                        // Children stay in item order, because arrange and cleanup map child slot
                        // t back to an item through generator position (t, 0).
                        if (insertIndex >= children.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(insertIndex, child);
                        }

                        childGenerator.PrepareItemContainer(child);
                    }
                    else if (VisualTreeHelper.GetParent(child) != this)
                    {
                        // The container is realized but not parented here, for example one
                        // returned through recycling. It is inserted and prepared again.
                        if (insertIndex >= children.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(insertIndex, child);
                        }

                        childGenerator.PrepareItemContainer(child);
                    }

                    // A fixed available size, so a child's content can never widen a cell.
                    child.Measure(new Size(itemWidth, itemHeight));
                    // Advances for existing children too, so the next new child is inserted after
                    // this one.
                    insertIndex++;
                }
            }
        }

        // Runs after generation, so the range just realized is what survives.
        CleanUpItems(first, last);
        return viewport;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var childGenerator = ItemContainerGenerator;
        double itemWidth = ItemWidth;
        double itemHeight = ItemHeight;
        // Reuses measure's count rather than recomputing it from finalSize, so positions match the
        // range that was realized.
        int perLine = Math.Max(1, ItemsPerLine);

        for (int t = 0; t < InternalChildren.Count; t++)
        {
            var child = InternalChildren[t];
            int itemIndex = childGenerator is not null
                ? childGenerator.IndexFromGeneratorPosition(new GeneratorPosition(t, 0))
                : t;
            // The generator returns −1 for a child it does not track; such a child is left
            // unarranged.
            if (itemIndex < 0)
            {
                continue;
            }

            int line = itemIndex / perLine;
            int posInLine = itemIndex % perLine;
            var rect = RowMajor
                ? new Rect(posInLine * itemWidth - _offset.X, line * itemHeight - _offset.Y, itemWidth, itemHeight)
                : new Rect(line * itemWidth - _offset.X, posInLine * itemHeight - _offset.Y, itemWidth, itemHeight);
            child.Arrange(rect);
        }

        return finalSize;
    }

    /// <summary>
    /// 보이는 범위 밖의 생성된 항목을 뒤에서부터 정리한다(재활용 모드면 컨테이너를 재활용).
    /// </summary>
    private void CleanUpItems(int first, int last)
    {
        var children = InternalChildren;
        var childGenerator = ItemContainerGenerator;
        if (childGenerator is null)
        {
            return;
        }

        // Recycles only when the owner's mode is Recycling and the generator supports recycling;
        // otherwise containers are removed.
        bool recycle = Owner is { } owner
            && VirtualizingPanel.GetVirtualizationMode(owner) == VirtualizationMode.Recycling
            && childGenerator is IRecyclingItemContainerGenerator;

        // Walks backwards, so removing child t never shifts the slots still to be visited.
        for (int t = children.Count - 1; t >= 0; t--)
        {
            var position = new GeneratorPosition(t, 0);
            int itemIndex = childGenerator.IndexFromGeneratorPosition(position);
            if (itemIndex < first || itemIndex > last || itemIndex < 0)
            {
                var child = children[t];
                // A focused child that maps to an item stays realized outside the range, and
                // arrange keeps positioning it off-screen.
                if (child is not null && child.IsKeyboardFocusWithin && itemIndex >= 0)
                {
                    // 포커스가 있으면 제거 대상에서 제외(접근성·키보드 네비게이션 보호)
                    continue;
                }

                // The generator is updated before the visual child is removed, while position (t,
                // 0) still refers to child t.
                if (recycle)
                {
                    ((IRecyclingItemContainerGenerator)childGenerator).Recycle(position, 1);
                }
                else
                {
                    childGenerator.Remove(position, 1);
                }

                RemoveInternalChildRange(t, 1);
            }
        }
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        switch (args.Action)
        {
            case NotifyCollectionChangedAction.Add:
            case NotifyCollectionChangedAction.Remove:
            case NotifyCollectionChangedAction.Replace:
            case NotifyCollectionChangedAction.Move:
                // Drops the containers the change affected so children stay aligned with generator
                // positions. A move reports them at OldPosition; other actions report them at
                // Position. ItemUICount is how many were realized.
                RemoveInternalChildRange(args.Action == NotifyCollectionChangedAction.Move ? args.OldPosition.Index : args.Position.Index, args.ItemUICount);
                break;
            case NotifyCollectionChangedAction.Reset:
                // After a reset the old position has no meaning. The next measure clamps again and
                // realizes from the top.
                _offset = default;
                ScrollOwner?.InvalidateScrollInfo();
                break;
        }

        base.OnItemsChanged(sender, args);
    }

    protected override void OnClearChildren()
    {
        base.OnClearChildren();
        _offset = default;
    }

    protected override void BringIndexIntoView(int index)
    {
        int count = ItemCount;
        if (index < 0 || index >= count)
        {
            return;
        }

        // 측정 패스에서 갱신되는 줄당 항목 수를 써서, 새로 계산한 줄 경계가 실제 레이아웃과 어긋나지 않게 한다.
        int perLine = Math.Max(1, ItemsPerLine);
        int line = index / perLine;
        if (RowMajor)
        {
            double lineTop = line * ItemHeight;
            double lineBottom = lineTop + ItemHeight;
            // Scrolls the least distance. A line above the view is aligned to the top, and one
            // below is aligned to the bottom: with viewport 300, 672 − 300 gives offset 372.
            if (lineTop < _offset.Y)
            {
                SetVerticalOffset(lineTop);
            }
            else if (lineBottom > _offset.Y + _viewport.Height)
            {
                SetVerticalOffset(lineBottom - _viewport.Height);
            }
        }
        else
        {
            double lineLeft = line * ItemWidth;
            double lineRight = lineLeft + ItemWidth;
            if (lineLeft < _offset.X)
            {
                SetHorizontalOffset(lineLeft);
            }
            else if (lineRight > _offset.X + _viewport.Width)
            {
                SetHorizontalOffset(lineRight - _viewport.Width);
            }
        }

        // Forces measure and arrange now, so the container for index exists when this returns.
        UpdateLayout();
    }

    private void UpdateScrollInfo(Size viewport, Size extent)
    {
        // Compared before overwriting, so ScrollOwner is notified only when a size actually
        // changed.
        bool changed = viewport != _viewport || extent != _extent;
        _viewport = viewport;
        _extent = extent;
        // When the extent is smaller than the viewport, Min yields a negative value and Max turns
        // it into 0.
        _offset.X = Math.Max(0, Math.Min(_offset.X, _extent.Width - _viewport.Width));
        _offset.Y = Math.Max(0, Math.Min(_offset.Y, _extent.Height - _viewport.Height));
        if (changed)
        {
            ScrollOwner?.InvalidateScrollInfo();
        }
    }

    // --- IScrollInfo ---
    public bool CanHorizontallyScroll { get; set; }

    public bool CanVerticallyScroll { get; set; }

    public double ExtentWidth => _extent.Width;

    public double ExtentHeight => _extent.Height;

    public double ViewportWidth => _viewport.Width;

    public double ViewportHeight => _viewport.Height;

    public double HorizontalOffset => _offset.X;

    public double VerticalOffset => _offset.Y;

    /// <summary>
    /// Set by the hosting ScrollViewer; null otherwise, and every notification here is skipped
    /// then.
    /// </summary>
    public ScrollViewer? ScrollOwner { get; set; }

    /// <summary>
    /// Line steps fall back to 16 px when the cell size is zero or negative.
    /// </summary>
    private double LineV => ItemHeight > 0 ? ItemHeight : 16;

    private double LineH => ItemWidth > 0 ? ItemWidth : 16;

    public void LineUp() => SetVerticalOffset(VerticalOffset - LineV);

    public void LineDown() => SetVerticalOffset(VerticalOffset + LineV);

    public void LineLeft() => SetHorizontalOffset(HorizontalOffset - LineH);

    public void LineRight() => SetHorizontalOffset(HorizontalOffset + LineH);

    /// <summary>
    /// A page step is one full viewport; SetVerticalOffset clamps it.
    /// </summary>
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);

    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);

    public void PageLeft() => SetHorizontalOffset(HorizontalOffset - ViewportWidth);

    public void PageRight() => SetHorizontalOffset(HorizontalOffset + ViewportWidth);

    /// <summary>
    /// The wheel scrolls along the line-stacking axis, one cell per notch: vertically in row-major
    /// layout, horizontally otherwise.
    /// </summary>
    public void MouseWheelUp()
    {
        if (RowMajor)
        {
            SetVerticalOffset(VerticalOffset - LineV);
        }
        else
        {
            LineLeft();
        }
    }

    public void MouseWheelDown()
    {
        if (RowMajor)
        {
            SetVerticalOffset(VerticalOffset + LineV);
        }
        else
        {
            LineRight();
        }
    }

    public void MouseWheelLeft() => LineLeft();

    public void MouseWheelRight() => LineRight();

    public void SetHorizontalOffset(double offset)
    {
        // Clamps to [0, extent − viewport]. A NaN argument survives Min and Max and is caught by
        // the next check.
        offset = Math.Max(0, Math.Min(offset, ExtentWidth - ViewportWidth));
        if (double.IsNaN(offset) || offset == _offset.X)
        {
            return;
        }

        _offset.X = offset;
        ScrollOwner?.InvalidateScrollInfo();
        // Remeasures rather than only rearranging, because the new offset changes which containers
        // must be realized.
        InvalidateMeasure();
    }

    public void SetVerticalOffset(double offset)
    {
        offset = Math.Max(0, Math.Min(offset, ExtentHeight - ViewportHeight));
        if (double.IsNaN(offset) || offset == _offset.Y)
        {
            return;
        }

        _offset.Y = offset;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        // 이 패널의 자손이 아닌 비주얼은 무시한다 — 그대로 처리하면 잘못된 인덱스로 오프셋이 밀린다.
        if (visual is not UIElement element || !IsAncestorOf(visual))
        {
            // The rectangle is returned unchanged whenever the visual cannot be mapped to an item.
            return rectangle;
        }

        var generator = ItemContainerGenerator;
        // FindChildOf climbs from a nested element to the direct child, whose slot gives its
        // generator position.
        int t = InternalChildren.IndexOf(FindChildOf(element));
        if (t < 0 || generator is null)
        {
            return rectangle;
        }

        int itemIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(t, 0));
        if (itemIndex < 0)
        {
            return rectangle;
        }

        BringIndexIntoView(itemIndex);
        // Returns a cell-sized rectangle at the origin, not the caller's rectangle transformed.
        return new Rect(0, 0, ItemWidth, ItemHeight);
    }

    private UIElement? FindChildOf(UIElement element)
    {
        DependencyObject? current = element;
        while (current is not null)
        {
            var parent = VisualTreeHelper.GetParent(current);
            if (ReferenceEquals(parent, this))
            {
                // The element just below this panel in the visual tree is one of its direct
                // children.
                return (UIElement)current;
            }

            current = parent;
        }

        // Reached only if no ancestor is this panel; IndexOf then gives −1 and MakeVisible returns
        // early.
        return element;
    }
}

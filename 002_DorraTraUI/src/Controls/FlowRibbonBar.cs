using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace DorraTra.UI.Controls;

/// <summary>
/// The command ribbon's controls row: the selected
/// <see cref="FlowRibbonTab"/>'s <see cref="FlowRibbonGroup"/>s in one
/// strip. When the row is too narrow to show every group in full,
/// <see cref="FlowRibbonGroupPanel"/> summarizes the trailing groups
/// instead of cropping them.
/// </summary>
public class FlowRibbonBar : ItemsControl
{
    public static readonly DependencyProperty SummaryWidthProperty =
        DependencyProperty.Register(nameof(SummaryWidth), typeof(double), typeof(FlowRibbonBar),
            new FrameworkPropertyMetadata(76.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    static FlowRibbonBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRibbonBar),
            new FrameworkPropertyMetadata(typeof(FlowRibbonBar)));
    }

    /// <summary>
    /// The assumed width of a summarized group. <see cref="FlowRibbonGroupPanel"/>
    /// uses it until it has measured a summarized group.
    /// </summary>
    public double SummaryWidth { get => (double)GetValue(SummaryWidthProperty); set => SetValue(SummaryWidthProperty, value); }

    /// <summary>
    /// How many leading groups stay expanded. This is the longest prefix
    /// whose natural widths, plus <paramref name="summaryWidth"/> for each
    /// remaining group, fit in <paramref name="available"/>.
    /// </summary>
    internal static int ExpandedCount(IReadOnlyList<double> naturalWidths, double available, double summaryWidth)
    {
        var groupCount = naturalWidths.Count;
        if (groupCount == 0) return 0;
        // When nothing has been measured yet, or no width limit is known,
        // no limit applies, so keep every group expanded.
        if (available <= 0 || naturalWidths.All(w => w <= 0)) return groupCount;
        // Everything fits in full, so no summary width is reserved.
        if (naturalWidths.Sum() <= available) return groupCount;

        int expanded = 0;
        double used = 0;
        // n runs up to groupCount so the all-expanded case is tried too; expanded ends as the
        // largest n that fits. E.g. widths 100,120,90, available 260, summary 76: n=1 gives
        // 100+152=252 and fits, n=2 gives 220+76=296 and does not, so 1.
        for (int n = 0; n <= groupCount; n++)
        {
            if (n > 0) used += naturalWidths[n - 1];
            // Returns 0 when even all-summarized exceeds the space; groups are then summarized and
            // cropped.
            if (used + (groupCount - n) * summaryWidth <= available) expanded = n;
        }
        return expanded;
    }
}

/// <summary>
/// Lays out <see cref="FlowRibbonGroup"/>s from left to right, each at its
/// desired width. It summarizes trailing groups until the expanded width
/// fits (see <see cref="FlowRibbonBar.ExpandedCount"/>). Changes to the
/// summarized state are applied on the dispatcher, after which the panel
/// measures again.
/// </summary>
public class FlowRibbonGroupPanel : Panel
{
    /// <summary>The last natural width measured for each group while it was expanded.</summary>
    private readonly Dictionary<UIElement, double> _naturalWidth = new();

    /// <summary>The widest summarized group measured so far. Until one has been measured, <see cref="FlowRibbonBar.SummaryWidth"/> is used instead.</summary>
    private double _measuredSummaryWidth;

    private bool _replanQueued;

    private FlowRibbonBar Owner => ItemsControl.GetItemsOwner(this) as FlowRibbonBar;

    /// <summary>
    /// A summarized width is trusted only when it is positive and narrower
    /// than the group's natural width.
    /// </summary>
    internal static bool IsBelievableSummaryWidth(double measured, double natural)
    {
        return measured > 0 && measured < natural;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = Children.OfType<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();
        if (children.Count == 0) return new Size(0, 0);

        double total = 0;
        double maxHeight = 0;
        foreach (var child in children)
        {
            // Infinite width lets each group report its natural width instead of a width squeezed
            // to fit.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            double width = child.DesiredSize.Width;
            if (child is FlowRibbonGroup group && group.IsSummarized)
            {
                // A summarized group's measure is its real tray width, not
                // its natural one; keep the widest believable reading.
                if (IsBelievableSummaryWidth(width, _naturalWidth.TryGetValue(child, out var natural) ? natural : double.MaxValue))
                    _measuredSummaryWidth = Math.Max(_measuredSummaryWidth, width);
            }
            else
            {
                // Only expanded measures update the natural width, so a summarized group keeps its
                // last expanded width for replanning.
                _naturalWidth[child] = width;
            }
            total += width;
            maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
        }
        QueueReplanIfNeeded(children, availableSize.Width);
        return new Size(total, maxHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        // Each group gets its own desired width, placed side by side.
        foreach (var child in Children.OfType<UIElement>())
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            double width = child.DesiredSize.Width;
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width;
        }
        return finalSize;
    }

    /// <summary>
    /// Works out the expanded prefix for the available width. If any
    /// group's summarized state differs from it, the new states are
    /// applied at render priority and the panel measures again.
    /// </summary>
    private void QueueReplanIfNeeded(List<UIElement> children, double available)
    {
        // One pass at a time; with infinite width no plan can be made and every group stays as it
        // is.
        if (_replanQueued || double.IsInfinity(available)) return;
        var groups = children.OfType<FlowRibbonGroup>().ToList();
        if (groups.Count == 0) return;
        // A group never measured expanded counts as width 0 here.
        var naturalWidths = groups.Select(g => _naturalWidth.TryGetValue(g, out var w) ? w : 0).ToList();
        // Non-group children keep their width and are taken out of the space the groups can use.
        double consumed = children.Where(c => c is not FlowRibbonGroup).Sum(c => c.DesiredSize.Width);
        // 76 matches the default SummaryWidth for a panel with no FlowRibbonBar owner.
        double summaryWidth = _measuredSummaryWidth > 0 ? _measuredSummaryWidth : (Owner?.SummaryWidth ?? 76);
        int keep = FlowRibbonBar.ExpandedCount(naturalWidths, available - consumed, summaryWidth);
        // Skips a new pass when every state already matches, which stops the measure and replan
        // loop.
        if (groups.Select((g, i) => g.IsSummarized == i >= keep).All(ok => ok)) return;
        _replanQueued = true;
        // Changing IsSummarized inside measure would re-enter layout, so it is deferred; groups
        // and keep are captured from this pass.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            _replanQueued = false;
            for (int i = 0; i < groups.Count; i++) groups[i].IsSummarized = i >= keep;
            // New states change the groups' desired sizes, so the panel must measure again, which
            // may queue one more pass.
            InvalidateMeasure();
        });
    }
}

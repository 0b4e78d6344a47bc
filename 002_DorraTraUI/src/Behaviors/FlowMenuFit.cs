using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DorraTra.Platform.I18n;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Behaviors;

/// <summary>Keeps a menubar on one row. When laid-out width falls short of the
/// content, every top-level item switches to a compact (tighter side-padding)
/// state together; if that still doesn't fit, the trailing items move into a
/// dedicated More menu from the right. All items come from one source list and
/// stay mutually exclusive; the More menu is just a container for the overflow.
/// </summary>
public static class FlowMenuFit
{
    public const double CompactHorizontalPadding = 6;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled", typeof(bool), typeof(FlowMenuFit),
            new PropertyMetadata(false, OnIsEnabledChanged));

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State", typeof(FitState), typeof(FlowMenuFit), // non-null only while IsEnabled
            new PropertyMetadata());

    /// <summary>
    /// Per-menu fit state. Original is the fixed source list; the live menu and the More menu are
    /// rearranged from it on each apply.
    /// </summary>
    private sealed class FitState
    {
        public readonly List<MenuItem> Original = [];     // display order, captured first time
        public readonly Dictionary<MenuItem, double> NormalWidth = new(); // desired width incl. normal padding
        public FlowMenuItem? Overflow;
        public double OverflowWidth = 32; // icon-only More button fallback; replaced by its measured width
        public double Delta = -1;         // horizontal padding dropped per item, measured from the theme
        public bool Compact;
        public int OverflowCount;
        public bool Busy;
    }

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Menu m) return;
        // Always detach first so repeated enabling can't stack handlers on the same menu.
        m.Loaded -= OnMenuLoaded;
        m.SizeChanged -= OnMenuSizeChanged;

        if ((bool)e.NewValue)
        {
            m.Loaded += OnMenuLoaded;
            m.SizeChanged += OnMenuSizeChanged;
            if (m.IsLoaded) Evaluate(m);
        }
        else
        {
            if (m.GetValue(StateProperty) is FitState st)
                Apply(m, st, false, 0);
            m.ClearValue(StateProperty);
        }
    }

    private static void OnMenuLoaded(object sender, RoutedEventArgs e) => Evaluate((Menu)sender);

    private static void OnMenuSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // only width changes can turn off the fit; height is driven by the fitted content itself
        if (e.WidthChanged) Evaluate((Menu)sender);
    }

    /// <summary>Re-measures/re-plans and reapplies the fit. Call after any change
    /// that affects an item's own width or padding.</summary>
    public static void Evaluate(Menu menu)
    {
        if (!GetIsEnabled(menu)) return;

        var st = menu.GetValue(StateProperty) as FitState;
        if (st is null)
        {
            st = new FitState();
            foreach (var child in menu.Items)
                if (child is MenuItem m) st.Original.Add(m);
            menu.SetValue(StateProperty, st);
        }
        // Busy blocks re-entry: Apply changes items and padding, which can raise SizeChanged while
        // it runs.
        if (st.Busy || st.Original.Count == 0) return;

        double available = menu.ActualWidth - menu.Padding.Left - menu.Padding.Right;
        if (available <= 0) return; // not laid out yet

        // measure unconstrained so each item reports its full natural width
        var unlimited = new Size(double.PositiveInfinity, double.PositiveInfinity);

        // Measured once from the first item's theme padding. An item whose padding differs from
        // that sample makes the plan approximate.
        if (st.Delta < 0) st.Delta = CompactDelta(st.Original[0]);
        double delta = st.Delta;

        var widths = new double[st.Original.Count];
        for (int i = 0; i < st.Original.Count; i++)
        {
            var m = st.Original[i];
            // only re-measure items on the bar; those in the More menu keep their
            // last measured width
            if (ReferenceEquals(m.Parent, menu))
            {
                m.Measure(unlimited);
                // A compact item measures narrower, so delta is added back to record its
                // normal-padding width. Plan always starts from normal widths.
                st.NormalWidth[m] = m.DesiredSize.Width + (st.Compact ? delta : 0);
            }
            // An item that was never measured on the bar counts as 0 width.
            widths[i] = st.NormalWidth.TryGetValue(m, out var w) ? w : 0;
        }

        // The More menu's own width may change when its items change and isn't
        // measurable while unparented; keep the last measured value otherwise.
        var overflow = st.Overflow;
        if (overflow is not null and { Parent: not null })
        {
            overflow.Measure(unlimited);
            if (overflow.DesiredSize.Width > 0) st.OverflowWidth = overflow.DesiredSize.Width;
        }

        var (compact, overflowCount) = Plan(available, widths, delta, st.OverflowWidth);
        // Nothing is rearranged unless the plan changes, which avoids churn on every width tick.
        if (compact == st.Compact && overflowCount == st.OverflowCount) return;

        Apply(menu, st, compact, overflowCount);
    }

    private static double CompactDelta(MenuItem sample)
    {
        var p = sample.Padding;
        // For example, theme padding of 10 left and 10 right gives a delta of (10-6)+(10-6)=8 per
        // item.
        return Math.Max(0, p.Left - CompactHorizontalPadding) + Math.Max(0, p.Right - CompactHorizontalPadding);
    }

    internal static (bool compact, int overflowCount) Plan(
        double available,
        IReadOnlyList<double> normalWidths,
        double compactDelta,
        double overflowWidth)
    {
        double total = 0;
        foreach (var w in normalWidths) total += w;

        // The 1-pixel slack absorbs layout rounding so the bar does not flip at the boundary.
        if (total <= available + 1) return (false, 0);

        // Compacting saves delta on every item. For example, 5 items of 80 with delta 8 gives
        // 400-40=360.
        double compactTotal = total - compactDelta * normalWidths.Count;
        if (compactTotal <= available + 1) return (true, 0);

        // move trailing items into More one at a time until the rest plus the
        // More button fits
        var remaining = compactTotal;
        for (int i = 1; i <= normalWidths.Count; i++)
        {
            // The moved item leaves the bar at its compact width. Continuing the example with
            // available 330 and More 32: 360-72=288, and 288+32=320 fits, so one item moves.
            remaining -= normalWidths[^i] - compactDelta;
            if (remaining + overflowWidth <= available + 1) return (true, i);
        }
        // Reached only if even the More button alone exceeds the width.
        return (true, normalWidths.Count); // not even all compact: everything goes to More
    }

    private static void Apply(Menu menu, FitState st, bool compact, int overflowCount)
    {
        st.Busy = true;
        try
        {
            if (st.Overflow is not null)
            {
                // The submenu is closed before its items are pulled out, so an open popup is not
                // left showing removed entries.
                st.Overflow.IsSubmenuOpen = false;
                st.Overflow.Items.Clear();
                menu.Items.Remove(st.Overflow);
            }

            // detach anything displaced by an earlier overflow split, then re-insert
            // in display order so a partially-applied overflow never scrambles items
            foreach (var m in st.Original)
                if (!ReferenceEquals(m.Parent, menu) && m.Parent is ItemsControl p)
                    p.Items.Remove(m);

            for (int i = 0; i < st.Original.Count; i++)
            {
                var m = st.Original[i];
                int cur = menu.Items.IndexOf(m);
                if (cur != i)
                {
                    if (cur >= 0) menu.Items.RemoveAt(cur);
                    menu.Items.Insert(Math.Min(i, menu.Items.Count), m);
                }
            }

            // compact mode caps each item's side padding at CompactHorizontalPadding
            foreach (var m in st.Original)
            {
                if (!compact)
                {
                    m.ClearValue(Control.PaddingProperty);
                    continue;
                }
                // The local value is cleared first so the theme padding is read and then capped.
                // Reading a previous compact value would shrink it further.
                m.ClearValue(Control.PaddingProperty);
                var p = m.Padding;
                m.Padding = new Thickness(
                    Math.Min(p.Left, CompactHorizontalPadding),
                    p.Top,
                    Math.Min(p.Right, CompactHorizontalPadding),
                    p.Bottom);
            }

            if (overflowCount > 0)
            {
                st.Overflow ??= CreateOverflowItem();
                for (int i = st.Original.Count - overflowCount; i < st.Original.Count; i++)
                {
                    var m = st.Original[i];
                    menu.Items.Remove(m);
                    // Items inside More use normal menu padding, not the compact bar padding.
                    m.ClearValue(Control.PaddingProperty);
                    st.Overflow.Items.Add(m);
                }
                if (compact)
                    st.Overflow.Padding = new Thickness(
                        CompactHorizontalPadding, st.Overflow.Padding.Top,
                        CompactHorizontalPadding, st.Overflow.Padding.Bottom);
                menu.Items.Add(st.Overflow);
            }

            st.Compact = compact;
            st.OverflowCount = overflowCount;
        }
        finally
        {
            st.Busy = false;
        }
    }

    private static FlowMenuItem CreateOverflowItem()
    {
        var item = new FlowMenuItem
        {
            Header = new FlowIcon { Data = FlowIcons.More, Size = 16 },
        };
        // The tooltip is bound and follows language changes. The automation name is read once when
        // the item is created.
        var on = LocalizedStrings.Instance;
        item.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("[Menu_MoreItems]") { Source = on });
        AutomationProperties.SetName(item, on["Menu_MoreItems"]);
        return item;
    }
}

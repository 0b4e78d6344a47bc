/*
 * Lays out a setting row from up to three children taken by index: 0 is the icon, 1 the label and
 * 2 the content; any further children are neither measured nor arranged. Measuring first sizes
 * each child without limits, then asks ShouldStack whether two columns fit, and stores the answer
 * in IsStacked. Arranging reads that flag and the desired sizes from the last measure, so it
 * relies on MeasureOverride having run first. Inline, the label follows the icon and the content
 * sits against the right edge, each centered vertically; stacked, the icon and label share a top
 * row and the content goes below, indented past the icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls
{
    public sealed class FlowSettingRowPanel : Panel
    {
        public static readonly DependencyProperty LayoutProperty =
            DependencyProperty.Register(nameof(Layout), typeof(FlowSettingRowLayout), typeof(FlowSettingRowPanel),
                new FrameworkPropertyMetadata(FlowSettingRowLayout.Auto, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty LabelMinWidthProperty =
            DependencyProperty.Register(nameof(LabelMinWidth), typeof(double), typeof(FlowSettingRowPanel),
                new FrameworkPropertyMetadata(140d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// The layout reads only the Right side of IconGap, the Left side of ColumnGap and the Top
        /// side of RowGap.
        /// </summary>
        public static readonly DependencyProperty IconGapProperty =
            DependencyProperty.Register(nameof(IconGap), typeof(Thickness), typeof(FlowSettingRowPanel),
                new FrameworkPropertyMetadata(new Thickness(0, 0, 12, 0), FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ColumnGapProperty =
            DependencyProperty.Register(nameof(ColumnGap), typeof(Thickness), typeof(FlowSettingRowPanel),
                new FrameworkPropertyMetadata(new Thickness(16, 0, 0, 0), FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty RowGapProperty =
            DependencyProperty.Register(nameof(RowGap), typeof(Thickness), typeof(FlowSettingRowPanel),
                new FrameworkPropertyMetadata(new Thickness(0, 8, 0, 0), FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// This affects only arranging, and only the stacked path reads it.
        /// </summary>
        public static readonly DependencyProperty ContentAlignmentProperty =
            DependencyProperty.Register(nameof(ContentAlignment), typeof(HorizontalAlignment), typeof(FlowSettingRowPanel),
                new FrameworkPropertyMetadata(HorizontalAlignment.Right, FrameworkPropertyMetadataOptions.AffectsArrange));

        public FlowSettingRowLayout Layout
        {
            get => (FlowSettingRowLayout)GetValue(LayoutProperty);
            set => SetValue(LayoutProperty, value);
        }
        public double LabelMinWidth
        {
            get => (double)GetValue(LabelMinWidthProperty);
            set => SetValue(LabelMinWidthProperty, value);
        }
        public Thickness IconGap
        {
            get => (Thickness)GetValue(IconGapProperty);
            set => SetValue(IconGapProperty, value);
        }
        public Thickness ColumnGap
        {
            get => (Thickness)GetValue(ColumnGapProperty);
            set => SetValue(ColumnGapProperty, value);
        }
        public Thickness RowGap
        {
            get => (Thickness)GetValue(RowGapProperty);
            set => SetValue(RowGapProperty, value);
        }
        public HorizontalAlignment ContentAlignment
        {
            get => (HorizontalAlignment)GetValue(ContentAlignmentProperty);
            set => SetValue(ContentAlignmentProperty, value);
        }

        /// <summary>
        /// MeasureOverride writes this and ArrangeOverride reads it; it stays false whenever there
        /// is no content to place.
        /// </summary>
        public bool IsStacked { get; private set; }

        /// <summary>
        /// Returns null when the panel has fewer children, so each role is optional.
        /// </summary>
        private UIElement? Child(int i) => InternalChildren.Count > i ? InternalChildren[i] : null;

        public static bool ShouldStack(FlowSettingRowLayout layout, double available,
            double iconWidth, double gap, double contentWidth, double labelNaturalWidth, double labelMinWidth)
        {
            if (layout == FlowSettingRowLayout.Stacked) return true;
            // Without a finite width there is nothing to overflow, so Auto stays inline.
            if (layout == FlowSettingRowLayout.Inline || double.IsInfinity(available) || double.IsNaN(available)) return false;

            // The label column needs the smaller of its natural width and the minimum, with
            // negative values clamped to zero. Example: available 400, icon 28, gap 16 and content
            // 240 leave 116. With a natural label width of 200 and a minimum of 140, the need is
            // 140, so the row stacks. With a natural label width of 100, the need is 100 and the
            // row stays inline.
            double minTwoColumns = Math.Min(Math.Max(0, labelNaturalWidth), Math.Max(0, labelMinWidth));
            return available - iconWidth - gap - contentWidth < minTwoColumns;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var icon = Child(0);
            var label = Child(1);
            var content = Child(2);
            var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // Measuring without limits gives each child's natural size for the stacking decision.
            icon?.Measure(unbounded);
            content?.Measure(unbounded);
            label?.Measure(unbounded);

            // A collapsed icon takes no horizontal space; a visible one adds its right-hand gap.
            double iconWidth = icon is null || icon.Visibility == Visibility.Collapsed ? 0 : icon.DesiredSize.Width + IconGap.Right;
            double iconHeight = icon?.DesiredSize.Height ?? 0;
            double contentWidth = content?.DesiredSize.Width ?? 0;
            // Content that is collapsed or has zero width counts as absent, so no column gap is
            // added and the row never stacks.
            bool hasContent = content is not null && content.Visibility != Visibility.Collapsed && contentWidth > 0;
            double gap = hasContent ? ColumnGap.Left : 0;
            double labelNatural = label?.DesiredSize.Width ?? 0;
            double available = availableSize.Width;
            IsStacked = hasContent && ShouldStack(Layout, available, iconWidth, gap, contentWidth, labelNatural, LabelMinWidth);

            if (!IsStacked)
            {
                // The content is measured again with what is left after the icon and gap, capped
                // at its natural width. This happens before the label, so the content keeps its
                // width and the label takes the remainder. Example: available 300, icon 28, gap 16
                // and natural content 300 give 256.
                double reserved = double.IsInfinity(available) ? contentWidth
                    : Math.Max(0, Math.Min(contentWidth, available - iconWidth - gap));
                content?.Measure(new Size(reserved, availableSize.Height));
                double contentActual = content?.DesiredSize.Width ?? 0;
                // The label budget uses the content's width after that second measure, not its
                // natural width.
                double labelBudget = double.IsInfinity(available) ? double.PositiveInfinity
                    : Math.Max(0, available - iconWidth - (hasContent ? gap + contentActual : 0));
                label?.Measure(new Size(labelBudget, availableSize.Height));
                // With unlimited width the row reports the sum of its parts; otherwise it claims
                // the whole available width.
                double width = double.IsInfinity(available)
                    ? iconWidth + (label?.DesiredSize.Width ?? 0) + (hasContent ? gap + contentActual : 0)
                    : available;
                double height = Math.Max(iconHeight, Math.Max(label?.DesiredSize.Height ?? 0, content?.DesiredSize.Height ?? 0));
                return new Size(width, height);
            }

            // Stacked, the label and the content each get the width beside the icon and unlimited
            // height.
            double rowWidth = Math.Max(0, available - iconWidth);
            label?.Measure(new Size(rowWidth, double.PositiveInfinity));
            content?.Measure(new Size(rowWidth, double.PositiveInfinity));
            double topHeight = Math.Max(iconHeight, label?.DesiredSize.Height ?? 0);
            double stackedWidth = double.IsInfinity(available)
                ? iconWidth + Math.Max(label?.DesiredSize.Width ?? 0, content?.DesiredSize.Width ?? 0)
                : available;
            return new Size(stackedWidth, topHeight + RowGap.Top + (content?.DesiredSize.Height ?? 0));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var icon = Child(0);
            var label = Child(1);
            var content = Child(2);
            // Uses the same icon width rule as measuring, so the columns match what was measured.
            double iconWidth = icon is not null && icon.Visibility != Visibility.Collapsed ? icon.DesiredSize.Width + IconGap.Right : 0;

            if (!IsStacked)
            {
                // In the inline path this is the desired width from the last measure, which may
                // already be narrowed.
                double contentWidth = content?.DesiredSize.Width ?? 0;
                bool hasContent = content is not null && content.Visibility != Visibility.Collapsed && contentWidth > 0;
                double gap = hasContent ? ColumnGap.Left : 0;
                double rowHeight = finalSize.Height;

                icon?.Arrange(new Rect(0, Center(rowHeight, icon.DesiredSize.Height),
                    icon.DesiredSize.Width, icon.DesiredSize.Height));

                // The label gets whatever width remains, never less than zero.
                double labelWidth = Math.Max(0, finalSize.Width - iconWidth - (hasContent ? gap + contentWidth : 0));
                label?.Arrange(new Rect(iconWidth, Center(rowHeight, label.DesiredSize.Height),
                    labelWidth, label.DesiredSize.Height));

                // The content is right-aligned but never starts left of the icon column.
                content?.Arrange(new Rect(Math.Max(iconWidth, finalSize.Width - contentWidth),
                    Center(rowHeight, content.DesiredSize.Height),
                    contentWidth, content.DesiredSize.Height));
            }
            else
            {
                double topHeight = Math.Max(icon?.DesiredSize.Height ?? 0, label?.DesiredSize.Height ?? 0);
                icon?.Arrange(new Rect(0, Center(topHeight, icon!.DesiredSize.Height), icon.DesiredSize.Width, icon.DesiredSize.Height));
                double width = Math.Max(0, finalSize.Width - iconWidth);
                label?.Arrange(new Rect(iconWidth, Center(topHeight, label!.DesiredSize.Height), width, label.DesiredSize.Height));
                if (content is not null)
                {
                    double top = topHeight + RowGap.Top;
                    // Stretch gives the content the full width beside the icon; any other value
                    // keeps its desired width, capped at that width, at the icon offset.
                    double w = ContentAlignment == HorizontalAlignment.Stretch ? width : Math.Min(width, content.DesiredSize.Width);
                    content.Arrange(new Rect(iconWidth, top, w, content.DesiredSize.Height));
                }
            }
            return finalSize;
        }

        /// <summary>
        /// Returns the offset that centers inner within outer, clamped at zero so a taller child
        /// starts at the top. Example: outer 32 and inner 20 give 6.
        /// </summary>
        private static double Center(double outer, double inner) => Math.Max(0, (outer - inner) / 2.0);
    }
}

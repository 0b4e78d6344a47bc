// DorraTra.UI/Behaviors/TextTrim.cs
//
// Opt-in auto-fill tooltip for ellipsized TextBlocks.
//
// WPF opens the tooltip BEFORE it can know whether the text was
// clipped, so by the time a layout-measure hook would run, the
// tooltip has already been shown. The approach is to measure at
// ToolTipOpening: when we know the text fits, Handled=true
// suppresses the tooltip; when it doesn't, the binding supplies
// the full string.
//
// Width comes from the previous layout pass. If the available
// width is 0 or less (not laid out yet) the tooltip is suppressed.
// Trimmed text that is allowed to wrap is always treated as clipped.
//
// AutoToolTip is per-TextBlock, not a panel-wide flag, and never
// overwrites a ToolTip that a TextBlock already sets explicitly.

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace DorraTra.UI.Behaviors;

/// <summary>Adds an auto-filled tooltip to a <see cref="TextBlock"/> — but only
/// when the text is actually clipped.</summary>
public static class TextTrim {
    public static readonly DependencyProperty AutoToolTipProperty =
        DependencyProperty.RegisterAttached(
            "AutoToolTip",
            typeof(bool),
            typeof(TextTrim),
            new PropertyMetadata(false, OnAutoToolTipChanged));

    public static bool GetAutoToolTip(DependencyObject d)
        => (bool)d.GetValue(AutoToolTipProperty);

    public static void SetAutoToolTip(DependencyObject d, bool value)
        => d.SetValue(AutoToolTipProperty, value);

    private static void OnAutoToolTipChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e) {
        // Anything other than a TextBlock is ignored.
        if (d is not TextBlock tb) return;

        if ((bool)e.NewValue) {
            // Don't clobber an explicit tooltip — bind Text into a slot
            // only when Tooltip is genuinely empty.
            if (tb.ToolTip == null) {
                // The tooltip binds to the TextBlock's own Text, so it follows later text changes.
                tb.SetBinding(FrameworkElement.ToolTipProperty,
                    new Binding(nameof(TextBlock.Text)) {
                        RelativeSource =
                            new RelativeSource(RelativeSourceMode.Self)
                    });
            }
            // Remove-then-Add so toggling never registers the handler
            // twice (the multi-cast event would fire OnToolTipOpening
            // twice on the next open and double-suppress).
            tb.ToolTipOpening -= OnToolTipOpening;
            // Removing first keeps a single subscription even when the property is set true
            // repeatedly.
            tb.ToolTipOpening += OnToolTipOpening;
        } else {
            // Turning the option off unsubscribes but leaves the ToolTip binding in place, so
            // tooltips then always show.
            tb.ToolTipOpening -= OnToolTipOpening;
        }
    }

    private static void OnToolTipOpening(
        object sender, ToolTipEventArgs e) {
        if (sender is not TextBlock tb) return;
        // Marking the opening event handled cancels the tooltip when the text fits.
        if (!IsTrimmed(tb)) e.Handled = true;
    }

    private static bool IsTrimmed(TextBlock tb) {
        // Without trimming no ellipsis is drawn, so the text is never reported as clipped.
        if (tb.TextTrimming == TextTrimming.None) return false;

        // Wrapped trimmed text is not measured against a single-line width and is assumed clipped.
        if (tb.TextWrapping != TextWrapping.NoWrap) return true;
        if (string.IsNullOrEmpty(tb.Text)) return false;

        // Available text width = padding excluded.
        double available =
            tb.ActualWidth - tb.Padding.Left - tb.Padding.Right;
        // Before layout the width is zero or less, and the tooltip is suppressed.
        if (available <= 0) return false; // not laid out yet — suppress.

        try {
            // Measuring at the element's pixels-per-dip matches the width the text is actually
            // rendered at.
            var dpi = VisualTreeHelper.GetDpi(tb);
            var ft = new FormattedText(
                tb.Text,
                CultureInfo.CurrentUICulture,
                tb.FlowDirection,
                new Typeface(
                    tb.FontFamily,
                    tb.FontStyle,
                    tb.FontWeight,
                    tb.FontStretch),
                tb.FontSize,
                Brushes.Black,
                dpi.PixelsPerDip);

            // 0.5 px guard band so single-pixel rounding doesn't pop the
            // tooltip on text that "just barely" fits.
            return ft.Width > available + 0.5;
        } catch {
            // Defensive — if measure throws (mid-disposal, etc.), show.
            return true;
        }
    }
}

namespace DorraTra.UI.Controls;

using System.Windows;
using System.Windows.Controls;

using PropertyChangedEventArgs = System.Windows.DependencyPropertyChangedEventArgs;
using ScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;

/// <summary>
/// Adaptive surface scroll contract.
/// </summary>
/// <remarks>
/// Before the content measures, the presenter is stretched to the viewport
/// height, or to the page's MinContentHeight when the viewport is shorter than
/// that floor. The surface therefore scrolls exactly when the window is shorter
/// than the floor, and percentage rows inside never see an infinite parent.
/// Because MeasureOverride reads the live viewport, maximizing or restoring the
/// window runs the same gate again.
/// </remarks>
public class FlowFitScrollViewer : ScrollViewer
{
    /// <summary>
    /// The validator rejects negative, infinite and NaN floors, so FitHeight only ever compares a
    /// viewport against a finite non-negative value.
    /// </summary>
    public static readonly DependencyProperty MinContentHeightProperty = DependencyProperty.Register(
        nameof(MinContentHeight),
        typeof(double),
        typeof(FlowFitScrollViewer),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure),
        static (object v) => v is double height && height >= 0 && !double.IsInfinity(height));

    /// <summary>
    /// The page's minimum content height, 0 by default.
    /// </summary>
    public double MinContentHeight
    {
        get => (double)GetValue(MinContentHeightProperty);
        set => SetValue(MinContentHeightProperty, value);
    }

    public FlowFitScrollViewer()
    {
        // Vertical scrolling appears only when the fitted presenter exceeds the viewport;
        // horizontal stays disabled so width is always constrained.
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Focusable = false;
    }

    /// <summary>
    /// The presenter height the floor asks for, or NaN when it should not be
    /// overridden.
    /// </summary>
    /// <remarks>
    /// Pure, so the gate is testable without running a ScrollViewer. NaN covers
    /// an unconstrained or unmeasured viewport (0 or less, infinity or NaN).
    /// Otherwise the result is the larger of the viewport and the floor: when the
    /// viewport reaches the floor the content stretches to the visible height,
    /// and below it the content takes the floor and scrolls.
    /// </remarks>
    public static double FitHeight(double viewport, double minContent)
    {
        // Measuring with an infinite height happens when the viewer sits in an unconstrained
        // parent; returning NaN leaves the presenter's height alone there.
        if (viewport <= 0 || double.IsInfinity(viewport) || double.IsNaN(viewport))
        {
            return double.NaN;
        }

        return Math.Max(viewport, minContent);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Content is FrameworkElement presenter)
        {
            // The floor applies to the inner area, so padding and border are subtracted first.
            // Example: a 600 viewport with 10 padding and 1 border on each side gives 578; with a
            // floor of 700 the presenter asks for 700 and scrolls.
            var height = FitHeight(constraint.Height - Padding.Top - Padding.Bottom - BorderThickness.Top - BorderThickness.Bottom, MinContentHeight);
            if (!double.IsNaN(height))
            {
                // The presenter's own vertical margin is taken out of the fitted height, clamped
                // at 0 so a large margin never yields a negative height.
                height = Math.Max(0, height - presenter.Margin.Top - presenter.Margin.Bottom);
            }

            // Writing only on change avoids re-invalidating measure every pass; NaN is compared
            // with Equals because NaN == NaN is false, and a NaN result clears a previously fitted
            // height back to auto.
            if ((!double.IsNaN(height) || !double.IsNaN(presenter.Height)) && !height.Equals(presenter.Height))
            {
                presenter.Height = height;
            }
        }

        return base.MeasureOverride(constraint);
    }
}

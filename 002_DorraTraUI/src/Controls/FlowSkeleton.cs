using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Shimmering loading placeholder. The FULL shimmer animation lives in the
/// component theme (FlowSkeleton.xaml), gated on <c>AnimationMode=Full</c> — when
/// motion is off it renders as a static placeholder block (no infinite animation).
/// Shape selects the skeleton silhouette.
/// </summary>
public class FlowSkeleton : Control
{
    /// <summary>
    /// The template picks the silhouette from this value; Rectangle is used when nothing is set.
    /// </summary>
    public static readonly DependencyProperty ShapeProperty =
        DependencyProperty.Register(nameof(Shape), typeof(FlowSkeletonShape), typeof(FlowSkeleton),
            new PropertyMetadata(FlowSkeletonShape.Rectangle));
    /// <summary>
    /// Defaults to true, so a placeholder shows as active until a host turns it off.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(FlowSkeleton),
            new PropertyMetadata(true));
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowSkeleton),
            new PropertyMetadata(new CornerRadius(4.0)));

    static FlowSkeleton()
    {
        // Without this key the control has no template and renders nothing, because all visuals
        // live in the theme dictionary.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSkeleton),
            new FrameworkPropertyMetadata(typeof(FlowSkeleton)));
    }

    public FlowSkeletonShape Shape { get => (FlowSkeletonShape)GetValue(ShapeProperty); set => SetValue(ShapeProperty, value); }
    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
}

using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// 둥근 상태 알약. / Rounded status pill.
/// </summary>
public class FlowPill : ContentControl
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(FlowStatusKind), typeof(FlowPill),
            new PropertyMetadata(FlowStatusKind.Neutral));

    static FlowPill()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowPill),
            new FrameworkPropertyMetadata(typeof(FlowPill)));
        // The pill is display-only and is kept out of the tab order.
        FocusableProperty.OverrideMetadata(typeof(FlowPill),
            new FrameworkPropertyMetadata(false));
    }

    /// <summary>알약 종류. / Pill kind.</summary>
    public FlowStatusKind Kind
    {
        get => (FlowStatusKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>FlowBadgeVariant를 FlowStatusKind로 옮긴다. Accent는 FlowStatusKind로 표현되지 않아 Info로 접는다.
    /// / Maps a FlowBadgeVariant to a FlowStatusKind. Accent is not expressible as FlowStatusKind, so it folds into Info.</summary>
    public static FlowStatusKind KindOf(FlowBadgeVariant variant) => variant switch
    {
        FlowBadgeVariant.Success                     => FlowStatusKind.Success,
        FlowBadgeVariant.Warning                     => FlowStatusKind.Warning,
        FlowBadgeVariant.Error                       => FlowStatusKind.Error,
        FlowBadgeVariant.Accent or FlowBadgeVariant.Info => FlowStatusKind.Info,
        _                                            => FlowStatusKind.Neutral
    };
}

/*
 * Declares a status badge with no logic of its own. Status, Text, Icon and IsOutlined are
 * dependency properties, and the default style keyed by the FlowStatusBadge type supplies the
 * template that maps them to colour, text, icon and outline. Any change in how a status looks
 * therefore belongs in that style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 상태 배지 — <see cref="FlowStatusKind"/>에 따른 색과 텍스트, 선택적 아이콘과 외곽선.
/// </summary>
public class FlowStatusBadge : Control
{
    /// <summary>
    /// Status defaults to FlowStatusKind.Neutral and Text to an empty string, so an unset badge
    /// still has a defined state for the template to show.
    /// </summary>
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(FlowStatusKind), typeof(FlowStatusBadge),
            new PropertyMetadata(FlowStatusKind.Neutral));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(FlowStatusBadge),
            new PropertyMetadata(""));

    /// <summary>
    /// 배지 앞에 렌더할 아이콘 Geometry(기본 null이면 아이콘 없음).
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowStatusBadge),
            new PropertyMetadata(null));

    /// <summary>
    /// IsOutlined defaults to false. Only the template decides what an outlined badge looks like.
    /// </summary>
    public static readonly DependencyProperty IsOutlinedProperty =
        DependencyProperty.Register(nameof(IsOutlined), typeof(bool), typeof(FlowStatusBadge),
            new PropertyMetadata(false));

    static FlowStatusBadge()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowStatusBadge), new FrameworkPropertyMetadata(typeof(FlowStatusBadge)));
    }

    public FlowStatusKind Status
    {
        get => (FlowStatusKind)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool IsOutlined
    {
        get => (bool)GetValue(IsOutlinedProperty);
        set => SetValue(IsOutlinedProperty, value);
    }
}

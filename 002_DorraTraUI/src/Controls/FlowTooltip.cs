/*
 * Defines a tooltip that carries a title, description, shortcut text, icon geometry and corner
 * radius as dependency properties, so a style can bind to them. The class has no drawing logic of
 * its own. Its look comes from the default style keyed to its own type, which is registered in the
 * static constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 풍선 툴팁 — 제목·설명·단축키·아이콘을 한 카드로 담는다.
/// </summary>
public class FlowTooltip : ToolTip
{
    /// <summary>
    /// Text properties default to an empty string rather than null, so template bindings see an
    /// empty value when nothing is set.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowTooltip),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowTooltip),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShortcutProperty =
        DependencyProperty.Register(nameof(Shortcut), typeof(string), typeof(FlowTooltip),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Icon has no default geometry, so the getter returns null until one is set.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowTooltip),
            new PropertyMetadata(null));

    /// <summary>
    /// A zero radius by default gives square corners unless a style or caller sets one.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowTooltip),
            new PropertyMetadata(new CornerRadius(0)));

    static FlowTooltip()
    {
        // Points the default style key at this type, so WPF looks for a style targeting
        // FlowTooltip rather than the ToolTip style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTooltip),
            new FrameworkPropertyMetadata(typeof(FlowTooltip)));
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string Shortcut
    {
        get => (string)GetValue(ShortcutProperty);
        set => SetValue(ShortcutProperty, value);
    }

    public Geometry Icon
    {
        get => (Geometry)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

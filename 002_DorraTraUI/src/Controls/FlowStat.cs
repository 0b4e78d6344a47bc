/*
 * Declares a KPI card control with no layout code of its own; all its data lives in dependency
 * properties. The default style keyed by the FlowStat type supplies the template, which reads
 * these properties back, so bindings, styles and triggers can set each value. Nothing here
 * formats, computes or validates values: Value, Unit and Delta are plain strings, and Trend is an
 * enum the template can react to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 지표 박스(KPI 카드) — 라벨 + 값(+단위) + 증감(+추세).
/// </summary>
public class FlowStat : Control
{
    /// <summary>
    /// Label, Value, Unit and Delta default to string.Empty rather than null, so a template bound
    /// to them shows empty text until a caller sets them.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(FlowStat),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(FlowStat),
            new PropertyMetadata(string.Empty));

    /// <summary>값 옆 꼬리 단위(예: "건" 또는 "/500").</summary>
    public static readonly DependencyProperty UnitProperty =
        DependencyProperty.Register(nameof(Unit), typeof(string), typeof(FlowStat),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DeltaProperty =
        DependencyProperty.Register(nameof(Delta), typeof(string), typeof(FlowStat),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Trend defaults to FlowStatTrend.Neutral. How each trend value looks is decided by the
    /// template, not by this class.
    /// </summary>
    public static readonly DependencyProperty TrendProperty =
        DependencyProperty.Register(nameof(Trend), typeof(FlowStatTrend), typeof(FlowStat),
            new PropertyMetadata(FlowStatTrend.Neutral));

    /// <summary>
    /// 카드 헤더 아이콘 Geometry(null이면 헤더 아이콘 미표시).
    /// </summary>
    public static readonly DependencyProperty IconGeometryProperty =
        DependencyProperty.Register(nameof(IconGeometry), typeof(Geometry), typeof(FlowStat),
            new PropertyMetadata(null));

    static FlowStat()
    {
        // Overriding the default style key makes WPF look up the theme style keyed by
        // typeof(FlowStat). Without it the control would fall back to the Control base style,
        // which has no template, and the card would not render.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowStat), new FrameworkPropertyMetadata(typeof(FlowStat)));
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public string Delta
    {
        get => (string)GetValue(DeltaProperty);
        set => SetValue(DeltaProperty, value);
    }

    public FlowStatTrend Trend
    {
        get => (FlowStatTrend)GetValue(TrendProperty);
        set => SetValue(TrendProperty, value);
    }

    public Geometry? IconGeometry
    {
        get => (Geometry?)GetValue(IconGeometryProperty);
        set => SetValue(IconGeometryProperty, value);
    }
}

/*
 * Declares a status dot control whose state, label, pulse flag and size are dependency properties.
 * These are read by the default style keyed by the FlowStatusDot type, and no colour or animation
 * logic lives in this class.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// 상태 도트 — 도트 + 값 텍스트(예: "● 연결됨"). 색은 <see cref="State"/>에 따르고,
/// <see cref="Pulse"/>가 true면 도트가 펄스로 표시된다.
/// </summary>
public class FlowStatusDot : Control
{
    /// <summary>
    /// State defaults to FlowStatusDotState.Offline, so a dot that is never set or bound starts in
    /// that state.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(FlowStatusDotState), typeof(FlowStatusDot),
            new PropertyMetadata(FlowStatusDotState.Offline));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(FlowStatusDot),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// true면 도트를 펄스로 표시한다.
    /// </summary>
    public static readonly DependencyProperty PulseProperty =
        DependencyProperty.Register(nameof(Pulse), typeof(bool), typeof(FlowStatusDot),
            new PropertyMetadata(false));

    /// <summary>도트 크기(기본 8).</summary>
    public static readonly DependencyProperty DotSizeProperty =
        DependencyProperty.Register(nameof(DotSize), typeof(double), typeof(FlowStatusDot),
            new PropertyMetadata(8d));

    static FlowStatusDot()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowStatusDot), new FrameworkPropertyMetadata(typeof(FlowStatusDot)));
    }

    public FlowStatusDotState State
    {
        get => (FlowStatusDotState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool Pulse
    {
        get => (bool)GetValue(PulseProperty);
        set => SetValue(PulseProperty, value);
    }

    /// <summary>
    /// DotSize is stored as a double, which is why its registered default is written as 8d. An int
    /// literal there would not match the property type, and registration would throw.
    /// </summary>
    public double DotSize
    {
        get => (double)GetValue(DotSizeProperty);
        set => SetValue(DotSizeProperty, value);
    }

}

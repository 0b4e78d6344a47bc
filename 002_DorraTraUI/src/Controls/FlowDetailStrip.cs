/*
 * Declares a non-focusable headered content control that adds slots for an icon, meta content,
 * header actions, an inset flag and an empty-state text. All of these are dependency properties
 * that default to null or false. The class holds no logic of its own. Its default style, keyed to
 * this type in the static constructor, decides how the values are drawn.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Headered detail strip with optional icon, meta and header actions; exposes
/// <see cref="EmptyText"/> for an optional empty state.
/// </summary>
public class FlowDetailStrip : HeaderedContentControl
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(object), typeof(FlowDetailStrip), new PropertyMetadata(null));
    public static readonly DependencyProperty MetaProperty =
        DependencyProperty.Register(nameof(Meta), typeof(object), typeof(FlowDetailStrip), new PropertyMetadata(null));
    public static readonly DependencyProperty HeaderActionsProperty =
        DependencyProperty.Register(nameof(HeaderActions), typeof(object), typeof(FlowDetailStrip), new PropertyMetadata(null));
    /// <summary>
    /// Nothing in this class reads IsInset; its effect comes entirely from the style that binds to
    /// it.
    /// </summary>
    public static readonly DependencyProperty IsInsetProperty =
        DependencyProperty.Register(nameof(IsInset), typeof(bool), typeof(FlowDetailStrip), new PropertyMetadata(false));
    /// <summary>
    /// Defaults to null. The strip therefore has no empty-state text unless a caller sets one.
    /// </summary>
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(FlowDetailStrip), new PropertyMetadata(null));

    static FlowDetailStrip()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDetailStrip),
            new FrameworkPropertyMetadata(typeof(FlowDetailStrip)));
        // Only the strip is excluded from focus, so header actions and content can still receive
        // keyboard focus.
        FocusableProperty.OverrideMetadata(typeof(FlowDetailStrip), new FrameworkPropertyMetadata(false));
    }

    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public object? Meta { get => GetValue(MetaProperty); set => SetValue(MetaProperty, value); }
    public object? HeaderActions { get => GetValue(HeaderActionsProperty); set => SetValue(HeaderActionsProperty, value); }
    public bool IsInset { get => (bool)GetValue(IsInsetProperty); set => SetValue(IsInsetProperty, value); }
    public string? EmptyText { get => (string?)GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }
}

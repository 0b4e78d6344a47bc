using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Shared list/grid-row surface. One control instead of hand-built ListBoxItem/ListViewItem templates so a row
/// looks and behaves the same across list surfaces.
/// Slots: <see cref="Icon"/> (leading glyph, any content), <see cref="Value"/> (the value — grid cell / list line),
/// <see cref="Badge"/> (trailing pill, e.g. 숨김/즐겨찾기).
/// </summary>
public class FlowListRow : ContentControl
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(FlowListRow), new PropertyMetadata(null));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(object), typeof(FlowListRow), new PropertyMetadata(null));

    public static readonly DependencyProperty BadgeProperty = DependencyProperty.Register(
        nameof(Badge), typeof(object), typeof(FlowListRow), new PropertyMetadata(null));

    /// <summary>
    /// Only the tint changes; Badge content is unaffected.
    /// </summary>
    public static readonly DependencyProperty IsBadgeWarningProperty = DependencyProperty.Register(
        nameof(IsBadgeWarning), typeof(bool), typeof(FlowListRow), new PropertyMetadata(false));

    public static readonly DependencyProperty BadgeToolTipProperty = DependencyProperty.Register(
        nameof(BadgeToolTip), typeof(object), typeof(FlowListRow), new PropertyMetadata(null));

    /// <summary>Inline actions slot for the row.</summary>
    public static readonly DependencyProperty InlineActionsProperty =
        DependencyProperty.Register(nameof(InlineActions), typeof(object), typeof(FlowListRow),
            new PropertyMetadata(null));

    /// <summary>
    /// IsSelected is a plain property here; the row never sets it itself.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
        nameof(IsSelected), typeof(bool), typeof(FlowListRow), new PropertyMetadata(false));

    static FlowListRow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowListRow),
            new FrameworkPropertyMetadata(typeof(FlowListRow)));
        // Selection is driven by the host (grid SelectedIndex / ListBox selection) — never focus a row itself.
        UIElement.FocusableProperty.OverrideMetadata(typeof(FlowListRow),
            new FrameworkPropertyMetadata(false));
    }

    /// <summary>Leading slot — glyph / status mark; any content (TextBlock, Path, dot).</summary>
    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>The row's value content — the host binds its cell/line content here so data always flows through the shared row.</summary>
    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Trailing slot — pill badge (content bound by the host, e.g. 숨김 / 즐겨찾기).</summary>
    public object? Badge
    {
        get => GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    /// <summary>Warning pill tint instead of the default tint.</summary>
    public bool IsBadgeWarning
    {
        get => (bool)GetValue(IsBadgeWarningProperty);
        set => SetValue(IsBadgeWarningProperty, value);
    }

    /// <summary>Tooltip on the badge — content bound by the host.</summary>
    public object? BadgeToolTip
    {
        get => GetValue(BadgeToolTipProperty);
        set => SetValue(BadgeToolTipProperty, value);
    }

    /// <summary>Inline actions content for the row.</summary>
    public object? InlineActions
    {
        get => GetValue(InlineActionsProperty);
        set => SetValue(InlineActionsProperty, value);
    }

    /// <summary>Selection state, driven by the host.</summary>
    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }
}

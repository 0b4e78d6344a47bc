/*
 * A ToggleButton used as a segment, which a click can only turn on, never off. Checking and
 * unchecking are reported to the owning FlowSegmentedControl, which keeps its selection and the
 * other containers in step. When no such owner is found, checking the item clears any checked
 * FlowSegmentItem siblings under the same visual parent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// <see cref="FlowSegmentedControl"/> 中的單一子項 — Fluent Pill Toggle 按鈕。
/// 繼承 <see cref="ToggleButton"/> 以免費獲得「按下 = 切到 Checked」與 IsChecked 狀態。
/// </summary>
public class FlowSegmentItem : ToggleButton
{
    /// <summary>
    /// Defaults to 0. The property is registered on this class, and the new keyword hides any base
    /// member of the same name.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(FlowSegmentItem),
            new PropertyMetadata(new CornerRadius(0)));

    /// <summary>圓角（子項一般 0；最外側子項可設大圓角讓整個 Control 看起來是橢圓）。</summary>
    public new CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// Points the default style key at this type so its own theme style replaces the ToggleButton
    /// look.
    /// </summary>
    static FlowSegmentItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowSegmentItem),
            new FrameworkPropertyMetadata(typeof(FlowSegmentItem)));
    }

    // ToggleButton 預設行為 — 按下後切 Checked/Unchecked。重寫 OnToggle 不再讓它回退到下一個狀態。
    protected override void OnToggle()
    {
        // A click on an already checked item does nothing, so a user click cannot leave the group
        // empty. Unchecking only happens through SetCurrentValue calls from the parent or from a
        // sibling.
        if (IsChecked == true) return;       // 已 Checked 的不再被「按一下」去掉
        SetCurrentValue(IsCheckedProperty, true);
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        // When an owning FlowSegmentedControl is found, it settles the rest of the selection,
        // including unchecking the previous item.
        if (ItemsControl.ItemsControlFromItemContainer(this) is FlowSegmentedControl parent)
        {
            parent.OnItemChecked(this);
        }
        else if (VisualTreeHelper.GetParent(this) is not null)
        {
            // 退路：不在 FlowSegmentedControl 內時，讓同一父元素下的其他子項取消選中，
            // 確保互斥。
            foreach (var sibling in FlowSegmentedControl.GetSiblingToggleButtons(this))
            {
                // Only checked FlowSegmentItem siblings are cleared; other ToggleButtons under the
                // same parent are left untouched. Each cleared sibling runs its own OnUnchecked.
                if (sibling is FlowSegmentItem && sibling.IsChecked == true)
                    sibling.SetCurrentValue(IsCheckedProperty, false);
            }
        }
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        // The parent clears its selection only if this container held SelectedIndex.
        if (ItemsControl.ItemsControlFromItemContainer(this) is FlowSegmentedControl parent)
        {
            parent.OnItemUnchecked(this);
        }
    }
}

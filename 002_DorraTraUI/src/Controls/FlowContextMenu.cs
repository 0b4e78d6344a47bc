/*
 * Defines a menu item and a context menu for the Flow theme. Each one only changes its default
 * style key and adds values for the theme's templates to read. FlowMenuItem carries an icon
 * geometry, radio and destructive flags, and a size. It also has a read-only ReservesCheckSlot
 * flag. It computes that flag itself each time it loads, by scanning the items of the ItemsControl
 * that hosts it for any checkable MenuItem. Because of that flag, a template can keep an empty
 * check column on every item of a menu where only some items are checkable, so their text still
 * lines up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace DorraTra.UI.Controls;

/// <summary>
/// 플로우 메뉴 항목. Icon 지오메트리·라디오·파괴 표시·크기를 템플릿에 넘긴다.
/// </summary>
public class FlowMenuItem : MenuItem
{
    public static readonly DependencyProperty IconGeometryProperty =
        DependencyProperty.Register(nameof(IconGeometry), typeof(Geometry), typeof(FlowMenuItem),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IsRadioProperty =
        DependencyProperty.Register(nameof(IsRadio), typeof(bool), typeof(FlowMenuItem),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsDestructiveProperty =
        DependencyProperty.Register(nameof(IsDestructive), typeof(bool), typeof(FlowMenuItem),
            new PropertyMetadata(false));

    /// <summary>이 메뉴의 어떤 항목이든 체크 가능할 때 true. 템플릿이 체크 칸을 비우고서도 정렬되도록 쓴다.</summary>
    private static readonly DependencyPropertyKey ReservesCheckSlotPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ReservesCheckSlot), typeof(bool), typeof(FlowMenuItem),
            new PropertyMetadata(false));

    /// <summary>
    /// Public identifier for the read-only flag. Only this class can set the value, through the
    /// private key above.
    /// </summary>
    public static readonly DependencyProperty ReservesCheckSlotProperty =
        ReservesCheckSlotPropertyKey.DependencyProperty;

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowMenuItem),
            new PropertyMetadata(FlowControlSize.Base));

    static FlowMenuItem()
    {
        // Pointing the default style key at this type makes WPF apply the theme style keyed by
        // FlowMenuItem instead of the stock MenuItem style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowMenuItem), new FrameworkPropertyMetadata(typeof(FlowMenuItem)));
    }

    public Geometry? IconGeometry
    {
        get => (Geometry?)GetValue(IconGeometryProperty);
        set => SetValue(IconGeometryProperty, value);
    }

    public bool IsRadio
    {
        get => (bool)GetValue(IsRadioProperty);
        set => SetValue(IsRadioProperty, value);
    }

    public bool IsDestructive
    {
        get => (bool)GetValue(IsDestructiveProperty);
        set => SetValue(IsDestructiveProperty, value);
    }

    public bool ReservesCheckSlot => (bool)GetValue(ReservesCheckSlotProperty);

    public FlowMenuItem()
    {
        // The flag is computed on each Loaded event, when the item sits inside its host. If
        // siblings gain or lose IsCheckable later, the flag is not refreshed until the item loads
        // again.
        Loaded += (_, _) => UpdateCheckSlot();
    }

    /// <summary>
    /// 로드될 때 같은 메뉴의 형제 항목 중 체크 가능한 것이 있는지 살핀다.
    /// </summary>
    private void UpdateCheckSlot()
    {
        var anyCheckable = false;
        // The scan runs only when this item is a container of an ItemsControl. Otherwise
        // anyCheckable stays false and the slot is not reserved.
        if (ItemsControl.ItemsControlFromItemContainer(this) is { } host)
            foreach (var item in host.Items)
            {
                // Host items can be MenuItem instances or data items. For a data item the
                // generated container is looked up, and an item with no container yet counts as
                // not checkable.
                var menuItem = item as MenuItem
                               ?? host.ItemContainerGenerator.ContainerFromItem(item) as MenuItem;
                if (menuItem is { IsCheckable: true })
                {
                    anyCheckable = true;
                    break;
                }
            }
        // Writing only on a change avoids raising a property change, and a template update, on
        // every load.
        if (anyCheckable != ReservesCheckSlot)
            SetValue(ReservesCheckSlotPropertyKey, anyCheckable);
    }

    /// <summary>
    /// 메뉴 항목의 상호작용 크기.
    /// </summary>
    public FlowControlSize Size
    {
        get => (FlowControlSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
}

/// <summary>
/// 플로우 팝업 크롬. 기본 스타일만 플로우 것으로 바꾼다.
/// </summary>
public class FlowContextMenu : ContextMenu
{
    static FlowContextMenu()
    {
        // The menu changes no behaviour and only swaps in the theme's default style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowContextMenu), new FrameworkPropertyMetadata(typeof(FlowContextMenu)));
    }
}

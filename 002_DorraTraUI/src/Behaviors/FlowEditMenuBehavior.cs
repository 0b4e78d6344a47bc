/*
 * Adds a standard cut, copy, paste and select-all context menu to a FrameworkElement when
 * IsEnabled becomes true, but only if the element has no context menu yet. The injected menu
 * carries a marker string in Tag. When IsEnabled is turned off, that marker lets the behavior
 * remove only a menu it created itself. Each item is bound to an ApplicationCommands command, so
 * WPF command routing decides which focused element carries it out and whether it is enabled.
 */
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// 自动为尚无右键菜单的控件注入标准编辑操作（剪切/复制/粘贴/全选）右键菜单。
/// </summary>
public static class FlowEditMenuBehavior
{
    /// <summary>
    /// Marker stored in Tag. It lets disabling remove only a menu this behavior injected.
    /// </summary>
    private const string FlowEditMenuTag = "Flow.EditMenu.AutoInjected";

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(FlowEditMenuBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Elements that are not a FrameworkElement are ignored. Turning the behavior on when a
        // menu already exists changes nothing.
        if (d is not FrameworkElement fe) return;

        if ((bool)e.NewValue)
        {
            // 只在没有的 ContextMenu 时才自动注入
            if (fe.ContextMenu == null)
            {
                // A new menu instance is built for each element.
                fe.ContextMenu = BuildEditMenu();
            }
        }
        else
        {
            // 关闭时移除我们自动注入的菜单（不影响手动设置的）
            if (fe.ContextMenu is FlowContextMenu cm && cm.Tag as string == FlowEditMenuTag)
            {
                fe.ContextMenu = null;
            }
        }
    }

    private static FlowContextMenu BuildEditMenu()
    {
        var menu = new FlowContextMenu
        {
            Tag = FlowEditMenuTag   // 标记为自动注入的，方便后续移除
        };

        // InputGestureText is display-only; the shortcuts themselves belong to the commands.
        menu.Items.Add(new FlowMenuItem { Header = Strings.Cut,   Command = ApplicationCommands.Cut,   InputGestureText = "Ctrl+X" });
        menu.Items.Add(new FlowMenuItem { Header = Strings.Copy,  Command = ApplicationCommands.Copy,  InputGestureText = "Ctrl+C" });
        menu.Items.Add(new FlowMenuItem { Header = Strings.Paste, Command = ApplicationCommands.Paste, InputGestureText = "Ctrl+V" });
        menu.Items.Add(new Separator());
        menu.Items.Add(new FlowMenuItem { Header = Strings.SelectAll, Command = ApplicationCommands.SelectAll, InputGestureText = "Ctrl+A" });

        return menu;
    }
}

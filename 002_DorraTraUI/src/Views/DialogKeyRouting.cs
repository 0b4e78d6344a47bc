/*
 * Turns a key press into a click on the focused button. The button is searched near the event's
 * original source first, then near the keyboard-focused element. The routed Click event is raised
 * on it, and the key event is marked handled.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Views;

public static class DialogKeyRouting
{
    /// <summary>
    /// 포커스된 요소가 버튼(또는 버튼 내부)이면 합성 클릭으로 라우팅한다.
    /// </summary>
    public static bool TryClickFocusedButton(KeyEventArgs e)
    {
        var btn = FindButton(e.OriginalSource as DependencyObject) ?? FindButton(Keyboard.FocusedElement as DependencyObject);
        // A missing or disabled button returns false and leaves the event unhandled.
        if (btn is null || !btn.IsEnabled) return false;
        btn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        e.Handled = true;
        return true;
    }

    private static System.Windows.Controls.Button? FindButton(DependencyObject? d)
    {
        // Checks d and at most three ancestors. Example: TextBlock, ContentPresenter, Border,
        // Button finds the Button on the fourth check. Reaching a Window returns null.
        for (var hop = 0; d is not null && hop < 4; hop++)
        {
            if (d is System.Windows.Controls.Button b) return b;
            if (d is System.Windows.Window) return null;
            // Uses the visual parent for a Visual and the logical parent otherwise, for example
            // for a Run.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }

        return null;
    }

}

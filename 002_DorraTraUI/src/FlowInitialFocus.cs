/*
 * Gives a window's first suitable control keyboard focus once it loads, but only if nothing has
 * focus yet. Install makes Tab and Ctrl+Tab cycle inside the window and hooks Loaded to Apply.
 * Apply searches the visual tree for text boxes, password boxes and combo boxes first, then for
 * any other focusable control. It sets the focus later on the dispatcher, at Input priority.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorraTra.UI;

public static class FlowInitialFocus
{
    public static void Install(Window window)
    {
        if (window is null) return;
        KeyboardNavigation.SetTabNavigation(window, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(window, KeyboardNavigationMode.Cycle);
        // The handler runs Apply on every Loaded event of this window, not just the first one.
        window.Loaded += (_, _) => Apply(window);
    }

    public static void Apply(Window window)
    {
        // Leaves alone any focus the window already has in its focus scope, so focus that other
        // code set is never overridden.
        if (window is null || FocusManager.GetFocusedElement(window) is not null) return;

        var first = FindFirst(window, inputOnly: true) ?? FindFirst(window, inputOnly: false);
        if (first is null) return;
        // Focus is set later, so the focus check is repeated inside because something may take
        // focus in the meantime.
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            var current = FocusManager.GetFocusedElement(window);
            // Goes on only when nothing has focus, when the target or the window itself has it.
            if (current is not null && !ReferenceEquals(current, first) && !ReferenceEquals(current, window)) return;

            try
            {
                Keyboard.Focus(first);
            }
            catch (InvalidOperationException ex)
            {
                // An InvalidOperationException from Keyboard.Focus is logged as a warning and not
                // rethrown.
                Core.Logging.DiagLog.Warn(
                    "FlowInitialFocus", $"FocusVisualStyle 버그 swallow: {ex.Message}");
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Depth-first, pre-order search: each element is tested before its children, in child order.
    /// Example: a StackPanel holding a focusable Button and then a TextBox gives the TextBox when
    /// inputOnly is true and the Button when it is false.
    /// </summary>
    private static IInputElement? FindFirst(DependencyObject root, bool inputOnly)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is UIElement ui
                && ui.Focusable
                && ui.IsEnabled
                && ui.IsVisible
                && ui is not Window)
            {
                if (!inputOnly) return ui;
                // When inputOnly is true, other focusable elements are skipped, but their children
                // are still searched.
                if (ui is TextBox or PasswordBox or ComboBox) return ui;
            }

            var found = FindFirst(child, inputOnly);
            if (found is not null) return found;
        }

        return null;
    }
}

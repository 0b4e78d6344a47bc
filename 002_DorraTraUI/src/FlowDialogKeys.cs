/*
 * Attaches one PreviewKeyDown handler to a window or overlay that turns an unmodified Enter into a
 * confirm action and Escape into a close action, and returns a disposable that removes that
 * handler. Only the Window overload supplies a default Escape action (Close), and an overlay that
 * is really a Window is sent through it. For Enter, the handler first gives
 * DialogKeyRouting.TryClickFocusedButton a chance, then ShouldEnterConfirm filters out buttons,
 * multi-line inputs and open dropdowns. IsInOpenDropDown walks up from the focused element to
 * decide whether a combo box dropdown should get the key first.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorraTra.UI.Views;
using WpfApp = System.Windows.Application;

namespace DorraTra.UI;

/// <summary>
/// 모달 창·오버레이의 키 묶음.
/// · Enter — 수정키 없이 누르면 확인 동작을 실행. 포커스된 버튼이 있으면 그 버튼이 먼저 처리하고,
///   버튼·여러 줄 입력칸·열린 드롭다운에서는 확인하지 않음. 키 반복은 무시.
/// · Esc — 닫기 동작을 실행(창이면 기본은 창 닫기). 드롭다운이 열려 있으면 드롭다운이 먼저 닫히도록 건너뜀.
/// 반환된 <see cref="IDisposable"/> 을 해제하면 키 처리를 뗌.
/// </summary>
public static class FlowDialogKeys
{
    public static IDisposable Install(Window window, Action? onEnter, Action? onEscape = null, Func<bool>? isEnabled = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A null onEscape falls back to window.Close, so a window always has an Escape action;
        // overlays get none unless one is passed.
        return InstallCore(window, onEnter, onEscape ?? window.Close, isEnabled);
    }

    public static IDisposable Install(UIElement overlay, Action? onEnter, Action? onEscape = null, Func<bool>? isEnabled = null)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        if (overlay is Window window)
        {
            // A Window passed as a UIElement is rerouted so it gets the same Close default as the
            // Window overload.
            return Install(window, onEnter, onEscape, isEnabled);
        }
        return InstallCore(overlay, onEnter, onEscape, isEnabled);
    }

    private static Unhook InstallCore(UIElement target, Action? onEnter, Action? onEscape, Func<bool>? isEnabled)
    {
        KeyEventHandler handler = (_, e) =>
        {
            if (e.Handled) return;
            if (isEnabled != null && !isEnabled()) return;

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // Escape is still recognised with Alt down.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var focused = e.OriginalSource as DependencyObject ?? Keyboard.FocusedElement as DependencyObject;

            if (key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                // Repeats are marked handled rather than passed on, so holding Enter confirms at
                // most once and the repeats reach no other control.
                if (e.IsRepeat)
                {
                    e.Handled = true;
                    return;
                }
                // If it returns true, the handler stops here without running onEnter.
                if (DialogKeyRouting.TryClickFocusedButton(e)) return;
                if (!ShouldEnterConfirm(focused)) return;
                if (onEnter == null) return;
                onEnter();
                // The key is marked handled only after onEnter runs; with no onEnter it passes on
                // to other handlers.
                e.Handled = true;
                return;
            }

            if (key == Key.Escape)
            {
                if (onEscape == null) return;
                // Left unhandled so the open combo box can close its own dropdown on this Escape.
                if (IsInOpenDropDown(focused)) return;
                onEscape();
                e.Handled = true;
            }
        };
        target.PreviewKeyDown += handler;
        return new Unhook(() => target.PreviewKeyDown -= handler);
    }

    /// <summary>Enter 가 확인으로 이어져야 하는지 — 버튼·여러 줄 입력칸·열린 드롭다운이면 아님.</summary>
    public static bool ShouldEnterConfirm(DependencyObject? focused)
    {
        if (focused is System.Windows.Controls.Primitives.ButtonBase) return false;
        if (focused is TextBox textBox && textBox.AcceptsReturn) return false;
        if (focused is RichTextBox richTextBox && richTextBox.AcceptsReturn) return false;
        if (IsInOpenDropDown(focused)) return false;
        return true;
    }

    /// <summary>요소가 열린 콤보박스 드롭다운 안에 있는지 — 창을 만나거나 64단계를 넘으면 멈춤.</summary>
    public static bool IsInOpenDropDown(DependencyObject? d)
    {
        for (int depth = 0; d != null && depth < 64; depth++)
        {
            if (d is ComboBox comboBox)
            {
                return comboBox.IsDropDownOpen;
            }
            if (d is ComboBoxItem item)
            {
                if (ItemsControl.ItemsControlFromItemContainer(item) is ComboBox owner)
                {
                    return owner.IsDropDownOpen;
                }
            }
            else if (d is Window)
            {
                return false;
            }

            // VisualTreeHelper.GetParent accepts only visuals; other nodes, and visuals with no
            // visual parent, fall back to the logical parent and then the templated parent.
            DependencyObject? parent = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : null;
            if (parent == null)
            {
                parent = LogicalTreeHelper.GetParent(d) ?? (d as FrameworkElement)?.TemplatedParent;
            }
            d = parent;
        }
        return false;
    }

    private sealed class Unhook : IDisposable
    {
        private Action? _undo;

        public Unhook(Action undo)
        {
            _undo = undo;
        }

        public void Dispose()
        {
            // Exchange clears the stored action atomically, so repeated or concurrent Dispose
            // calls remove the handler at most once.
            Interlocked.Exchange(ref _undo, null)?.Invoke();
        }
    }
}

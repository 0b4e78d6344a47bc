using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 포커스된 입력줄에 아직 소스로 반영되지 않은 편집을 감지·반영한다. / Detects and commits edits in the focused input that have not yet been pushed to the binding source.
/// </summary>
/// <remarks>
/// TR: 포커스가 떠나지 않은 채 OK를 누르면 LostFocus 바인딩이 갱신되지 않아 창에 보이는 값과 다른 값이 적용될 수 있다. / EN: Pressing OK while focus has not left
/// the input leaves LostFocus bindings un-updated, so a value other than the one shown could be applied.
/// </remarks>
public static class FlowPendingEdit
{
    /// <summary>
    /// 범위 안의 포커스된 입력줄에 미커밋 입력이 있는지 확인한다. / Checks whether the focused input inside the scope holds uncommitted input.
    /// </summary>
    /// <param name="scope">찾을 범위의 시작점(보통 창). null이면 포커스 요소 전체. / Root of the scope to search (usually the window). Null means any focused element.</param>
    /// <returns>포커스된 TextBox/편집 가능 ComboBox의 바인딩이 dirty이면 true. / True when the focused TextBox/editable ComboBox binding is dirty.</returns>
    public static bool HasUncommitted(DependencyObject? scope = null) => IsUncommitted(FocusedIn(scope));

    /// <summary>요소 자체의 미커밋 여부. / Whether the element itself has uncommitted input.</summary>
    public static bool IsUncommitted(DependencyObject? element)
        => OwnerOf(element) is TextBox tb
            ? tb.GetBindingExpression(TextBox.TextProperty)?.IsDirty == true
            : OwnerOf(element) is ComboBox { IsEditable: true } cb
                && cb.GetBindingExpression(ComboBox.TextProperty)?.IsDirty == true;

    /// <summary>
    /// 범위 안의 포커스된 입력 요소 값을 소스에 반영한다. 반영할 바인딩이 있으면 true. / Pushes the value of the focused input element in the scope to its source. True when a binding was updated.
    /// </summary>
    public static bool Commit(DependencyObject? scope = null) => CommitElement(FocusedIn(scope));

    /// <summary>요소 자체의 값을 소스에 반영한다. / Commits the element's own value to its source.</summary>
    public static bool CommitElement(DependencyObject? element)
    {
        // Slider-type RangeBase values can be committed here, but IsUncommitted does not check
        // them.
        BindingExpressionBase? be = OwnerOf(element) switch
        {
            TextBox tb => tb.GetBindingExpression(TextBox.TextProperty),
            ComboBox { IsEditable: true } cb => cb.GetBindingExpression(ComboBox.TextProperty),
            RangeBase rb => rb.GetBindingExpression(RangeBase.ValueProperty),
            _ => null
        };
        if (be is null) return false;

        // TR: OneWay/OneTime는 원본을 되쓰지 않는다. / EN: OneWay/OneTime do not write back to the source.
        if (be is BindingExpression { ParentBinding.Mode: BindingMode.OneWay or BindingMode.OneTime })
            return false;

        be.UpdateSource();
        return true;
    }

    /// <summary>
    /// TR: root 아래 텍스트 입력줄의 TextChanged마다 onEdited를 호출한다. 반환값을 Dispose하면 구독을 해제한다. / EN: Calls onEdited on every TextChanged of text inputs under root. Disposing the result removes the handler.
    /// </summary>
    /// <param name="root">입력줄을 내포한 기준 요소. / Element containing the inputs.</param>
    /// <param name="onEdited">입력마다 호출할 동작. / Action invoked on each edit.</param>
    public static IDisposable WatchTyping(UIElement root, Action onEdited)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(onEdited);

        // The handler is registered on root for the bubbling TextChanged event, so text boxes
        // added later are covered without being hooked one by one.
        RoutedEventHandler handler = (_, _) => onEdited();
        root.AddHandler(TextBoxBase.TextChangedEvent, handler);
        return new Unhook(() => root.RemoveHandler(TextBoxBase.TextChangedEvent, handler));
    }

    // The inner edit box of an editable ComboBox stands for the ComboBox that owns the binding.
    private static DependencyObject? OwnerOf(DependencyObject? element)
        => element is TextBox { TemplatedParent: ComboBox { IsEditable: true } cb } ? cb : element;

    // TR: 포커스 요소가 scope 안(자신·비주얼 자손·논리 자손)에 있을 때만 돌려준다. / EN: Returns the focused element only when it lies within scope (itself, a visual descendant or a logical descendant).
    private static DependencyObject? FocusedIn(DependencyObject? scope)
    {
        // Keyboard focus can rest on a non-DependencyObject, or on nothing at all. Both give null.
        if (Keyboard.FocusedElement is not DependencyObject focused) return null;
        if (scope is null) return focused;
        if (ReferenceEquals(scope, focused)) return focused;
        if (scope is Visual sv && focused is Visual fv && sv.IsAncestorOf(fv)) return focused;
        // TR: 비주얼 트리로 닿지 않는 요소는 논리 트리를 따라 올라가며 찾는다. / EN: Elements not reachable through the visual tree are found by climbing the logical tree.
        for (DependencyObject? p = focused; p is not null; p = LogicalTreeHelper.GetParent(p))
            if (ReferenceEquals(p, scope)) return focused;
        return null;
    }

    /// <summary>Dispose 시 구독을 해제하는 핸들. / Handle that unsubscribes on Dispose.</summary>
    private sealed class Unhook : IDisposable
    {
        private Action? _a;
        public Unhook(Action a) => _a = a;
        /// <summary>
        /// Clearing the action makes a second Dispose do nothing.
        /// </summary>
        public void Dispose() { _a?.Invoke(); _a = null; }
    }
}

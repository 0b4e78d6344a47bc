using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Behaviors;

/// <summary>Attaches the <see cref="FlowSelectionSurface"/>-style command idiom to any
/// region or ItemsControl without forcing that host to adopt a selection model.
/// The host stays in control of selection; this helper owns only the stock
/// keyboard/menu command conventions.</summary>
public static class FlowItemCommands
{
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "FlowItemCommandsState",
            typeof(State),
            typeof(FlowItemCommands),
            new PropertyMetadata());

    /// <summary>
    /// Per-host state stored in an attached property, so re-attaching finds and updates it instead
    /// of binding the handlers again.
    /// </summary>
    private sealed class State
    {
        public required FlowItemActions Actions { get; set; }
        public bool RightSeen;
        public object? RightItem;
        public bool RightEmpty;
        public bool MenuHooked;
    }

    /// <summary>Wires the host's keyboard shortcuts, double-click open, and context menu.
    /// A host that is a <see cref="Panel"/> is made focusable so keyboard commands can reach it.
    /// Safe to re-attach: later calls replace the actions and never double-bind.</summary>
    public static void Attach(FrameworkElement host, FlowItemActions actions)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(actions);
        if (host.GetValue(StateProperty) is State existing)
        {
            existing.Actions = actions;
            if (actions.BuildMenu is not null) EnsureMenu(host, existing);
            return;
        }

        var st = new State { Actions = actions };
        host.SetValue(StateProperty, st);

        if (host is Panel p && !host.Focusable)
        {
            p.Focusable = true; // keyboard commands need somewhere to land
            p.FocusVisualStyle = null;
        }

        host.KeyDown += (_, e) =>
        {
            if (e.Handled) return;
            var action = KeyAction(st.Actions, FlowItemKeyRouter.Resolve(e), Keyboard.Modifiers,
                FlowSelectionSurface.IsTextInput(e.OriginalSource as DependencyObject));
            // The context-menu key is left unhandled so the platform's own context-menu opening
            // can take it.
            if (action == FlowItemAction.ContextMenu) return;
            if (action != FlowItemAction.None && Invoke(host, action))
                e.Handled = true;
        };

        // Preview, not the bubbling event, so the item under the pointer is
        // resolved before the host's own view reacts to the click.
        host.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e) =>
            {
                if (e.ClickCount != 2 || st.Actions.Open is null) return;
                var src = e.OriginalSource as DependencyObject;
                // A double-click on a nested button, text box, scrollbar or similar belongs to
                // that control, not to an open of the row.
                if (IsInsideControl(host, src)) return;
                if (ItemAt(host, src, out var _) is null) return;
                // Deferred: the open re-reads the selection when it runs, so it acts
                // on the selection current at that point.
                host.Dispatcher.BeginInvoke(
                    () => Invoke(host, FlowItemAction.Open),
                    System.Windows.Threading.DispatcherPriority.Input);
            }),
            handledEventsToo: true); // an inner row/field handling it must not swallow the command

        if (actions.BuildMenu is not null)
            EnsureMenu(host, st);
    }

    // ---- policy (pure, host-agnostic) ---------------------------------------------

    internal static FlowItemAction KeyAction(FlowItemActions actions, Key key, ModifierKeys mods, bool inTextInput)
    {
        var action = FlowItemKeyRouter.Route(key, mods, inTextInput);
        return actions.KeysOff.Contains(action) ? FlowItemAction.None : action;
    }

    private static void EnsureMenu(FrameworkElement host, State st)
    {
        // The right-button handler and menu service are hooked at most once per host. Swapping
        // actions later only changes what the existing hooks read from st.Actions.
        if (st.MenuHooked) return;
        st.MenuHooked = true;
        host.AddHandler(
            UIElement.PreviewMouseRightButtonDownEvent,
            // preview, like the open path above: which item/empty the menu sees
            // is decided before the host's view reacts to the right-button
            new MouseButtonEventHandler((_, e) =>
            {
                // Recorded for a host that is not an ItemsControl. The menu callback consumes it
                // once, so a later menu opened by keyboard does not reuse a stale click.
                st.RightSeen = true;
                st.RightItem = ItemAt(host, e.OriginalSource as DependencyObject, out var _);
                st.RightEmpty = st.RightItem is null;
            }),
            handledEventsToo: true);
        // ItemsControl host: the service tells which item the click landed on.
        // Other hosts: the item recorded on right-button down, or else the
        // selection surface's focused item.
        FlowContextMenuService.Attach(host, (b, listItem) =>
        {
            if (st.Actions.BuildMenu is not { } build) return;
            object? item;
            bool empty;
            if (host is ItemsControl)
            {
                item = listItem;
                empty = listItem is null;
            }
            else if (st.RightSeen)
            {
                item = st.RightItem;
                empty = st.RightEmpty;
            }
            else
            {
                var surface = FlowSelectionSurface.Get(host);
                item = surface?.FocusedItem;
                empty = item is null;
            }
            // Reset on every build so only the right-click that opened this menu is honoured.
            st.RightSeen = false; // consumed
            build(b, MenuContext(host, item, empty, b));
        });
    }

    /// <summary>The context a menu is about to build, in menu terms.
    /// Right-clicking an item that is already selected preserves the multi-selection
    /// (the stock convention); right-clicking anything else retargets the menu to
    /// that single item. <paramref name="builder"/> receives that same count for its
    /// item-scope rules.</summary>
    internal static FlowItemMenuContext MenuContext(
        FrameworkElement host, object? item, bool empty, FlowContextMenuBuilder? builder = null)
    {
        var selection = SelectionOf(host);
        // A right-click on an unselected item retargets to that item alone. On an already selected
        // item the whole selection is kept.
        if (!empty && item is not null && !selection.Contains(item))
            selection = [item];
        if (builder is not null)
            builder.SelectionCount = empty ? 0 : Math.Max(1, selection.Count);
        return new FlowItemMenuContext(item, empty ? [] : selection, empty);
    }

    /// <summary>Invoke a command on the host's current selection; the proven path for
    /// tests (no menu popup, no hit-testing). Returns false when the host advertised
    /// no handler for that action.</summary>
    public static bool Invoke(FrameworkElement host, FlowItemAction action)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (host.GetValue(StateProperty) is not State st) return false;
        var a = st.Actions;
        IReadOnlyList<object> Sel() => SelectionOf(host);
        switch (action)
        {
            case FlowItemAction.Open when a.Open is not null:
                return Run(Sel(), a.Open);
            case FlowItemAction.Delete when a.Delete is not null:
                return Run(Sel(), a.Delete);
            case FlowItemAction.Copy when a.Copy is not null:
                return Run(Sel(), a.Copy);
            case FlowItemAction.Cut when a.Cut is not null:
                return Run(Sel(), a.Cut);
            case FlowItemAction.Paste when a.Paste is not null:
                a.Paste();
                return true;
            case FlowItemAction.Refresh when a.Refresh is not null:
                a.Refresh();
                return true;
            case FlowItemAction.Find when a.Find is not null:
                a.Find();
                return true;
            case FlowItemAction.Rename when a.Rename is not null:
            {
                // single-item only: a rename invites a name to type, and a batch has no
                // one name.
                var sel = Sel();
                // Rename acts on one item: focus wins, otherwise the first selected item in order.
                // With neither there is nothing to rename, so it returns false.
                var item = FocusedItem(host) ?? (sel.Count > 0 ? sel[0] : null);
                if (item is null) return false;
                a.Rename(item, ContainerOf(host, item));
                return true;
            }
            case FlowItemAction.SelectAll:
                return SelectAll(host);
            case FlowItemAction.ClearSelection:
                return ClearSelection(host);
            default:
                return false;
        }
    }

    private static bool Run(IReadOnlyList<object> sel, Action<IReadOnlyList<object>> act)
    {
        // An empty selection means the action was not performed, so the key event stays unhandled.
        if (sel.Count == 0) return false;
        act(sel);
        return true;
    }

    /// <summary>The host's current multi-selection in item order: the actions' own
    /// selection source, the surface host's real model, or a stock control's native
    /// selection in display order.</summary>
    public static IReadOnlyList<object> SelectionOf(FrameworkElement host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (host.GetValue(StateProperty) is State st)
            if (st.Actions is { Selection: { } sel }) return sel();
        switch (host)
        {
            case Panel pnl when FlowSelectionSurface.Get(pnl) is { } surface:
                return surface.SelectedItems.Cast<object>().ToList();
            case ListBox lb:
                return Ordered(lb, lb.SelectedItems);
            case MultiSelector ms:
                return Ordered(ms, ms.SelectedItems);
            case Selector { SelectedItem: not null } sel2:
                return [sel2.SelectedItem!];
            case TreeView { SelectedItem: not null } tv:
                return [tv.SelectedItem!];
        }
        return [];
    }

    /// <summary>
    /// Native SelectedItems is in selection order. Sorting by index in Items gives display order,
    /// so selecting rows 5 then 2 yields [2, 5]. Items not found get index -1 and sort first.
    /// </summary>
    private static List<object> Ordered(ItemsControl ic, System.Collections.IList sel)
        => sel.Cast<object>().Select(o => (o, i: ic.Items.IndexOf(o)))
              .OrderBy(t => t.i).Select(t => t.o).ToList();

    /// <summary>The item behind focus: the surface's focused item wins; an
    /// ItemsControl host falls back to the item whose container holds keyboard
    /// focus, provided it is part of the selection (or nothing is selected).
    /// Otherwise null rather than an arbitrary first item.</summary>
    private static object? FocusedItem(FrameworkElement host)
    {
        if (host is Panel pnl && FlowSelectionSurface.Get(pnl) is { } surface)
            return surface.FocusedItem;
        if (host is ItemsControl ic
            && Keyboard.FocusedElement is DependencyObject focus
            && FlowContextMenuService.TryGetItemAt(ic, focus, out _, out var hitItem))
        {
            var sel = SelectionOf(host);
            // The focused container counts only if it is part of the selection, or nothing is
            // selected, so rename never jumps to an unrelated focused row.
            if (sel.Count == 0 || sel.Contains(hitItem!))
                return hitItem;
        }
        return null;
    }

    /// <summary>
    /// On a Panel host the items are the child elements themselves. On an ItemsControl the
    /// generated container is looked up, and it can be null when virtualized.
    /// </summary>
    private static FrameworkElement? ContainerOf(FrameworkElement host, object item)
        => host is Panel
            ? item as FrameworkElement
            : host is ItemsControl ic ? ic.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement
            : null;

    private static object? ItemAt(FrameworkElement host, DependencyObject? src, out FrameworkElement? container)
    {
        container = null;
        if (host is Panel pnl && FlowSelectionSurface.Get(pnl) is { } surface)
        {
            container = surface.ItemFromSource(src);
            return container;
        }
        if (host is ItemsControl ic
            && FlowContextMenuService.TryGetItemAt(ic, src, out container, out var item))
            return item;
        return null;
    }

    /// <summary>True when the gesture originates inside a nested control that owns its
    /// own interaction rather than the list itself.</summary>
    private static bool IsInsideControl(FrameworkElement host, DependencyObject? src)
    {
        for (var e = src; e is not null && !ReferenceEquals(e, host); e = FlowVisualTree.GetParent(e))
            if (e is ButtonBase or TextBoxBase or PasswordBox or ScrollBar or Thumb or ComboBox)
                return true;
        return false;
    }

    private static bool SelectAll(FrameworkElement host)
    {
        switch (host)
        {
            case Panel pnl when FlowSelectionSurface.Get(pnl) is { } surface:
                ; surface.SelectAll(); return true;
            // A single-select ListBox cannot select all, so it falls through and returns false.
            case ListBox { SelectionMode: not SelectionMode.Single } lb:
                ; lb.SelectAll(); return true;
            // A single-select DataGrid cannot select all either, so it returns false.
            case DataGrid { SelectionMode: DataGridSelectionMode.Single }:
                return false;
            case MultiSelector ms: // DataGrid
                ; ms.SelectAll(); return true;
        }
        return false;
    }

    private static bool ClearSelection(FrameworkElement host)
    {
        switch (host)
        {
            // Each case returns true only when something was actually cleared. Otherwise Escape
            // stays unhandled for outer handlers.
            case Panel pnl when FlowSelectionSurface.Get(pnl) is { } surface and { SelectedCount: > 0 }:
                ; surface.Clear(); return true;
            case ListBox { SelectedItems.Count: > 0 } lb:
                ; lb.SelectedItems.Clear(); return true;
            case MultiSelector { SelectedItems.Count: > 0 } ms:
                ; ms.SelectedItems.Clear(); return true;
        }
        return false;
    }
}

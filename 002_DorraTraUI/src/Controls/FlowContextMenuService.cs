/*
 * Attaches a context menu to a WPF element that is rebuilt on every opening, and works out which
 * item of an items control the menu is for. Attach keeps per-host State in an attached property.
 * For items controls, the right-button press records the clicked container and item and selects
 * it. ContextMenuOpening then takes the item from that record, from keyboard focus or from the
 * selection, runs the stored build callback and fills the host's menu. TryGetItemAt and Parent do
 * the tree walk that both paths share.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DorraTra.Core.Logging;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

public static class FlowContextMenuService
{
	/// <summary>
	/// Per-host data shared by the press and opening handlers; RightDownSeen marks that a right
	/// press came before the opening and that its result sits in the other two fields.
	/// </summary>
	private sealed class State
	{
		public Action<FlowContextMenuBuilder, object?> Build = (_, _) => { };
		public bool RightDownSeen;
		public FrameworkElement? RightDownContainer;
		public object? RightDownItem;
	}

	private static readonly DependencyProperty StateProperty =
		DependencyProperty.RegisterAttached(
			"FlowContextMenuState", typeof(State), typeof(FlowContextMenuService));

	public static void Attach(
		FrameworkElement host,
		Action<FlowContextMenuBuilder, object?> build)
	{
		ArgumentNullException.ThrowIfNull(host);
		ArgumentNullException.ThrowIfNull(build);

		// A repeat Attach on the same host only swaps the callback and returns before any handler
		// is hooked, so handlers are not added twice.
		if (host.GetValue(StateProperty) is State existing)
		{
			existing.Build = build;
			return;
		}

		var state = new State { Build = build };
		host.SetValue(StateProperty, state);

		// A menu already on the host is kept, and it is the one OnOpening fills.
		if (host.ContextMenu == null)
			host.ContextMenu = new FlowContextMenu();

		if (host is ItemsControl ic)
		{
			// The tunnelling press runs before the menu opens, so the item under the pointer is
			// known and selected first; the fields are cleared beforehand so a miss records no
			// item.
			ic.PreviewMouseRightButtonDown += (_, e) =>
			{
				state.RightDownSeen = true;
				state.RightDownContainer = null;
				state.RightDownItem = null;

				if (TryGetItemAt(ic, e.OriginalSource as DependencyObject,
						out var container, out var item))
				{
					state.RightDownContainer = container;
					state.RightDownItem = item;
					SelectForContextMenu(ic, container);
				}
			};
		}

		host.ContextMenuOpening += (_, e) => OnOpening(host, state, e);
	}

	/// <summary>
	/// Selection-only variant: a right press selects the item under the pointer and builds no menu.
	/// </summary>
	public static void HookSelectOnRightClick(ItemsControl host)
	{
		ArgumentNullException.ThrowIfNull(host);
		host.PreviewMouseRightButtonDown += (_, e) =>
		{
			if (TryGetItemAt(host, e.OriginalSource as DependencyObject,
					out var container, out _))
			{
				SelectForContextMenu(host, container);
			}
		};
	}

	/// <summary>
	/// Walks up from source towards host and stops at the first element that is an item container
	/// owned by host; with a TreeView host any TreeViewItem counts, so nested levels match.
	/// Example: a right click on a TextBlock inside a ListBoxItem climbs to the ListBoxItem, whose
	/// owner is the ListBox host, and returns its bound object.
	/// </summary>
	public static bool TryGetItemAt(
		ItemsControl host,
		DependencyObject? source,
		out FrameworkElement? container,
		out object? item)
	{
		container = null;
		item = null;

		DependencyObject? current = source;
		while (current != null && !ReferenceEquals(current, host))
		{
			if (current is FrameworkElement fe)
			{
				ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(fe);
				if (owner != null
					&& (ReferenceEquals(owner, host)
						|| (fe is TreeViewItem && host is TreeView)))
				{
					container = fe;
					item = owner.ItemContainerGenerator.ItemFromContainer(fe);
					// ItemFromContainer gives UnsetValue when the generator does not know the
					// container, so the DataContext is used instead.
					if (item == DependencyProperty.UnsetValue)
						item = fe.DataContext;

					// The blank new-item placeholder row is not reported as an item.
					if (ReferenceEquals(
						item, System.Windows.Data.CollectionView.NewItemPlaceholder))
					{
						container = null;
						item = null;
						return false;
					}

					return true;
				}
			}

			current = Parent(current);
		}

		return false;
	}

	public static object? ItemAt(ItemsControl host, DependencyObject? source)
		=> TryGetItemAt(host, source, out _, out var item) ? item : null;

	internal static void SelectForContextMenu(
		ItemsControl host,
		FrameworkElement container)
	{
		switch (container)
		{
			// TreeView is not a Selector, so a tree item is selected through its own IsSelected.
			case TreeViewItem tvi:
				if (!tvi.IsSelected)
					tvi.IsSelected = true;
				tvi.Focus();
				return;

			case DataGridRow row when host is DataGrid grid:
				// In row selection modes the clicked row replaces the selection only if it is not
				// already selected, so a right click inside a multi-row selection keeps it; in
				// cell mode only focus moves.
				if (grid.SelectionUnit != DataGridSelectionUnit.Cell)
				{
					if (!row.IsSelected)
						grid.SelectedItem = row.Item;
					grid.Focus();
				}
				else
				{
					grid.Focus();
				}

				return;

			default:
				// Other Selectors select the item the same way; an items control that is not a
				// Selector is left unchanged.
				if (host is Selector sel)
				{
					if (!Selector.GetIsSelected(container))
					{
						object? item =
							sel.ItemContainerGenerator.ItemFromContainer(container);
						if (item != DependencyProperty.UnsetValue)
							sel.SelectedItem = item;
					}

					if (container.Focusable)
						container.Focus();
					else
						sel.Focus();
				}

				return;
		}
	}

	private static void OnOpening(
		FrameworkElement host,
		State state,
		ContextMenuEventArgs e)
	{
		DependencyObject? cursor = e.OriginalSource as DependencyObject;
		// If an element between the source and the host has its own ContextMenu, that menu is left
		// to open and nothing here runs.
		while (cursor != null && !ReferenceEquals(cursor, host))
		{
			if (cursor is FrameworkElement fe && fe.ContextMenu != null)
				return;
			cursor = Parent(cursor);
		}

		if (host.ContextMenu is not { } menu)
			return;

		// The code treats both cursor coordinates being negative as an opening from the keyboard.
		bool keyboard = e.CursorLeft < 0 && e.CursorTop < 0;

		FrameworkElement? container = null;
		object? item = null;
		if (host is ItemsControl ic)
		{
			// Keyboard: the focused item, else the selected one. Mouse: the item recorded on the
			// right press, else a hit test of the original source.
			if (keyboard)
			{
				if (!TryGetItemAt(ic, Keyboard.FocusedElement as DependencyObject,
						out container, out item))
				{
					SelectedContainer(ic, out container, out item);
				}
			}
			else if (state.RightDownSeen)
			{
				container = state.RightDownContainer;
				item = state.RightDownItem;
			}
			else
			{
				TryGetItemAt(ic, e.OriginalSource as DependencyObject,
					out container, out item);
			}
		}

		// Cleared on every opening that gets this far, so a later opening does not reuse an old
		// press.
		state.RightDownSeen = false;

		var builder = new FlowContextMenuBuilder();
		try
		{
			state.Build(builder, item);
		}
		catch (Exception ex)
		{
			DiagLog.Error("FlowContextMenu", "build failed: " + ex);
			e.Handled = true;
			return;
		}

		// With nothing built, Handled cancels the opening.
		if (builder.IsEmpty)
		{
			e.Handled = true;
			return;
		}

		builder.FillInto(menu);

		// On a keyboard opening with a visible container, the menu is placed below that container,
		// 8 units to the right, and opened here; Handled keeps WPF from also opening it.
		if (keyboard && container != null && container.IsVisible)
		{
			e.Handled = true;
			menu.Placement = PlacementMode.Bottom;
			menu.PlacementTarget = container;
			menu.HorizontalOffset = 8;
			menu.VerticalOffset = 0;
			menu.IsOpen = true;
		}
		else
		{
			// Mouse openings go to the pointer and drop any PlacementTarget left by an earlier
			// keyboard opening.
			menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
			menu.HorizontalOffset = 0;
			menu.VerticalOffset = 0;
			menu.ClearValue(ContextMenu.PlacementTargetProperty);
		}
	}

	/// <summary>
	/// Fallback to the current selection; TreeView needs its own case because it is not a Selector.
	/// </summary>
	private static void SelectedContainer(
		ItemsControl ic,
		out FrameworkElement? container,
		out object? item)
	{
		container = null;
		item = null;

		switch (ic)
		{
			case TreeView tv when tv.SelectedItem != null:
				item = tv.SelectedItem;
				// SelectedItem is itself the TreeViewItem when items are added directly; otherwise
				// the container is searched for.
				container = item as TreeViewItem ?? FindTreeViewItem(tv, item);
				break;

			case Selector sel when sel.SelectedItem != null:
				item = sel.SelectedItem;
				container = sel.ItemContainerGenerator.ContainerFromItem(item)
					as FrameworkElement;
				break;
		}
	}

	/// <summary>
	/// Depth-first search through generated containers that enters only expanded TreeViewItems;
	/// returns null when none matches.
	/// </summary>
	private static TreeViewItem? FindTreeViewItem(ItemsControl parent, object item)
	{
		if (parent.ItemContainerGenerator.ContainerFromItem(item)
			is TreeViewItem direct)
			return direct;

		foreach (object child in parent.Items)
		{
			if (parent.ItemContainerGenerator.ContainerFromItem(child)
					is not TreeViewItem tvi || !tvi.IsExpanded)
				continue;

			TreeViewItem? found = FindTreeViewItem(tvi, item);
			if (found != null)
				return found;
		}

		return null;
	}

	/// <summary>
	/// Prefers the visual parent and falls back to the logical one, which also covers elements that
	/// are not visuals and so have only a logical parent.
	/// </summary>
	private static DependencyObject? Parent(DependencyObject d)
		=> d is Visual or System.Windows.Media.Media3D.Visual3D
			? System.Windows.Media.VisualTreeHelper.GetParent(d)
				?? LogicalTreeHelper.GetParent(d)
			: LogicalTreeHelper.GetParent(d);
}

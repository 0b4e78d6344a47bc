using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Fluent composer for a <see cref="FlowContextMenu"/>: appends items grouped by
/// <see cref="FlowMenuGroup"/> and chains rules such as <see cref="SingleOnly"/> off the
/// most recently added item.
/// </summary>
/// <remarks>
/// The menu is built on demand by <see cref="Build"/>; the builder holds nothing but the
/// appended items.
/// </remarks>
public sealed class FlowContextMenuBuilder
{
    private readonly List<(FlowMenuGroup Group, int Order, Control Item)> _items = [];
    private int _order;

    /// <summary>How many rows are selected — drives <see cref="SingleOnly"/>. Default 1.</summary>
    public int SelectionCount { get; set; } = 1;

    public bool IsEmpty => _items.Count == 0;

    /// <summary>The most recently added <see cref="FlowMenuItem"/> (null if none yet).</summary>
    public FlowMenuItem? Last { get; private set; }

    /// <summary>
    /// Disables <see cref="Last"/> unless <see cref="SelectionCount"/> is exactly 1 — the
    /// "single selection only" rule. Returns the builder for chaining.
    /// </summary>
    public FlowContextMenuBuilder SingleOnly(string? reason = null)
    {
        // Does nothing when there is no item yet. When the rule passes, the item keeps its current
        // enabled state and is not re-enabled.
        if (Last is { } mi && !IsAllowedFor(SelectionCount, singleOnly: true))
        {
            ApplyEnabled(mi, enabled: false, disabledReason: reason
                ?? Strings.ContextMenu_SingleSelectionOnly, toolTip: null);
        }
        return this;
    }

    /// <summary>
    /// Static seam for call sites that already hold a standalone <see cref="MenuItem"/>:
    /// disables <paramref name="item"/> when <paramref name="selectionCount"/> is anything
    /// other than exactly 1 (values below 1 count as 1). Returns true when the item stays enabled.
    /// </summary>
    public static bool ApplySingleOnly(MenuItem? item, int selectionCount, string? reason = null)
    {
        // Clamping means a selection count of 0 or below is treated as one selection and leaves
        // the item enabled. A null item also returns true.
        if (item is null || IsAllowedFor(Math.Max(1, selectionCount), singleOnly: true))
        {
            return true;
        }
        item.IsEnabled = false;
        item.ToolTip = reason ?? Strings.ContextMenu_SingleSelectionOnly;
        ToolTipService.SetShowOnDisabled(item, true);
        return false;
    }

    /// <summary>Pure rule: exactly one selected row, or nothing to restrict.</summary>
    public static bool IsAllowedFor(int selectionCount, bool singleOnly)
        => !singleOnly || selectionCount == 1;

    /// <summary>Appends a group-tagged item. All other state is chainable off the result.</summary>
    public FlowContextMenuBuilder Item(
        FlowMenuGroup group,
        string header,
        Action? onClick,
        string? gesture = null,
        object? icon = null,
        bool enabled = true,
        string? disabledReason = null,
        string? toolTip = null)
    {
        FlowMenuItem mi = MakeItem(header, onClick, gesture, icon, enabled, disabledReason, toolTip);
        Add(group, mi);
        return this;
    }

    /// <summary>Appends a semibold item to the <see cref="FlowMenuGroup.Primary"/> group.</summary>
    public FlowContextMenuBuilder Primary(
        string header,
        Action? onClick,
        string? gesture = null,
        object? icon = null,
        bool enabled = true,
        string? disabledReason = null)
    {
        FlowMenuItem mi = MakeItem(header, onClick, gesture, icon, enabled, disabledReason, null);
        mi.FontWeight = System.Windows.FontWeights.SemiBold;
        Add(FlowMenuGroup.Primary, mi);
        return this;
    }

    /// <summary>Appends a destructive item to the <see cref="FlowMenuGroup.Danger"/> group (delete icon by default).</summary>
    public FlowContextMenuBuilder Danger(
        string header,
        Action? onClick,
        string? gesture = null,
        object? icon = null,
        bool enabled = true,
        string? disabledReason = null)
    {
        FlowMenuItem mi = MakeItem(header, onClick, gesture, icon ?? FlowCommandIcons.Delete, enabled, disabledReason, null);
        mi.IsDestructive = true;
        Add(FlowMenuGroup.Danger, mi);
        return this;
    }

    /// <summary>Appends a checkable toggle. <paramref name="onToggle"/> receives the new checked state.</summary>
    public FlowContextMenuBuilder Toggle(
        FlowMenuGroup group,
        string header,
        bool isChecked,
        Action<bool>? onToggle,
        bool enabled = true,
        string? disabledReason = null,
        string? gesture = null)
    {
        FlowMenuItem mi = new()
        {
            Header = header,
            IsCheckable = true,
            IsChecked = isChecked,
        };
        if (!string.IsNullOrEmpty(gesture))
        {
            mi.InputGestureText = gesture;
        }
        if (onToggle is not null)
        {
            // Reads IsChecked when the click happens, after WPF has toggled the checkable item, so
            // the callback receives the new state.
            void Handler(object _, RoutedEventArgs _2) => onToggle(mi.IsChecked);
            mi.Click += Handler;
        }
        // A toggle without a callback is always disabled, even when enabled is true.
        ApplyEnabled(mi, enabled && onToggle is not null, disabledReason, null);
        Add(group, mi);
        return this;
    }

    /// <summary>
    /// The shared copy-helper preset: one item that copies <paramref name="text"/> via
    /// <c>FlowClipboard.TrySetText</c>. The item is disabled (with
    /// <paramref name="disabledReason"/> as its tooltip) when there is no text to copy.
    /// </summary>
    public FlowContextMenuBuilder CopyText(
        string header,
        string? text,
        FlowMenuGroup group = FlowMenuGroup.Info,
        object? icon = null,
        string? disabledReason = null,
        string? gesture = null)
    {
        bool hasText = !string.IsNullOrEmpty(text);
        return Item(
            group,
            header,
            hasText ? () => FlowClipboard.TrySetText(text!) : null,
            gesture,
            icon ?? FlowCommandIcons.Copy,
            enabled: hasText,
            disabledReason: disabledReason,
            toolTip: null);
    }

    /// <summary>
    /// Appends a submenu whose children are built by the <paramref name="fill"/> delegate.
    /// When the delegate produces no children the item is disabled, with
    /// <paramref name="emptyReason"/> as its tooltip when given.
    /// </summary>
    public FlowContextMenuBuilder Submenu(
        FlowMenuGroup group,
        string header,
        Action<FlowContextMenuBuilder> fill,
        object? icon = null,
        string? emptyReason = null)
    {
        FlowContextMenuBuilder child = new();
        // Children are built and filled immediately, so the submenu is fixed when the parent menu
        // is built.
        fill(child);
        FlowMenuItem mi = new()
        {
            Header = header,
        };
        SetIcon(mi, icon);
        child.FillInto(mi);
        ApplyEnabled(mi, /* enabled: */ !child.IsEmpty, /* disabledReason: */ emptyReason, /* toolTip: */ null);
        Add(group, mi);
        return this;
    }

    /// <summary>Appends an already-constructed control (e.g. a consumer's own view-model-triggered item).</summary>
    public FlowContextMenuBuilder Add(FlowMenuGroup group, Control item)
    {
        // The running counter keeps insertion order as a stable tiebreak within a group when
        // FillInto sorts.
        _items.Add((group, _order++, item));
        if (item is FlowMenuItem fmi)
        {
            // Only FlowMenuItem updates Last. Adding another control type leaves SingleOnly
            // targeting the previous menu item.
            Last = fmi;
        }
        return this;
    }

    /// <summary>Materialises a fresh <see cref="FlowContextMenu"/>, group-ordered.</summary>
    public FlowContextMenu Build()
    {
        FlowContextMenu menu = new();
        FillInto(menu);
        return menu;
    }

    /// <summary>
    /// Rebuilds <paramref name="target"/> — a <see cref="FlowContextMenu"/> or a
    /// <see cref="FlowMenuItem"/> submenu: the target is cleared, then every appended
    /// item is added ordered by group and insertion order, with a separator between
    /// groups. An item still parented to another items control is detached first.
    /// </summary>
    public void FillInto(ItemsControl target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Clearing first makes repeated calls rebuild the menu rather than append duplicates.
        target.Items.Clear();
        FlowMenuGroup? previousGroup = null;
        // Groups are ordered by their enum value, not by the order they were first used. A
        // separator appears only between two non-empty groups, never at the start or end.
        foreach ((FlowMenuGroup group, int _, Control item) in _items
            .OrderBy(t => (int)t.Group)
            .ThenBy(t => t.Order))
        {
            if (previousGroup.HasValue && previousGroup.Value != group)
            {
                target.Items.Add(new FlowSeparator());
            }
            previousGroup = group;
            // A WPF element can have only one logical parent. Items reused from an earlier Build
            // are removed from that menu first, which empties the earlier menu.
            if (item.Parent is ItemsControl previousParent)
            {
                previousParent.Items.Remove(item);
            }
            target.Items.Add(item);
        }
    }

    // ── Internals ───────────────────────────────────────────────────────────

    private static FlowMenuItem MakeItem(
        string header,
        Action? onClick,
        string? gesture,
        object? icon,
        bool enabled,
        string? disabledReason,
        string? toolTip)
    {
        FlowMenuItem mi = new()
        {
            Header = header,
        };
        if (!string.IsNullOrEmpty(gesture))
        {
            mi.InputGestureText = gesture;
        }
        SetIcon(mi, icon);
        if (onClick is not null)
        {
            void Handler(object _, RoutedEventArgs _2) => onClick();
            mi.Click += Handler;
        }
        // An item with no click handler is always disabled, whatever enabled says.
        ApplyEnabled(mi, enabled && onClick is not null, disabledReason, toolTip);
        return mi;
    }

    private static void SetIcon(FlowMenuItem mi, object? icon)
    {
        switch (icon)
        {
            case Geometry geometry:
                mi.IconGeometry = geometry;
                break;
            // An empty key sets no icon, and other object types are ignored. A resource key is
            // looked up dynamically, so the icon follows theme changes.
            case string resourceKey when resourceKey.Length > 0:
                mi.SetResourceReference(FlowMenuItem.IconGeometryProperty, resourceKey);
                break;
        }
    }

    private static void ApplyEnabled(FlowMenuItem mi, bool enabled, string? disabledReason, string? toolTip)
    {
        mi.IsEnabled = enabled;
        // A disabled reason takes priority over the normal tooltip. ShowOnDisabled is needed
        // because WPF hides tooltips on disabled items by default.
        if (!enabled && !string.IsNullOrEmpty(disabledReason))
        {
            mi.ToolTip = disabledReason;
            ToolTipService.SetShowOnDisabled(mi, true);
        }
        else if (!string.IsNullOrEmpty(toolTip))
        {
            mi.ToolTip = toolTip;
        }
    }
}

using System;
using System.Collections.Generic;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// The selection a context menu acts on. Pure record (model-testable): the pressed item, the
/// selection the menu covers, and whether the press was on empty space.
/// </summary>
public sealed record FlowItemMenuContext(object? Item, IReadOnlyList<object?> Selection, bool IsEmptySpace)
{
    /// <summary>True when the menu acts on more than one item (never on empty space).</summary>
    public bool IsMulti => !IsEmptySpace && Selection.Count > 1;

    /// <summary>The items a per-item action receives: nothing on empty space.</summary>
    public IReadOnlyList<object?> Targets => IsEmptySpace
        ? Array.Empty<object?>()
        : Selection;
}

/// <summary>
/// The central action set the hosts share: open / delete / rename / refresh / find / clipboard,
/// plus the host's menu composition.
/// <see cref="KeysOff"/> lists actions whose keys are turned off.
/// </summary>
public sealed class FlowItemActions
{
    /// <summary>
    /// List-taking actions get Targets from the menu context; a null delegate means the host offers
    /// no such action.
    /// </summary>
    public Action<IReadOnlyList<object>>? Open { get; set; }
    public Action<IReadOnlyList<object>>? Delete { get; set; }
    /// <summary>
    /// Receives the item and the element to edit over, e.g. as the target for
    /// FlowInlineRename.Begin.
    /// </summary>
    public Action<object, System.Windows.FrameworkElement>? Rename { get; set; }
    public Action? Refresh { get; set; }
    public Action? Find { get; set; }
    public Action<IReadOnlyList<object>>? Copy { get; set; }
    public Action<IReadOnlyList<object>>? Cut { get; set; }
    public Action? Paste { get; set; }

    /// <summary>
    /// Host menu composition (additions / removals / replacement).
    /// </summary>
    public Action<FlowContextMenuBuilder, FlowItemMenuContext>? BuildMenu { get; set; }

    /// <summary>Current selection reader, resolved when the menu opens.</summary>
    public Func<IReadOnlyList<object>>? Selection { get; set; }

    /// <summary>
    /// Actions listed here lose their keyboard shortcut; the mutable set lets hosts add or remove
    /// entries after construction.
    /// </summary>
    public ISet<FlowItemAction> KeysOff { get; } = new HashSet<FlowItemAction>();
}

/*
 * Enumerations for flow behaviors: the axis used for insertion, actions on an item, and the
 * outcome of a rename.
 */
namespace DorraTra.UI.Behaviors;

public enum FlowInsertAxis { Auto, Vertical, Horizontal }

public enum FlowItemAction
{
    None,
    Open,
    Delete,
    Rename,
    Refresh,
    Find,
    Copy,
    Cut,
    Paste,
    SelectAll,
    ClearSelection,
    ContextMenu,
}

public enum FlowRenameOutcome { Commit, Unchanged, Invalid }

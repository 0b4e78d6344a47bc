using System;
using System.Collections.Generic;
using System.Windows;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// Callbacks and settings for drag-to-reorder in a flow host: single and
/// multi-item reorder, cross-host moves, external drops and the insertion axis.
/// </summary>
public sealed class FlowReorderHandler
{
    /// <summary>
    /// Called with two indices for a single-item reorder; the order of the two arguments is not
    /// fixed here.
    /// </summary>
    public Action<int, int>? Reorder { get; set; }
    /// <summary>
    /// Receives a list of indices for a multi-item reorder.
    /// </summary>
    public Action<IReadOnlyList<int>>? ReorderMany { get; set; }
    /// <summary>
    /// Multi-source cross-host move. Return true to commit the drop.
    /// </summary>
    public Func<FlowReorderDrop, bool>? MoveIn { get; set; }
    public Func<IDataObject, bool>? CanDropExternal { get; set; }
    public Action<IDataObject, int>? DropExternal { get; set; }
    /// <summary>
    /// Returning false keeps an item from being dragged.
    /// </summary>
    public Func<object, bool>? CanDrag { get; set; }
    /// <summary>
    /// Insertion axis for the drop preview.
    /// </summary>
    public FlowInsertAxis Axis { get; set; }
}

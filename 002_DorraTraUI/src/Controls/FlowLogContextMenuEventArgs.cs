using System;
using System.Collections.Generic;
using System.Windows;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Raised before the shared log surface's right-click menu opens, so the host can append its own
/// sections through the <see cref="Builder"/>.
/// </summary>
public sealed class FlowLogContextMenuEventArgs : EventArgs
{
    public FlowLogContextMenuEventArgs(FlowContextMenuBuilder builder, FlowLogEntry? entry,
        IReadOnlyList<FlowLogEntry> selected)
    {
        Builder = builder;
        Entry = entry;
        Selected = selected;
    }

    public FlowContextMenuBuilder Builder { get; }

    /// <summary>
    /// Entry can be null when the menu opens away from a row; Selected still carries the current
    /// selection.
    /// </summary>
    public FlowLogEntry? Entry { get; }

    public IReadOnlyList<FlowLogEntry> Selected { get; }
}

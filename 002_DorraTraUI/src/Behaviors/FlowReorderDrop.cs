using System.Collections.Generic;
using System.Windows;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// Describes a cross-host drop: the source and target hosts, the moved items,
/// their indices in the source and the insertion index in the target.
/// </summary>
public sealed record FlowReorderDrop(
    FrameworkElement Source,
    FrameworkElement Target,
    IReadOnlyList<object> Items,
    IReadOnlyList<int> SourceIndices,
    int InsertionIndex);

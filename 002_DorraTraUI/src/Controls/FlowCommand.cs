using System;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// One runnable entry in a command palette: an id, a display title and category, an optional
/// icon and keyboard-shortcut hint, and the action to invoke. Pure data plus a delegate.
/// </summary>
public sealed class FlowCommand
{
    /// <summary>
    /// Id and Title default to empty rather than null. No uniqueness or non-empty value is enforced
    /// here.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Category { get; init; }
    public Geometry? Icon { get; init; }
    public string? InputGestureText { get; init; }
    /// <summary>
    /// Invoke may be null, so callers must check it before running the command.
    /// </summary>
    public Action? Invoke { get; init; }
}

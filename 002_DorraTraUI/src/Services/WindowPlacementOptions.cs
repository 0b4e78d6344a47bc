using System;

namespace DorraTra.UI.Services;

/// <summary>
/// Per-window policy for restoring a saved window placement — what is allowed to come back, <i>if</i> a record exists.
/// </summary>
public sealed class WindowPlacementOptions
{
    /// <summary>Folder the record lives in.</summary>
    public string? StorageDirectory { get; init; }

    /// <summary>When it returns true, the saved placement is not restored.</summary>
    public Func<bool>? SkipRestore { get; init; }

    /// <summary>
    /// Whether to restore Topmost.
    /// </summary>
    public bool RememberTopmost { get; init; }

    /// <summary>Whether to restore maximized.</summary>
    public bool RememberMaximized { get; init; } = true;
}

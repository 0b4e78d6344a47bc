namespace DorraTra.UI.Controls;

/// <summary>One row of the shortcut list: the key text shown as a <see cref="FlowKbd"/> and what it does.</summary>
public sealed record FlowShortcut(string Keys, string Description);

/// <summary>A titled group of shortcuts, one grid in <see cref="FlowShortcutsDialog"/> and the settings shell.</summary>
public sealed record FlowShortcutSection(string Title, IReadOnlyList<FlowShortcut> Items);

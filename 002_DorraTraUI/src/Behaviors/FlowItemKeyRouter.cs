using System;
using System.Windows.Input;

namespace DorraTra.UI.Behaviors;

/// <summary>Pure per-item shortcut routing (no control types).</summary>
public static class FlowItemKeyRouter
{
    /// <summary>
    /// Map a keydown to the desktop per-item action. Keys without a
    /// mapping return <see cref="FlowItemAction.None"/>. While text input has
    /// focus only refresh and find are routed.
    /// </summary>
    public static FlowItemAction Route(Key key, ModifierKeys mods, bool inTextInput)
    {
        // Compare only shortcut modifiers: ctrl/alt/shift. CapsLock/Num/Scroll
        // toggles and Win must not defeat shortcut matching.
        const ModifierKeys shortcutMask =
            ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift;
        // Masking happens before every comparison below, so Ctrl+Win+C still maps to Copy.
        mods &= shortcutMask;

        // Each branch needs an exact modifier match, so Ctrl+Shift+C maps to nothing and not to
        // Copy.
        FlowItemAction action =
            key == Key.F5 && mods == ModifierKeys.None ? FlowItemAction.Refresh
            : key == Key.F && mods == ModifierKeys.Control ? FlowItemAction.Find
            : key == Key.Enter && mods == ModifierKeys.None ? FlowItemAction.Open
            : key == Key.Delete && mods == ModifierKeys.None ? FlowItemAction.Delete
            : key == Key.F2 && mods == ModifierKeys.None ? FlowItemAction.Rename
            : key == Key.C && mods == ModifierKeys.Control ? FlowItemAction.Copy
            : key == Key.Insert && mods == ModifierKeys.Control ? FlowItemAction.Copy
            : key == Key.X && mods == ModifierKeys.Control ? FlowItemAction.Cut
            : key == Key.V && mods == ModifierKeys.Control ? FlowItemAction.Paste
            : key == Key.Insert && mods == ModifierKeys.Shift ? FlowItemAction.Paste
            : key == Key.A && mods == ModifierKeys.Control ? FlowItemAction.SelectAll
            : key == Key.Escape && mods == ModifierKeys.None ? FlowItemAction.ClearSelection
            : key == Key.Apps && mods == ModifierKeys.None ? FlowItemAction.ContextMenu
            : key == Key.F10 && mods == ModifierKeys.Shift ? FlowItemAction.ContextMenu
            : FlowItemAction.None;

        // Text input keeps every shortcut except refresh and find.
        if (inTextInput
            && action is not (FlowItemAction.Refresh or FlowItemAction.Find))
        {
            // Text boxes keep their own Enter, Delete, and clipboard keys, so those are not taken
            // over as item actions.
            return FlowItemAction.None;
        }
        return action;
    }

    /// <summary>
    /// 解析 WPF 预处理键：ImeProcessed→ImeProcessedKey、System→SystemKey，
    /// 其余原样返回 Key。
    /// </summary>
    public static Key Resolve(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // With Alt held WPF reports Key.System, and while an IME is composing it reports
        // Key.ImeProcessed; the real key must be read from these properties before routing.
        return e.Key switch
        {
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.System => e.SystemKey,
            _ => e.Key,
        };
    }
}

/*
 * Lets windows open the settings view, optionally at one of the section ids declared below,
 * through a delegate that some other component registers. TryOpen calls that delegate and ignores
 * the delegate's own bool result. It returns false when nothing is registered or when the delegate
 * throws one of three caught exception types. AttachShortcut binds Ctrl+comma on a window to
 * TryOpen.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Services;

public static class FlowSettingsNavigator
{
    public const string About = "about";
    public const string Account = "account";
    public const string Update = "update";
    public const string Shortcuts = "shortcuts";
    public const string General = "general";
    public const string Ai = "ai";

    private static Func<Window?, string?, bool>? _open;

    public static bool IsRegistered => _open is not null;

    public static void Register(Func<Window?, string?, bool> open) =>
        _open = open ?? throw new ArgumentNullException(nameof(open));

    public static void Unregister() => _open = null;

    public static bool TryOpen(Window? owner, string? sectionId = null)
    {
        // Copying the field to a local keeps a concurrent Unregister, between the null check and
        // the call, from causing a null invocation.
        var open = _open;
        if (open is null) return false;
        try
        {
            open(owner, sectionId);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            DiagLog.Warn(nameof(FlowSettingsNavigator), "설정 열기 실패(" + (sectionId ?? "-") + "): " + ex.Message);
            return false;
        }
    }

    public const string ShortcutText = "Ctrl+,";

    public static void AttachShortcut(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Returning early when a Control+OemComma binding already exists keeps repeated calls from
        // stacking duplicate bindings.
        foreach (var b in window.InputBindings.OfType<KeyBinding>())
            if (b.Key == Key.OemComma && b.Modifiers == ModifierKeys.Control)
                return;
        window.InputBindings.Add(new KeyBinding(new Relay(() => TryOpen(window)), Key.OemComma, ModifierKeys.Control));
    }

    private sealed class Relay(Action run) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}

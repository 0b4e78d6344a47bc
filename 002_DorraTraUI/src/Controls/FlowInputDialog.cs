using System.Windows;
using DorraTra.UI.Views;

namespace DorraTra.UI.Controls;

/// <summary>Themed text and password prompts over <see cref="FlowInputDialogWindow"/>.</summary>
public static class FlowInputDialog
{
    /// <summary>Asks for a line of text; <c>null</c> on cancel/close.</summary>
    public static string? Prompt(string message, string? title = null, string? defaultValue = null,
        string? placeholder = null, Window? owner = null)
        => Show(message, title, defaultValue, placeholder, FlowInputMode.Text, owner);

    /// <summary>Asks for a password in a masked box; <c>null</c> on cancel/close.</summary>
    public static string? PromptPassword(string message, string? title = null, string? placeholder = null,
        Window? owner = null)
        => Show(message, title, null, placeholder, FlowInputMode.Password, owner);

    private static string? Show(string message, string? title, string? defaultValue, string? placeholder,
        FlowInputMode mode, Window? owner)
    {
        return FlowDialogHelpers.OnUiThread<string?>(() =>
        {
            var resolvedOwner = owner ?? FlowDialogHelpers.ResolveOwner();
            var win = new FlowInputDialogWindow(
                title ?? DorraTra.UI.Resources.Strings.Input,
                message ?? string.Empty,
                defaultValue,
                placeholder,
                mode)
            {
                Owner = resolvedOwner,
                WindowStartupLocation = resolvedOwner is null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner
            };

            FlowDialogOwner.PrepareOwnerless(win);
            win.ShowDialog();
            // Outcome is true only after a confirm; close and Esc give null like cancel.
            return win.Outcome == true ? win.InputText : null;
        }, owner);
    }
}

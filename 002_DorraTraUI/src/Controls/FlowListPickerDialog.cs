/*
 * Single-select pickers: PickIndex shows a FlowListPickerDialogWindow over the given lines and
 * returns its SelectedIndex, and Pick turns that index back into the chosen string. The window is
 * built inside the delegate passed to FlowDialogHelpers.OnUiThread, owned by the given owner or
 * the one ResolveOwner returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorraTra.UI.Views;

namespace DorraTra.UI.Controls;

/// <summary>Themed single-select picker (<see cref="FlowListBox"/>) with the shared Confirmation Flow strip.</summary>
public static partial class FlowListPickerDialog
{
    /// <summary>Pick an item by index; <c>null</c> on cancel/close.</summary>
    public static int? PickIndex(string message, IEnumerable<string>? items, string? title = null,
        int defaultIndex = 0, Window? owner = null, string? confirmText = null)
    {
        var lines = items?.ToList() ?? new List<string>();
        // With no items, null comes back and no window is shown.
        if (lines.Count == 0)
        {
            return null;
        }

        return FlowDialogHelpers.OnUiThread<int?>(() =>
        {
            var resolvedOwner = owner ?? FlowDialogHelpers.ResolveOwner();
            // The title falls back to Strings.Select_2; the window centers on its owner when one
            // resolves, otherwise on the screen.
            var win = new FlowListPickerDialogWindow(
                title ?? DorraTra.UI.Resources.Strings.Select_2,
                message ?? string.Empty,
                lines,
                defaultIndex,
                confirmText)
            {
                Owner = resolvedOwner,
                WindowStartupLocation = resolvedOwner is null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner
            };

            FlowDialogOwner.PrepareOwnerless(win);
            // ShowDialog returns bool?, so false and null both count as a cancel.
            if (win.ShowDialog() != true)
            {
                return null;
            }

            return win.SelectedIndex;
        }, owner);
    }

    /// <summary>Pick an item by display string; <c>null</c> on cancel/close.</summary>
    public static string? Pick(string message, IEnumerable<string>? items, string? title = null,
        int defaultIndex = 0, Window? owner = null)
    {
        var lines = items?.ToList() ?? new List<string>();
        var index = PickIndex(message, lines, title, defaultIndex, owner);
        // The bounds check turns a cancel or an index outside lines into null; with three lines,
        // index 3 returns null.
        return index is >= 0 && index.Value < lines.Count
            ? lines[index.Value]
            : null;
    }
}

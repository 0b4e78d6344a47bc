/*
 * Multi-select pickers over strings by index, strings by value, and typed items. The value and
 * typed overloads turn their input into display lines plus preselected indices, call
 * PickManyIndices, then map the returned indices back into their own list. PickManyIndices builds
 * a FlowListPickManyDialogWindow inside the delegate passed to FlowDialogHelpers.OnUiThread and
 * returns null when there are no items or the dialog does not close with true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorraTra.UI.Views;

namespace DorraTra.UI.Controls;

/// <summary>Themed multi-select picker with the shared Confirmation Flow strip.</summary>
public static partial class FlowListPickerDialog
{
    /// <summary>Multi-select by index; <c>null</c> on cancel/close.</summary>
    public static IReadOnlyList<int>? PickManyIndices(string? message, IEnumerable<string>? items, string? title = null,
        IEnumerable<int>? preselected = null, Window? owner = null, string? confirmText = null,
        bool allowEmpty = false)
    {
        var lines = items?.ToList() ?? new List<string>();
        // An empty list returns null without opening a window, even when allowEmpty is set, so the
        // caller sees the same result as a cancel.
        if (lines.Count == 0)
        {
            return null;
        }

        // Preselection is materialized here, before the delegate runs, so the lazy index queries
        // built by the overloads below are evaluated at this point.
        var pre = preselected?.ToList();
        return FlowDialogHelpers.OnUiThread(() =>
        {
            var resolvedOwner = owner ?? FlowDialogHelpers.ResolveOwner();
            var win = new FlowListPickManyDialogWindow(
                title ?? DorraTra.UI.Resources.Strings.Select_2,
                message ?? string.Empty,
                lines,
                pre,
                confirmText,
                allowEmpty)
            {
                Owner = resolvedOwner,
                WindowStartupLocation = resolvedOwner is null
                    ? WindowStartupLocation.CenterScreen
                    : WindowStartupLocation.CenterOwner
            };

            FlowDialogOwner.PrepareOwnerless(win);
            // ShowDialog returns bool?, so both false and null count as a cancel.
            if (win.ShowDialog() != true)
            {
                return null;
            }

            return win.SelectedIndices;
        }, owner);
    }

    /// <summary>Multi-select by string value; <c>null</c> on cancel/close.</summary>
    public static IReadOnlyList<string>? PickMany(string? message, IEnumerable<string>? items,
        string? title = null, IEnumerable<string>? preselected = null, Window? owner = null, string? confirmText = null,
        bool allowEmpty = false)
    {
        var lines = items?.ToList() ?? new List<string>();
        // Preselection matches by value: with items a, b, a and preselected a, indices 0 and 2
        // both start checked; values missing from items are ignored.
        var preSet = preselected is null ? null : new HashSet<string>(preselected);
        var preIndices = preSet is null
            ? null
            : Enumerable.Range(0, lines.Count).Where(i => preSet.Contains(lines[i]));

        var indices = PickManyIndices(message, lines, title, preIndices, owner, confirmText, allowEmpty);
        if (indices is null)
        {
            return null;
        }

        // Indices map back into lines, so a repeated string comes back once for each selected
        // position.
        return indices.Select(i => lines[i]).ToList();
    }

    /// <summary>Themed multi-select for typed collections (display mapped through <paramref name="displaySelector"/>).</summary>
    public static IReadOnlyList<T>? PickMany<T>(string? message, IEnumerable<T>? items,
        Func<T, string> displaySelector, string? title = null, Func<T, bool>? isPreselected = null, Window? owner = null,
        string? confirmText = null, bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(displaySelector);
        var source = items?.ToList() ?? new List<T>();
        // Display text is computed once per item before the dialog opens; source keeps the
        // original objects, so the result holds those objects and not their strings.
        var lines = source.Select(displaySelector).ToList();
        var preIndices = isPreselected is null
            ? null
            : Enumerable.Range(0, source.Count).Where(i => isPreselected(source[i]));

        var indices = PickManyIndices(message, lines, title, preIndices, owner, confirmText, allowEmpty);
        if (indices is null)
        {
            return null;
        }

        return indices.Select(i => source[i]).ToList();
    }
}

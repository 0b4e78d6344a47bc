/*
 * Typed single-select that maps each item through displaySelector, lets the string PickIndex
 * choose, and returns the chosen original item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorraTra.UI.Views;

namespace DorraTra.UI.Controls;

/// <summary>Themed single-select for typed collections (display mapped through a selector).</summary>
public static partial class FlowListPickerDialog
{
    /// <summary>Themed single-select for typed collections.</summary>
    public static T? Pick<T>(string message, IEnumerable<T>? items, Func<T, string> displaySelector,
        string? title = null, int defaultIndex = 0, Window? owner = null)
    {
        ArgumentNullException.ThrowIfNull(displaySelector);
        var source = items?.ToList() ?? new List<T>();
        var lines = source.Select(displaySelector).ToList();
        var index = PickIndex(message, lines, title, defaultIndex, owner);
        // A null or out-of-range index yields default, which is null for reference types but 0 for
        // int.
        return index is >= 0 && index.Value < source.Count
            ? source[index.Value]
            : default;
    }
}

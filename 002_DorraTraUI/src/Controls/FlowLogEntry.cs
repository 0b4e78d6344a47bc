using System;
using System.Globalization;
using System.Windows.Media;
using DorraTra.Core.Time;

namespace DorraTra.UI.Controls;

/// <summary>One log line rendered with a category chip and a tinted row.</summary>
public sealed class FlowLogEntry
{
    public FlowLogEntry()
    {
    }

    public FlowLogEntry(FlowLogLevel level, string category, string message)
    {
        Level = level;
        Category = category;
        Message = message;
    }

    /// <summary>
    /// Defaults to the creation time, so an entry built without a Timestamp shows when the object
    /// was made, not when the event happened.
    /// </summary>
    public DateTime Timestamp { get; init; } = KstClock.Now;

    public FlowLogLevel Level { get; init; } = FlowLogLevel.Info;

    public string Category { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    // Opacities of the row's background wash and foreground ink.
    public double RowBackgroundOpacity { get; init; } = 1.0;

    public double RowForegroundOpacity { get; init; } = 1.0;

    /// <summary>Category chip marker brush.</summary>
    public Brush? CategoryBrush { get; init; }

    /// <summary>Row background — the level-tinted surface the line sits on.</summary>
    public Brush? RowBackground { get; init; }

    /// <summary>Explicit row foreground override — null means the theme's ambient body ink.</summary>
    public Brush? RowForeground { get; init; }

    /// <summary>Category chip text colour.</summary>
    public Brush? CategoryForeground { get; init; }

    /// <summary>
    /// Invariant culture keeps a 24-hour clock and ASCII digits whatever the UI language; the date
    /// is dropped.
    /// </summary>
    public string TimeStr => Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}

using System.Windows;
using DorraTra.Platform.Settings;

namespace DorraTra.UI.Controls;

/// <summary>A single timed dialog request.</summary>
public sealed class TimedConfirmRequest
{
    /// <summary>
    /// Null messages become empty, so Message is never null.
    /// </summary>
    public TimedConfirmRequest(string message) => Message = message ?? string.Empty;

    public string Message { get; }

    public string? Title { get; init; }

    public TimedConfirmKind Kind { get; init; }

    public FlowDialogButtons Buttons { get; init; } = FlowDialogButtons.YesNo;

    public FlowMessageBoxIcon? Icon { get; init; }

    public bool IsDestructive { get; init; }

    public Window? Owner { get; init; }

    /// <summary>Overrides the per-kind timeout from settings. Null uses the configured value.</summary>
    public int? DefaultSeconds { get; init; }

    /// <summary>Overrides the per-kind default button from settings. Null uses the configured value.</summary>
    public TimedConfirmChoice? DefaultChoice { get; init; }

    /// <summary>
    /// The choice used when no dialog window can be opened at all.
    /// </summary>
    public TimedConfirmChoice NoScreenChoice { get; init; }

    /// <summary>Caller-provided labels that replace Yes/No.</summary>
    public string? YesText { get; init; }

    public string? NoText { get; init; }

    /// <summary>Diagnostic source name of the request.</summary>
    public string? Source { get; init; }

    /// <summary>
    /// Stable per-prompt key used to persist a "don't ask again" decision.
    /// </summary>
    public string? DontAskAgainKey { get; init; }

    /// <summary>
    /// Cancels the wait for the dialog.
    /// </summary>
    public CancellationToken CancellationToken { get; init; }
}

/// <summary>Resolved result of a timed dialog.</summary>
public readonly record struct TimedConfirmOutcome(
    FlowDialogResult Result,
    bool AutoSelected,
    TimedConfirmReason Reason,
    TimedConfirmKind Kind)
{
    /// <summary>True when the resolved result is a confirmation (Yes or OK).</summary>
    public bool IsYes => Result is FlowDialogResult.Yes or FlowDialogResult.Ok;
}

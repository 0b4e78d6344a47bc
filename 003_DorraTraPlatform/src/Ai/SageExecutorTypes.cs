/*
 * Holds the data shapes around Sage calls: a typed wrapper over a raw SageResult, the progress
 * snapshots SageExecutor reports while a call runs, and request and result records for image
 * generation and transcription.
 */
namespace DorraTra.Platform.Ai;

/// <summary>
/// Ok needs both a successful raw call and a non-null Value, so a successful call yielding null
/// still reads as not Ok.
/// </summary>
public sealed record SageResult<T>(SageResult Raw, T Value)
{
    /// <summary>
    /// UI HANDOFF: always gate UI use on Ok.
    /// </summary>
    public bool Ok => Raw.Ok && Value is not null;
}

/// <summary>
/// Accumulated is the full text so far; Percent is null when unknown.
/// </summary>
public sealed record SageProgress(
    SageStage Stage,
    string Accumulated,
    SageRoute Route,
    int QueuePosition = 0,
    int? Percent = null);

public sealed class SageImageRequest
{
    public string Prompt { get; init; } = "";
    public string? Negative { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
    public long? Seed { get; init; }
    public int TimeoutSeconds { get; init; } = 600;
    public string CallerApp { get; init; } = "";

    public byte[]? SourcePng { get; init; }
    public byte[]? MaskPng { get; init; }
    public string Mode { get; init; } = "generate";                      // "generate" | "edit"
}

public sealed class SageTranscribeRequest
{
    public string WavPath { get; init; } = "";
    public string? Language { get; init; }
    public int TimeoutSeconds { get; init; } = 10800;
    public string CallerApp { get; init; } = "";
}

public sealed record SageTranscribeResult(bool Ok, string Srt, string Error, SageFailure Failure, double Seconds);

public sealed record SageImageResult(bool Ok, string FilePath, string Error, SageFailure Failure, SageRoute Route, double Seconds);

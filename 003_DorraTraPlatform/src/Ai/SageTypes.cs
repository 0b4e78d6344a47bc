/*
 * Defines the contract between callers and the FlowSage agent. SageRequest carries the prompt,
 * optional PNG images, the expected answer shape and the route and processing switches. SageResult
 * reports success or failure with the route taken and the elapsed time. SageAvailability
 * summarizes whether the agent can be used, and SageShape describes the answer format requested.
 */
namespace DorraTra.Platform.Ai;

// FlowSage 호출 계약.

// FlowSage 가용 상태 요약. UI 배지/AI기능 사용 가능 여부 판단용.
public enum SageAvailabilityState
{
    Unknown,
    Checking,
    NotInstalled,
    InstalledNotRunning,
    RunningApiOff,
    RunningReady,
    RunningModelMissing,
}

public sealed record SageAvailability(
    SageAvailabilityState State,
    bool PipeAvailable,
    bool ApiAvailable,
    string? ExePath,
    string? ModelName,
    bool Offline = false,
    string? SageVersion = null)
{
    /// <summary>
    /// Unknown, Checking and NotInstalled block asking. The other states allow it, including ones
    /// where the agent is not running or has no model.
    /// </summary>
    public bool CanAsk => State is SageAvailabilityState.RunningReady
        or SageAvailabilityState.InstalledNotRunning
        or SageAvailabilityState.RunningApiOff
        or SageAvailabilityState.RunningModelMissing;
}

// 답변 형태 계약.
public enum SageShapeKind
{
    Free,
    Choices,
    Schema,
    Number,
}

public sealed record SageShape(
    SageShapeKind Kind,
    IReadOnlyList<string>? Choices = null,
    string? SchemaJson = null,
    string? SchemaPromptHint = null)
{
    /// <summary>
    /// Shared single instances, since Free and Number carry no extra data.
    /// </summary>
    public static SageShape Free { get; } = new(SageShapeKind.Free);
    public static SageShape Number { get; } = new(SageShapeKind.Number);

    public static SageShape ForChoices(IReadOnlyList<string> choices) => new(SageShapeKind.Choices, Choices: choices);
    public static SageShape ForSchema(string schemaJson) => new(SageShapeKind.Schema, SchemaJson: schemaJson);
    public static SageShape ForSchema(string schemaJson, string promptHint)
        => new(SageShapeKind.Schema, SchemaJson: schemaJson, SchemaPromptHint: promptHint);

    /// <summary>
    /// Number, Choices and Schema all count as structured. Only Free does not.
    /// </summary>
    public bool IsStructured => Kind != SageShapeKind.Free;
}

// 호출 요청.
public sealed class SageRequest
{
    public string Prompt { get; init; } = "";
    public IReadOnlyList<byte[]>? ImagesPng { get; init; }
    public SageShape Shape { get; init; } = SageShape.Free;
    /// <summary>
    /// Defaults to three minutes.
    /// </summary>
    public int TimeoutSeconds { get; init; } = 180;
    public string CallerApp { get; init; } = "";
    public string TemplateId { get; init; } = "";
    public string? System { get; init; }
    /// <summary>
    /// All three routes are allowed by default, so a caller has to opt out of each one separately.
    /// </summary>
    public bool AllowPipe { get; init; } = true;
    public bool AllowApi { get; init; } = true;
    public bool AllowCli { get; init; } = true;
    public bool UseGate { get; init; } = true;
    public bool Redact { get; init; } = true;
    public bool AddLanguageRule { get; init; } = true;
    public double? Temperature { get; init; } = null;  // null=서버 기본
    public int? MaxTokens { get; init; } = null;      // null=서버 기본
}

// 호출 결과: Ok + Answer/Error.
public sealed record SageResult(
    bool Ok,
    string Answer,
    string Error,
    SageFailure Failure,
    SageRoute Route,
    string Via,
    double Seconds)
{
    public string? Model { get; init; }
    public System.Text.Json.Nodes.JsonNode? Data { get; init; }
    public int RedactedCount { get; init; }

    /// <summary>
    /// Failures always have Ok false and an empty Answer, and the elapsed time defaults to zero.
    /// </summary>
    public static SageResult Fail(SageFailure kind, string error, SageRoute route, string via, double seconds = 0)
        => new(false, "", error, kind, route, via, seconds);
}

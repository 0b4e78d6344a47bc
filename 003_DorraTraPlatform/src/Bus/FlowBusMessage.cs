using System.Text.Json;
using System.Text.Json.Serialization;
using DorraTra.Core.Contracts;

namespace DorraTra.Platform.Bus;

/// <summary>버스(v1) 한 줄 — ping·cmd·request·event·progress·result 가 같은 모양을 쓴다.</summary>
public sealed class FlowBusMessage
{
    [JsonPropertyName("v")] public int V { get; set; } = FlowBus.ProtocolVersion;
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("app")] public string? App { get; set; }
    [JsonPropertyName("command")] public string? Command { get; set; }
    [JsonPropertyName("params")] public Dictionary<string, string>? Params { get; set; }
    [JsonPropertyName("cmdId")] public string? CmdId { get; set; }
    [JsonPropertyName("percent")] public int? Percent { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; } = "";

    // result 줄만 싣는 칸(FlowResult 의 ok/code/reason/data).
    [JsonPropertyName("ok")] public bool? Ok { get; set; }
    [JsonPropertyName("code")] public int? Code { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("data")] public JsonElement? Data { get; set; }

    /// <summary>요청 <paramref name="id"/> 에 대한 result 줄.</summary>
    public static FlowBusMessage FromResult(string id, FlowResult result) => new()
    {
        Id = id,
        Kind = "result",
        Ok = result.Ok,
        Code = result.Code,
        Reason = result.Reason,
        Message = result.Message,
        Data = result.Data,
    };

    /// <summary>result 줄을 FlowResult 로 되돌린다(ok 가 없으면 실패, 코드가 없으면 1).</summary>
    public FlowResult ToResult()
    {
        var ok = Ok == true;
        var code = ok ? 0 : Code is { } c and not 0 ? c : MessageCode.Failed;
        return new FlowResult
        {
            Ok = ok,
            Code = code,
            Reason = string.IsNullOrWhiteSpace(Reason) ? FlowReasons.For(code) : Reason,
            Message = Message ?? "",
            Data = Data,
        };
    }
}

/// <summary>처리기에 넘기는 Station 명령 하나.</summary>
public sealed record FlowBusCommand(string Command, IReadOnlyDictionary<string, string>? Params, string CmdId, string? App);

/// <summary>버스 실패 코드 — 공용 <see cref="FlowCodes"/> 의 값을 쓴다.</summary>
public static class MessageCode
{
    public const int Failed = FlowCodes.Failed;
    public const int BadArgument = FlowCodes.Usage;
    public const int Timeout = FlowCodes.Timeout;
    public const int Unavailable = FlowCodes.NotRunning;
    public const int Cancelled = FlowCodes.Canceled;
    public const int Busy = FlowCodes.Busy;
    public const int Unsupported = FlowCodes.Unsupported;
    /// <summary>이미 받은 명령 — 사유 "duplicate" 와 함께 쓴다.</summary>
    public const int Duplicate = FlowCodes.Refused;
    public const int Forbidden = FlowCodes.Forbidden;
}

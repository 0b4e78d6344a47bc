using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorraTra.Core.Contracts;

/// <summary><c>--json result/v2</c> 의 단일 모양. 결과 JSON 이 필요한 곳은 이것 하나만 쓴다.</summary>
public sealed record FlowResult
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("code")] public int Code { get; init; }

    /// ok·error·canceled·login-required…
    [JsonPropertyName("reason")] public string Reason { get; init; } = FlowReasons.Ok;
    [JsonPropertyName("message")] public string Message { get; init; } = "";

    /// 구조화 결과(선택).
    [JsonPropertyName("data")] public JsonElement? Data { get; init; }

    /// <summary>
    /// Success always sets code 0 and reason ok, whatever the caller passes.
    /// </summary>
    public static FlowResult Success(string? message = null, JsonElement? data = null) =>
        new() { Ok = true, Code = 0, Reason = FlowReasons.Ok, Message = message ?? "", Data = data };

    /// <summary><paramref name="reason"/> 이 비었으면 사유는 그 코드의 표 값(<see cref="FlowReasons.For"/>). 코드 <c>0</c> 은 <c>1</c> 로 바꾼다.</summary>
    public static FlowResult Failure(string message, int code = 1, string? reason = null, JsonElement? data = null) =>
        new()
        {
            Ok = false,
            Code = code == 0 ? 1 : code,
            Reason = string.IsNullOrWhiteSpace(reason) ? FlowReasons.For(code == 0 ? 1 : code) : reason,
            Message = message ?? "",
            Data = data,
        };

    /// <summary>잔여 <c>bool</c> 반환을 감싸 쓸 때의 조각 — <c>false</c> 면 실패.</summary>
    public static FlowResult FromLegacy(bool success, string message) =>
        success ? Success(message) : Failure(message);

    /// <summary>임의 객체 → <see cref="JsonElement"/> — <c>null</c>·<c>Undefined</c> 는 <c>null</c>("data 없음").</summary>
    public static JsonElement? ToData(object? value, JsonSerializerOptions? options = null)
    {
        if (value is null) return null;
        if (value is JsonElement element)
            return element.ValueKind is not JsonValueKind.Undefined ? element.Clone() : null;
        // Serializing with the runtime type includes properties of derived types.
        return JsonSerializer.SerializeToElement(value, value.GetType(), options);
    }

    public static string DataToWire(JsonElement? data, int maxChars = 16 * 1024)
    {
        // Null, undefined and JSON null all go on the wire as an empty string.
        if (data is not { } element || element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return "";
        // 상한 초과면 "잘린 data" 대신 비운다.
        var raw = element.GetRawText();
        // The limit counts UTF-16 chars, not bytes; 16*1024 gives 16384.
        return raw.Length <= maxChars ? raw : "";
    }

    /// <summary><c>data</c> 에 실린 구조화 JSON 을 다시 <see cref="JsonElement"/> 로(없거나 깨졌으면 <c>null</c>).</summary>
    public static JsonElement? DataFromWire(string? wire)
    {
        if (string.IsNullOrWhiteSpace(wire)) return null;
        try
        {
            using var doc = JsonDocument.Parse(wire);
            // The clone is needed because the using statement disposes doc on return.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

using System.Text.Json;
using DorraTra.Core.Json;

namespace DorraTra.Core.Text;

/// <summary>DorraTra의 표준 JSON 직렬화 옵션 — 단일 정의(JsonOptions)로 위임.</summary>
public static class JsonDefaults
{
    /// <summary>
    /// Both properties return the shared JsonOptions instances, so changing them affects every
    /// caller.
    /// </summary>
    public static JsonSerializerOptions Readable => JsonOptions.Camel;
    public static JsonSerializerOptions Compact => JsonOptions.CamelCompact;
}

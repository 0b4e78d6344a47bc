using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorraTra.Core.Json;

/// <summary>
/// DorraTra 가 함께 쓰는 JSON 직렬화 옵션의 단일 정의. 각 속성은 늘 같은 인스턴스를 돌려준다 —
/// <see cref="IO.JsonFileStore{T}"/> 는 <see cref="PrettyCaseInsensitive"/> 를 참조로 비교한다.
/// </summary>
public static class JsonOptions
{
    /// <summary>들여 쓰고, 속성 이름은 대소문자를 가리지 않고 읽는다 — 파일 상자의 기본 서식.</summary>
    public static JsonSerializerOptions PrettyCaseInsensitive { get; } =
        new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>들여 쓴 서식(이름은 그대로).</summary>
    public static JsonSerializerOptions Pretty { get; } = new() { WriteIndented = true };

    /// <summary>웹 기본값(camelCase, 대소문자 무시, 숫자 문자열 허용) — 서버 응답 읽기.</summary>
    public static JsonSerializerOptions Web { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>camelCase, 들여 씀.</summary>
    public static JsonSerializerOptions Camel { get; } =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>camelCase, 한 줄.</summary>
    public static JsonSerializerOptions CamelCompact { get; } =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>공용 설정 파일을 쓸 때의 서식 — 사람이 열어 보는 파일이라 들여 쓴다.</summary>
    public static JsonSerializerOptions Settings => Pretty;

    /// <summary>공용 설정 파일을 <see cref="JsonNode"/> 로 읽을 때 — 키는 대소문자를 가리지 않는다.</summary>
    public static JsonNodeOptions SettingsDocument { get; } = new() { PropertyNameCaseInsensitive = true };
}

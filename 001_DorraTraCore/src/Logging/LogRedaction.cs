namespace DorraTra.Core.Logging;

/// <summary>
/// 로그 비밀(토큰·계정명) 마스킹.
///
/// 예외 메시지(<c>ex.Message</c>) 등에 비밀이 섞여 나갈 수 있어, 로그 줄을 쓰기 직전에 등록된
/// 마스커로 한 번 더 거른다.
/// </summary>
public static class LogRedaction
{
    /// <summary>등록된 마스커 — 없으면 원문을 그대로 쓴다.</summary>
    public static Func<string, string>? Redactor { get; set; }

    /// <summary>등록된 마스커로 text를 가린다. 마스커가 없거나 text가 비었으면 그대로 돌려준다.</summary>
    public static string Apply(string? text)
    {
        var redactor = Redactor;
        if (redactor is null || string.IsNullOrEmpty(text))
            return text!;
        try
        {
            // A redactor that returns null falls back to the unredacted text.
            return redactor(text) ?? text;
        }
        catch
        {
            // 로그 마스킹이 진단 자체를 막아서는 안 된다 — 실패 시 원문 보존.
            return text;
        }
    }

    /// <summary>null은 그대로 돌려주고, 나머지는 <see cref="Apply"/>로 가린다.</summary>
    public static string? ApplyOrNull(string? text) => text is null ? null : Apply(text);
}

using System.Linq;

namespace DorraTra.Core.Text;

/// <summary>
/// 자주 쓰는 문자열 확장 메서드 모음.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// 문자열을 최대 길이로 자르고 잘린 경우 생략부호(…)를 붙인다.
    /// NOTE: 입력이 null이면 빈 문자열을 돌려준다(예외 대신).
    /// </summary>
    public static string Truncate(this string? value, int maxLength, string ellipsis = "…")
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // A zero or negative maxLength gives an empty string with no ellipsis; otherwise the
        // result can be up to ellipsis.Length longer than maxLength.
        if (maxLength <= 0) return string.Empty;
        return value.Length <= maxLength
            ? value
            : value[..maxLength] + ellipsis;
    }

    /// <summary>
    /// 비밀값(API 키 등)을 로그/UI 용으로 마스킹한다 — 앞뒤 일부만 남기고 가운데를 maskChar로 대체.
    ///
    /// showStart: 앞에서 보여줄 글자 수, showEnd: 뒤에서 보여줄 글자 수(음수는 0).
    /// 전체 길이가 두 부분을 합친 것보다 작거나 같으면 전부 maskChar로 바꾼다(빈 문자열은
    /// 빈 문자열로 유지한다).
    /// </summary>
    public static string Redact(this string? value, int showStart = 2, int showEnd = 2, char maskChar = '•')
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (showStart < 0) showStart = 0;
        if (showEnd < 0) showEnd = 0;
        // Short values are fully masked, e.g. "abcd" with the 2/2 defaults becomes "••••", so no
        // characters are shown.
        if (value.Length <= showStart + showEnd) return new string(maskChar, value.Length);
        // For example, "sk-12345678" with 2/2 keeps "sk" and "78" and masks 7 characters.
        int maskedLength = value.Length - showStart - showEnd;
        return string.Concat(
            value.AsSpan(0, showStart),
            new string(maskChar, maskedLength),
            value.AsSpan(value.Length - showEnd));
    }

    /// <summary>
    /// 값이 비었으면 폴백을 돌려주는 단축 null 병합.
    /// </summary>
    public static string OrDefault(this string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// 슬러그화 — 소문자 + 글자·숫자만 남기고 그 외 문자는 하이픈(연속 하이픈은 하나로, 양끝 하이픈 제거).
    /// </summary>
    public static string ToSlug(this string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Non-ASCII letters such as Hangul are letters and are kept in the slug.
        string builder = new(value.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-')
            .ToArray());
        while (builder.Contains("--")) builder = builder.Replace("--", "-");
        return builder.Trim('-');
    }

    /// <summary>
    /// 첫 글자만 대문자로(나머지는 그대로).
    ///
    /// NOTE: 내장 ToTitleCase는 단어 단위로 고치므로 첫 글자 하나만 바꾸고 싶을 때 이 메서드를 쓴다.
    /// </summary>
    public static string CapitalizeFirst(this string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Uses the invariant culture, so the result does not depend on the current culture.
        char first = char.ToUpperInvariant(value[0]);
        return first + (value.Length > 1 ? value.Substring(1) : "");
    }

    /// <summary>
    /// 공백만 있는 문자열이면 null을 돌려준다.
    /// </summary>
    public static string? NullIfEmpty(this string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}

using System.Diagnostics;
using System.Globalization;

namespace DorraTra.Core.Text;

/// <summary>
/// DorraTra.Core 라이브러리의 표시문 창구 — 라이브러리는 호스트 문화권을 모르므로
/// 호스트가 Localizer(키→표시문)를 꽂아 준다. <b>우선순위</b>: ① <see cref="Localizer"/>가
/// 없으면 koreanDefault(<b>고정 한국어</b>) → ② <see cref="Localizer"/> 결과(키가 등록돼 있으면
/// 호스트 언어로 교체) → ③ 결과가 비었거나 키와 같거나 예외가 나면 koreanDefault로 폴백.
/// 키 명명: Core_영역_뜻.
/// </summary>
public static class LibraryText
{
    /// <summary>호스트가 꽂는 키→표시문 함수(null이면 koreanDefault 그대로).</summary>
    public static Func<string, string>? Localizer { get; set; }

    public static string Get(string key, string koreanDefault)
    {
        // Without a Localizer, the Korean default is returned without any lookup.
        if (Localizer is not { } fn) return koreanDefault;
        string d;
        try { d = fn(key); }
        catch (Exception ex) { Trace.WriteLine($"[LibraryText] {key}: {ex.GetType().Name}: {ex.Message}"); return koreanDefault; }
        // A translation that is empty or echoes the key counts as missing, so an unregistered key
        // falls back to Korean.
        return string.IsNullOrEmpty(d) || d == key ? koreanDefault : d;
    }

    /// <summary>서식(format) 버전 — 서식 자체도 카탈로그에서 온다.</summary>
    public static string Format(string key, string koreanDefaultFormat, params object?[] args)
    {
        string f = Get(key, koreanDefaultFormat);
        try { return string.Format(CultureInfo.CurrentCulture, f, args); }
        catch (FormatException ex)
        {
            // 번역 서식의 자리표시자가 인자와 맞지 않으면 기본 서식으로 복구 + 로그
            Trace.WriteLine($"[LibraryText] {key} 서식 오류: {ex.Message}");
            // Falls back to the default format only; if that format also mismatches the arguments,
            // the exception propagates.
            return string.Format(CultureInfo.CurrentCulture, koreanDefaultFormat, args);
        }
    }
}

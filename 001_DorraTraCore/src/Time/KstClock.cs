using System.Globalization;

namespace DorraTra.Core.Time;

/// <summary>
/// 한국 표준시(UTC+9, 일광 절약 없음) 시계 — 로그와 화면의 시각은 기계의 시간대와 상관없이 KST 로 적는다.
/// </summary>
public static class KstClock
{
    /// <summary>KST 의 UTC 오프셋.</summary>
    public static readonly TimeSpan Offset = TimeSpan.FromHours(9);

    /// <summary>지금의 KST 벽시계 시각(<see cref="DateTimeKind.Unspecified"/>).</summary>
    public static DateTime Now => ToKst(DateTime.UtcNow);

    /// <summary>UTC 시각을 KST 벽시계 시각으로 바꾼다. Local 시각은 먼저 UTC 로, Unspecified 는 UTC 로 본다.</summary>
    public static DateTime ToKst(DateTime utc)
    {
        var u = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc;
        return DateTime.SpecifyKind(u + Offset, DateTimeKind.Unspecified);
    }

    /// <summary>UTC 시각을 KST 로 바꿔 <paramref name="format"/> 으로 적는다(문화권 무관).</summary>
    public static string Format(DateTime utc, string format) =>
        ToKst(utc).ToString(format, CultureInfo.InvariantCulture);

    /// <summary>지금의 KST 시각, <c>yyyy-MM-dd HH:mm:ss</c>.</summary>
    public static string Timestamp() => Format(DateTime.UtcNow, "yyyy-MM-dd HH:mm:ss");
}

namespace DorraTra.Core.Versioning;

/// <summary>
/// 버전 문자열 비교 — <see cref="FlowVersion"/> 에 위임하는 예전 표면. 구현은 <see cref="FlowVersion"/> 이다.
/// 새 호출부는 <c>FlowVersion.…</c> 을 직접 쓴다.
/// </summary>
public static class VersionCompare
{
    /// <summary>파싱에 성공하면 <see cref="Version"/> 으로, 실패하면 <c>0.0.0.0</c> 과 <c>false</c>.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        // This adapts to System.Version and keeps parse success identical to FlowVersion.
        if (FlowVersion.TryParse(text, out var fv))
        {
            version = fv.ToSystemVersion();
            return true;
        }
        // The zero version on failure only fills the out parameter; callers must check the return
        // value.
        version = new Version(0, 0, 0, 0);
        return false;
    }

    public static VersionOrder Compare(string? a, string? b) => FlowVersion.Compare(a, b);

    public static bool IsNewer(string? candidate, string? current) => FlowVersion.IsNewer(candidate, current);

    /// <summary>"예전 캐시 버전 버튼 숨김"용 — 동일 릴리스 여부.</summary>
    public static bool AreEquivalent(string? a, string? b) => FlowVersion.AreEquivalent(a, b);
}

using System.Reflection;

namespace DorraTra.Core.Versioning;

/// <summary>
/// 현재 제품 버전의 표시 소유자. 읽기·꼬리 절단은 <see cref="FlowVersion"/> 에 맡긴다.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// The cache is not locked; concurrent first reads may each call Read, but all get the same
    /// value.
    /// </summary>
    private static string? _cached;

    /// <summary>
    /// 현재 제품 버전 표시(예외로 내지 않는다) — 진입 어셈블리에서 읽는다. 진입 어셈블리가 없으면
    /// <c>FlowVersion.Of(null)</c> 가 <c>0.0.0.0</c> 을 돌려주고 진단을 남긴다. 캐싱한다.
    /// </summary>
    public static string Current => _cached ??= Read(Assembly.GetEntryAssembly());   // entry 없음 → 0.0.0.0 + 진단

    /// <summary>"v" 를 붙인 표시용 버전.</summary>
    public static string Display => "v" + Current;

    /// <summary><paramref name="asm"/> 에서 표시용 버전을 읽는다 — <see cref="FlowVersion.Of"/> 의 별칭.</summary>
    public static string Read(Assembly? asm) => FlowVersion.Of(asm);

    /// <summary>
    /// <paramref name="version"/> 에서 <c>+&lt;commit&gt;</c> 같은 빌드 메타데이터 꼬리를 떼어 낸다 — <c>null</c> 이면
    /// <see cref="ArgumentNullException"/>, 남는 게 없으면 빈 문자열.
    /// </summary>
    public static string StripBuildMetadata(string version)
    {
        // This throws on null, unlike FlowVersion.StripMetadata, and gives "" where that method
        // gives null.
        ArgumentNullException.ThrowIfNull(version);
        return FlowVersion.StripMetadata(version) ?? string.Empty;
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace DorraTra.Core.Versioning;

/// <summary>유료 플로우 단일 버전. Major.Minor.Build.Revision, 네 자리 모두 비교.</summary>
public readonly partial record struct FlowVersion(int Major, int Minor, int Build, int Revision) : IComparable<FlowVersion>, IComparable
{
    /// <summary>파싱 실패/낯선 예외 시 <see cref="Of"/> 가 돌려주는 값 — raw 문자열로 내지 않는다.</summary>
    public const string UnknownText = "0.0.0.0";

    public int CompareTo(FlowVersion other)
    {
        var c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        if (c != 0) return c;
        c = Build.CompareTo(other.Build);
        return c != 0 ? c : Revision.CompareTo(other.Revision);
    }

    /// <summary>
    /// A null object sorts before any version, which matches the usual IComparable rule; a
    /// non-FlowVersion argument throws instead of ordering.
    /// </summary>
    public int CompareTo(object? obj) => obj switch
    {
        null => 1,
        FlowVersion v => CompareTo(v),
        _ => throw new ArgumentException("FlowVersion 이 아니다.", nameof(obj)),
    };

    /// <summary><see cref="VersionCompare"/> 호환용 — <see cref="Version"/> 으로 낸다.</summary>
    public Version ToSystemVersion() => new(Major, Minor, Build, Revision);

    public override string ToString()
    {
        // The invariant culture keeps the dots and digits the same on every machine, so Normalize
        // output compares and round-trips the same everywhere.
        var inv = CultureInfo.InvariantCulture;
        return string.Create(inv, $"{Major}.{Minor}.{Build}.{Revision}");
    }

    public static bool operator <(FlowVersion left, FlowVersion right) => left.CompareTo(right) < 0;

    public static bool operator <=(FlowVersion left, FlowVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >(FlowVersion left, FlowVersion right) => left.CompareTo(right) > 0;

    public static bool operator >=(FlowVersion left, FlowVersion right) => left.CompareTo(right) >= 0;

    private static readonly char[] CutChars = ['+', '-', ' ', '\t', '\r', '\n'];

    /// <summary>
    /// 둘 다 파싱되면 <paramref name="a"/> 가 <paramref name="b"/> 보다 새/같음/예전인지를, 파싱 불가 쪽이 있으면
    /// <see cref="VersionOrder.Unparseable"/>.
    /// </summary>
    public static VersionOrder Compare(string? a, string? b)
    {
        // If either side fails to parse, no order is claimed.
        if (!TryParse(a, out var va) || !TryParse(b, out var vb))
            return VersionOrder.Unparseable;
        var c = va.CompareTo(vb);
        // The ordering is read from a's side: a positive compare means a is the newer one.
        return c > 0 ? VersionOrder.Newer : c < 0 ? VersionOrder.Older : VersionOrder.Same;
    }

    /// <summary>
    /// <paramref name="candidate"/> 가 <paramref name="current"/> 보다 새 버전인지.
    /// 모호(<see cref="VersionOrder.Unparseable"/>) 는 <c>false</c>: 판단할 수 없는 건 막는다.
    /// </summary>
    public static bool IsNewer(string? candidate, string? current) =>
        Compare(candidate, current) == VersionOrder.Newer;

    /// <summary>
    /// <paramref name="have"/> ≥ <paramref name="min"/> 인지 — 파싱 불가면 <c>false</c>.
    /// </summary>
    public static bool AtLeast(string? have, string? min) =>
        Compare(have, min) is VersionOrder.Newer or VersionOrder.Same;

    /// <summary>동일 릴리스 버전인지 — pin/rollback 대상 비교용. 파싱 불가면 다듬은 문자열을 대소문자 무시로 비교한다.</summary>
    public static bool AreEquivalent(string? a, string? b)
    {
        // When both sides parse, numeric equality wins, so spelling differences that parse to the
        // same four numbers still match.
        var order = Compare(a, b);
        if (order != VersionOrder.Unparseable) return order == VersionOrder.Same;
        // Two nulls count as the same release; one null against text never does.
        if (a is null || b is null) return a is null && b is null;
        // This fallback covers unparseable tags, so "Preview.38" and " preview.38 " still match.
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 어셈블리에서 표시/비교 버전을 읽는다 — <strong>절대 예외로 내지 않는다</strong>(GUI 시작까지 리플렉션이
    /// 터지지 않도록). <c>AssemblyInformationalVersionAttribute</c> 는 <c>+&lt;commit&gt;</c> 꼬리가 붙을 수 있어
    /// 떼고, 없으면 <c>GetName().Version</c>. 실패/<c>null</c> 어셈블리는 <see cref="UnknownText"/>.
    /// </summary>
    public static string Of(Assembly? asm)
    {
        // A null assembly gets the fixed unknown text plus a trace line rather than an exception.
        if (asm is null)
        {
            Trace.WriteLine("[FlowVersion.Of] assembly 없음 → " + UnknownText);
            return UnknownText;
        }
        try
        {
            // The informational version comes first because it keeps any suffix; StripMetadata
            // drops the commit tail, so "1.2.3+abc" becomes "1.2.3".
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var stripped = StripMetadata(info);
            if (stripped is not null) return stripped;
            // The assembly name version is only the fallback; if it is null too, the result is the
            // unknown text.
            return asm.GetName().Version?.ToString() ?? UnknownText;
        }
        catch (Exception e)
        {
            // All exceptions are swallowed here so that version lookup never stops startup.
            Trace.WriteLine("[FlowVersion.Of] " + e.Message);
            return UnknownText;
        }
    }

    /// <summary>표시용 — 머리에 <c>v</c> 를 하나만 붙인다(이미 <c>v</c>/<c>V</c> 면 바꿔 붙임). 비었으면 <c>v?</c>.</summary>
    public static string Display(string? text)
    {
        var t = text?.Trim();
        if (string.IsNullOrEmpty(t)) return "v?";
        // A single leading v or V is swapped, so "V1.2" becomes "v1.2" and not "vV1.2".
        return t[0] is 'v' or 'V' ? "v" + t[1..] : "v" + t;
    }

    /// <summary>
    /// 메타데이터 꼬리 절단 — legacy <c>preview.38+&lt;commit&gt;</c> 과 SemVer2 <c>1.2.3+sha.abc</c> 모두 지원.
    /// 첫 <c>+</c>·공백·쉼표를 버전 종료로 본다. 남는 게 없으면 <c>null</c>.
    /// </summary>
    public static string? StripMetadata(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // '-' is not a cut character here, so a prerelease tag like "1.2.3-beta" survives, unlike
        // in CutChars.
        var i = t.IndexOfAny(MetaCutChars);
        // TrimEnd removes spaces left before the cut, so "1.2 +x" gives "1.2".
        if (i >= 0) t = t[..i].TrimEnd();
        return t.Length == 0 ? null : t;
    }

    /// 메타데이터 꼬리가 시작되는 문자.
    private static readonly char[] MetaCutChars = ['+', ' ', '\t', '\r', '\n', ','];

    /// <summary>버전 문자열 비교자 — 둘 다 파싱되면 버전 순, 파싱되지 않는 쪽은 앞으로, 둘 다 안 되면 서수 비교.</summary>
    public static IComparer<string> Comparer { get; } = new StringVersionComparer();

    /// <summary>파싱하지 못하면 <c>null</c>.</summary>
    public static FlowVersion? ParseOrNull(string? text) =>
        TryParse(text, out var version) ? version : null;

    /// <summary>파싱에 성공하면 정규화된 <c>Major.Minor.Build.Revision</c>, 아니면 <c>null</c>.</summary>
    public static string? Normalize(string? text) =>
        TryParse(text, out var version) ? version.ToString() : null;

    /// <summary>파싱되고 <c>0.0.0.0</c> 이 아니면 <c>true</c>.</summary>
    public static bool IsKnown(string? text) =>
        TryParse(text, out var version) && version != default;

    private sealed class StringVersionComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            // Same reference, including both null, is equal; otherwise null sorts first.
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            var xok = TryParse(x, out var xv);
            var yok = TryParse(y, out var yv);
            if (xok && yok) return xv.CompareTo(yv);
            // Parsed beats unparsed, so unparseable strings gather at the front in an ascending
            // sort.
            if (xok) return 1;   // 파싱되지 않는 쪽을 앞으로 둔다
            if (yok) return -1;
            // Ordinal comparison gives a stable order that does not depend on culture.
            return string.CompareOrdinal(x, y);
        }
    }
}

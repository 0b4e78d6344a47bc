using System.Globalization;

namespace DorraTra.Core.Apps;

/// <summary>출시 예정 제품 하나.</summary>
public sealed record FlowPlannedApp(string Id, string Name);

/// <summary>GPL 출처 안내 1건. <paramref name="AppId"/>가 대표 제품 코드다.</summary>
public sealed record FlowGplSource(string AppId, string Name, string Slug);

/// <summary>제품 시리즈 라이선스 하나 — 라이선스가 정본이고 제품은 그 안의 멤버다.</summary>
public sealed record FlowSeries(
    string Id,
    string Ko,
    string En,
    string License,
    IReadOnlyList<string> Apps,
    // 출시 예정 제품
    IReadOnlyList<FlowPlannedApp> Planned,
    // 이 시리즈가 대체한 이전 제품명
    IReadOnlyList<string>? FormerNames = null)
{
    /// <summary>표시명 — UI 문화가 한국어면 Ko, 아니면 En.</summary>
    public string DisplayName(CultureInfo? culture = null) =>
        string.Equals((culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName, "ko", StringComparison.OrdinalIgnoreCase)
            ? Ko : En;
}

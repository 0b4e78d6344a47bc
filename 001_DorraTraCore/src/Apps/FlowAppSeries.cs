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

/// <summary>
/// 제품 시리즈 목록 — 어느 제품이 어느 시리즈 라이선스에 드는가. 코드가 앱 식별자로 부르는 제품만 싣는다.
/// </summary>
public static class FlowAppSeries
{
    /// <summary>모든 시리즈(정본 순서).</summary>
    public static IReadOnlyList<FlowSeries> All { get; } =
    [
        new("FlowAutomation", "플로우 오토메이션", "Flow Automation", "FlowAutomation",
            ["Flow", "FlowAtelier", "FlowStation", "FlowGameMate"], [], ["FlowRPA"]),
        new("FlowUtility", "플로우 유틸리티", "Flow Utility", "FlowUtility",
            ["FlowStream", "FlowStreamHost", "FlowCanvas", "FlowFilm", "FlowPlayer", "FlowReverse",
             "FlowCloudDrive", "FlowVPN", "FlowSage"], []),
    ];

    /// <summary>모든 시리즈의 제품 코드.</summary>
    public static IReadOnlyList<string> AllAppIds { get; } = All.SelectMany(s => s.Apps).ToList();

    /// <summary>
    /// 제품이 든 시리즈 — 대소문자를 무시하고, 없으면 숫자 꼬리(<c>FlowStation2</c>)를 떼고 다시 찾는다. 모르면 <c>null</c>.
    /// </summary>
    public static FlowSeries? Of(string? appId)
    {
        var id = (appId ?? "").Trim();
        if (id.Length == 0) return null;
        return Find(id) ?? Find(id.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'));
    }

    /// <summary>제품의 시리즈 라이선스 이름(<c>FlowAutomation</c>, <c>FlowUtility</c>) — 모르면 <c>null</c>.</summary>
    public static string? LicenseOf(string? appId) => Of(appId)?.License;

    private static FlowSeries? Find(string id) =>
        id.Length == 0 ? null : All.FirstOrDefault(s => s.Apps.Contains(id, StringComparer.OrdinalIgnoreCase));
}

using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Json;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;
using DorraTra.Platform.Settings;

namespace DorraTra.Platform.Ai;

/// <summary>제품마다 Sage 를 내밀지 말지의 선택(<see cref="SageLink"/> 이 읽고 쓴다).</summary>
public sealed class SageLinkSettings
{
    /// <summary>사용자가 Sage 단추를 뺀 제품 id.</summary>
    public List<string> DisabledApps { get; set; } = new();
    /// <summary>설치 권유를 다시 보지 않기로 한 제품 id.</summary>
    public List<string> InstallPromptDismissedApps { get; set; } = new();
}

// 제품과 FlowSage 의 연결 설정: %APPDATA%\DorraTra\sage-link.json
//   예) {"DisabledApps": ["FlowAtelier"], "InstallPromptDismissedApps": ["FlowAtelier"]}
public static class SageLink
{
    public static string FilePath => Path.Combine(FlowFolders.RoamingRoot, "DorraTra", "sage-link.json");

    /// <summary>그 제품에서 Sage 를 내밀어도 되는지 — 사용자가 빼지 않았으면 된다.</summary>
    public static bool IsInteractiveAllowed(string appId) =>
        !Read().DisabledApps.Contains(appId, StringComparer.OrdinalIgnoreCase);

    /// <summary>잠금 아래에서 설정을 읽어 바꾸고 저장한다. 파일의 다른 키는 그대로 둔다.</summary>
    public static void Update(Action<SageLinkSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        SharedJsonFile.Update(FilePath, root =>
        {
            var settings = root.Deserialize<SageLinkSettings>(JsonOptions.Settings) ?? new SageLinkSettings();
            change(settings);
            root[nameof(SageLinkSettings.DisabledApps)] = JsonSerializer.SerializeToNode(settings.DisabledApps);
            root[nameof(SageLinkSettings.InstallPromptDismissedApps)] = JsonSerializer.SerializeToNode(settings.InstallPromptDismissedApps);
            return true;
        }, replaceCorrupt: true);
    }

    /// <summary>없거나 읽을 수 없는 파일은 기본값(아무 제품도 빼지 않음)이다.</summary>
    private static SageLinkSettings Read()
    {
        if (SharedFile.TryReadAllText(FilePath, out var text) != SharedReadStatus.Success || string.IsNullOrWhiteSpace(text))
            return new SageLinkSettings();
        try
        {
            return JsonSerializer.Deserialize<SageLinkSettings>(text, JsonOptions.Settings) ?? new SageLinkSettings();
        }
        catch (JsonException ex)
        {
            DiagLog.Warn(nameof(SageLink), "연결 설정이 깨짐: " + ex.Message);
            return new SageLinkSettings();
        }
    }
}

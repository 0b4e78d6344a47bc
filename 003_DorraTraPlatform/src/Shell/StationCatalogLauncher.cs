using System.ComponentModel;
using System.Diagnostics;
using DorraTra.Core.Logging;
using DorraTra.Shared.Pipes;

namespace DorraTra.Platform.Shell;

/// <summary><see cref="StationCatalogLauncher.OpenAppCard"/> 의 결과.</summary>
public enum StationOpenResult
{
    /// <summary>Station 에 카드를 열라고 넘겼다.</summary>
    Opened,
    /// <summary>Station 이 설치되어 있지 않다.</summary>
    NotInstalled,
    /// <summary>Station 을 띄우지 못했다.</summary>
    Failed,
}

/// <summary>
/// Station 의 제품 목록에서 한 제품의 카드(설치·업데이트 주체)를 연다. Station 은 설치 기록(Uninstall 키의
/// <see cref="ElevationPipe.StationProcessName"/>)의 설치 폴더에서 찾는다. 떠 있는 Station 은 새로 뜬 쪽의
/// 인자를 받아 카드를 연다.
/// </summary>
public static class StationCatalogLauncher
{
    /// <summary>그 제품의 카드를 여는 Station 명령줄 인자.</summary>
    public static IReadOnlyList<string> ArgsFor(string appId) => ["--catalog", appId];

    public static StationOpenResult OpenAppCard(string appId)
    {
        var exe = FindStationExe();
        if (exe is null) return StationOpenResult.NotInstalled;
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            foreach (var arg in ArgsFor(appId)) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi);
            return process is null ? StationOpenResult.Failed : StationOpenResult.Opened;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            DiagLog.Warn(nameof(StationCatalogLauncher), $"Station 카드 열기 실패({appId}): {ex.Message}");
            return StationOpenResult.Failed;
        }
    }

    private static string? FindStationExe()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var entry = UninstallRegistry.FindFirst(e => UninstallRegistry.DisplayNameMatches(e, exact: ElevationPipe.StationProcessName));
        if (string.IsNullOrWhiteSpace(entry?.InstallLocation)) return null;
        var exe = Path.Combine(entry.InstallLocation.Trim('"'), ElevationPipe.StationProcessName + ".exe");
        return File.Exists(exe) ? exe : null;
    }
}

using DorraTra.Core.Logging;

namespace DorraTra.Platform.Autostart;

/// <summary>설정 화면의 "시작" 칸이 OS 에 반영하려는 값 한 벌.</summary>
public sealed record StartupSettings
{
    /// <summary>로그온 때 자동 시작.</summary>
    public bool AutostartEnabled { get; init; }

    /// <summary>자동 시작을 관리자 권한으로.</summary>
    public bool AutostartAsAdmin { get; init; }

    /// <summary>자동 시작 때 숨김(트레이)으로 — 앱이 자기 설정에서 읽는다.</summary>
    public bool AutostartHidden { get; init; }

    /// <summary>수동 시작도 늘 관리자 권한으로.</summary>
    public bool AlwaysRunAsAdmin { get; init; }

    /// <summary>수동 시작도 늘 숨김으로 — 앱이 자기 설정에서 읽는다.</summary>
    public bool AlwaysStartHidden { get; init; }
}

/// <summary>
/// 자동 시작 등록을 설정대로 맞춘다. 관리자 권한 자동 시작은 최고 권한 예약 작업(<see cref="TaskSchedulerProvider"/>),
/// 일반 자동 시작은 HKCU Run 값(<see cref="RegistryRunProvider"/>)으로 걸고, 다른 쪽은 지운다.
/// 숨김 시작을 알리는 명령줄 플래그는 없으므로 두 항목 모두 인자 없이 이 실행 파일을 건다.
/// </summary>
public sealed class StartupOrchestrator(string appId)
{
    /// <summary>Run 값 이름이자 기본 작업 이름.</summary>
    public string AppId { get; } = string.IsNullOrWhiteSpace(appId)
        ? throw new ArgumentException("appId가 비었습니다.", nameof(appId))
        : appId;

    /// <summary>예약 작업 이름 — null/공백이면 <see cref="AppId"/>.</summary>
    public string? TaskName { get; init; }

    /// <summary>설정대로 등록·해제한다. 하나라도 실패하면 false(각 제공자가 원인을 로그에 남긴다).</summary>
    public bool Apply(StartupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var taskName = string.IsNullOrWhiteSpace(TaskName) ? AppId : TaskName;
        var ok = Apply(settings, new TaskSchedulerProvider(taskName), new RegistryRunProvider(AppId),
            ElevationRequirement.CurrentProcessRequiresAdmin);
        if (!ok)
            DiagLog.Warn(nameof(StartupOrchestrator), $"자동 시작 반영 실패({AppId}, 작업={taskName}): {settings}");
        return ok;
    }

    /// <summary>
    /// 관리자 권한이 필요하면(자동 시작·수동 시작 어느 쪽이든, 또는 실행 파일이 요구하면) 작업, 아니면 Run.
    /// 켤 때는 새 항목을 먼저 걸고 나서 다른 쪽을 지워, 실패해도 자동 시작이 사라지지 않게 한다.
    /// </summary>
    internal static bool Apply(StartupSettings s, IAutostartProvider task, IAutostartProvider run, bool appRequiresAdmin)
    {
        var elevated = s.AutostartAsAdmin || s.AlwaysRunAsAdmin || appRequiresAdmin;
        var (use, other) = elevated ? (task, run) : (run, task);
        if (!s.AutostartEnabled)
            return use.Disable() & other.Disable();
        return use.Enable() && other.Disable();
    }
}

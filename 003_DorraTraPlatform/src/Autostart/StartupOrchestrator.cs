using DorraTra.Core.Logging;

namespace DorraTra.Platform.Autostart;

/// <summary>시작 시 동작 설정 한 벌(자동 시작과 그 방식).</summary>
public sealed class StartupSettings
{
    public bool AutostartEnabled { get; init; }

    /// <summary>자동 시작을 관리자 권한(가장 높은 권한의 예약 작업)으로 건다.</summary>
    public bool AutostartAsAdmin { get; init; }

    /// <summary>자동 시작 때 창 없이 뜬다(<see cref="StartupOrchestrator.HiddenArgument"/>).</summary>
    public bool AutostartHidden { get; init; }

    /// <summary>늘 관리자 권한으로 실행 — 자동 시작도 관리자 권한으로 건다.</summary>
    public bool AlwaysRunAsAdmin { get; init; }

    /// <summary>늘 숨긴 채 시작 — 자동 시작도 숨긴 채 뜬다.</summary>
    public bool AlwaysStartHidden { get; init; }
}

/// <summary>
/// 설정대로 자동 시작 등록을 맞춘다. 관리자 권한이면 예약 작업, 아니면 HKCU Run 값 — 한쪽을 걸면 다른 쪽은 지운다.
/// </summary>
public sealed class StartupOrchestrator(string appId)
{
    /// <summary>숨긴 채 시작하라고 앱에 넘기는 인자.</summary>
    public const string HiddenArgument = "--hidden";

    public string AppId { get; } = string.IsNullOrWhiteSpace(appId)
        ? throw new ArgumentException("appId가 비었습니다.", nameof(appId))
        : appId;

    /// <summary>예약 작업 이름. null·공백이면 <see cref="AppId"/>.</summary>
    public string? TaskName { get; init; }

    /// <summary>등록할 실행 파일 — null 이면 이 프로세스.</summary>
    public string? ExecutablePath { get; init; }

    /// <summary>설정을 OS 등록에 반영한다. 어느 한 단계라도 실패하면 false.</summary>
    public bool Apply(StartupSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        bool elevated = settings.AutostartAsAdmin || settings.AlwaysRunAsAdmin;
        string? arguments = settings.AutostartHidden || settings.AlwaysStartHidden ? HiddenArgument : null;
        var task = new TaskSchedulerProvider(string.IsNullOrWhiteSpace(TaskName) ? AppId : TaskName)
        {
            ExecutablePath = ExecutablePath,
            Arguments = arguments,
            RunAsHighest = true,
        };
        var run = new RegistryRunProvider(AppId) { ExecutablePath = ExecutablePath, Arguments = arguments };

        bool ok = !settings.AutostartEnabled ? task.Disable() & run.Disable()
            : elevated ? task.Enable() && run.Disable()
            : run.Enable() && task.Disable();
        DiagLog.Info(nameof(StartupOrchestrator),
            $"자동 시작 반영({AppId}): 켜짐={settings.AutostartEnabled}, 관리자={elevated}, 숨김={arguments != null} → {(ok ? "성공" : "실패")}");
        return ok;
    }
}

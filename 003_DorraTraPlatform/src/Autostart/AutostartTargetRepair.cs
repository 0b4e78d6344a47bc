using System.IO;
using DorraTra.Core.Logging;
using DorraTra.Platform.Security;

namespace DorraTra.Platform.Autostart;

/// <summary>
/// <see cref="AutostartTargetRepair.Run"/> 의 한 항목(예약 작업 또는 Run 값)이 어떻게 끝났는지.
/// </summary>
public enum AutostartTargetOutcome {
    /// <summary>건드리지 않음 — 등록되지 않았거나 설치본 경로가 올바르지 않거나 사용자가 끈 작업임.</summary>
    None = 0,
    /// <summary>이미 이 설치본을 가리킴.</summary>
    Canonical = 1,
    /// <summary>남의 항목이라 건드리지 않음.</summary>
    Foreign = 2,
    /// <summary>값을 해석할 수 없음. 값은 건드리지 않는다.</summary>
    Unreadable = 3,
    /// <summary>대상을 이 설치본으로 돌렸다.</summary>
    Retargeted = 4,
    /// <summary>대상 EXE 가 사라졌고 관리자 권한이 필요 없어 Run(비관리자)으로 옮겼다.</summary>
    MovedToRun = 6,
    /// <summary>죽은 작업(대상 EXE 가 사라짐)을 지웠다 — Run 이 이미 이 설치본을 잇는다.</summary>
    DeadTaskRemoved = 8,
    /// <summary>쓰기가 실패했다 — <see cref="AutostartTargetRepairResult.Changed"/> 에는 잡히지 않는다.</summary>
    Failed = 5,
    /// <summary>관리자 권한이 필요해 미룸 — 다음 관리자 실행 때 고친다.</summary>
    NeedsElevation = 7,
}

/// <summary>
/// <see cref="AutostartTargetRepair.Run"/> 의 결과.
/// 작업과 Run 이 <b>각각</b> 어떻게 끝났는지 돌려준다.
/// </summary>
public readonly record struct AutostartTargetRepairResult(
    AutostartTargetOutcome Task,
    AutostartTargetOutcome Run) {
    /// <summary>무언가 실제로 바뀌었는가.</summary>
    public bool Changed => Task is AutostartTargetOutcome.Retargeted or AutostartTargetOutcome.MovedToRun
                              or AutostartTargetOutcome.DeadTaskRemoved
        || Run == AutostartTargetOutcome.Retargeted;
}

/// <summary>
/// <see cref="SystemAutostartTargetStore"/> 이 읽고 다시 쓰는 자동 시작 항목의 형태.
/// </summary>
public sealed record ScheduledAutostartTask(
    bool IsEnabled,
    bool IsDisabled,
    string? Command,
    string? Arguments,
    bool? RunsHighest,
    bool? RequiresElevation);

/// <summary>
/// <see cref="AutostartTargetRepair.Run"/> 이 읽고 다시 쓰는 자동 시작 항목들의 단일 경계.
/// 실제 구현은 <see cref="SchTasksAutostartScheduler.Default"/> /
/// <see cref="RegistryRunProvider"/> 을 감는 <see cref="SystemAutostartTargetStore"/>.
/// </summary>
public interface IAutostartTargetStore {
    /// <summary>지정 이름의 예약 작업. 없으면 null.</summary>
    ScheduledAutostartTask? QueryTask(string taskName);

    /// <summary>지정 이름의 예약 작업을 강제 등록/갱신한다(관리자 권한 필요).</summary>
    bool RegisterTask(string taskName, string exe, string arguments, bool runsHighest);

    /// <summary>지정 이름의 예약 작업을 삭제한다.</summary>
    bool DeleteTask(string taskName);

    /// <summary>HKCU Run 의 명령줄(경로+인자). 값 자체가 없으면 null.</summary>
    string? ReadRun(string valueName);

    /// <summary>HKCU Run 값을 쓴다.</summary>
    bool WriteRun(string valueName, string exe, string arguments);
}

/// <summary>
/// 실제 시스템에 감는 <see cref="IAutostartTargetStore"/>.
/// </summary>
public sealed class SystemAutostartTargetStore : IAutostartTargetStore {
    public static SystemAutostartTargetStore Default { get; } = new();

    public ScheduledAutostartTask? QueryTask(string taskName)
        => SchTasksAutostartScheduler.Default.Query(taskName);

    public bool RegisterTask(string taskName, string exe, string arguments, bool runsHighest)
        => new TaskSchedulerProvider(taskName) {
            ExecutablePath = exe,
            Arguments = arguments,
            RunAsHighest = runsHighest,
        }.Enable();

    public bool DeleteTask(string taskName) => new TaskSchedulerProvider(taskName).Disable();

    public string? ReadRun(string valueName) => new RegistryRunProvider(valueName).StoredCommandLine;

    public bool WriteRun(string valueName, string exe, string arguments)
        => new RegistryRunProvider(valueName) { ExecutablePath = exe, Arguments = arguments }.Enable();
}

/// <summary>
/// 자동 시작 항목(Run 값·예약 작업)이 이 설치본이 아닌 곳을 가리키거나 가리키는 실행 파일이 사라진 경우를 고친다.
/// </summary>
/// <remarks>
/// Run 을 먼저 점검하고, Run 이 이 설치본을 잇는지에 따라 작업 처리를 정한다.
/// 우리 것으로 판정된 항목(<see cref="IsOurs"/>)만 건드리고, 해석할 수 없는 값은 그대로 둔다.
/// </remarks>
public static class AutostartTargetRepair {
    /// <summary>
    /// 자동 시작 항목들이 가리키는 실행 파일을 점검하고, 필요하면 이 설치본으로 다시 건다.
    /// <paramref name="canonicalExe"/> 가 무효(빈 값·임시 폴더·파일 없음)하면
    /// 아무것도 쓰지 않고 <see cref="AutostartTargetOutcome.None"/> 두 개를 돌려준다.
    /// </summary>
    public static AutostartTargetRepairResult Run(
        string appId, string taskName, string canonicalExe,
        IAutostartTargetStore? store = null, Func<bool>? isElevated = null,
        Func<string, bool>? fileExists = null, bool? appRequiresAdmin = null) {
        ArgumentException.ThrowIfNullOrWhiteSpace(appId);
        ArgumentException.ThrowIfNullOrWhiteSpace(taskName);
        // 테스트 주입점 — 기본은 실제 파일 시스템.
        var exists = fileExists ?? File.Exists;

        // 기준은 실재하는 영구 설치본이어야 한다 — 임시 폴더이거나 파일이 없으면 건너뛴다.
        var canonical = AutostartLocation.Normalize(canonicalExe);
        // Nothing is written unless the target is a permanent file that exists, so an entry is
        // never pointed at a path that is about to vanish.
        if (canonical.Length == 0 || AutostartLocation.IsTransient(canonical) || !exists(canonical)) {
            DiagLog.Warn(nameof(AutostartTargetRepair), "설치본 경로가 올바르지 않아 건너뜀(" + appId + "): " + canonicalExe);
            return new(AutostartTargetOutcome.None, AutostartTargetOutcome.None);
        }

        var s = store ?? SystemAutostartTargetStore.Default;
        var elevated = isElevated ?? (static () => ProcessElevation.IsElevated);

        // Run 먼저 — Run 이 이 설치본을 이으면 죽은 작업은 지우기만 하면 된다.
        var run = RepairRun(appId, canonical, s, exists);

        // Run is only known to start this copy after it was confirmed or rewritten; Foreign,
        // Failed, Unreadable and None do not count.
        var runCoversCanonical = run is AutostartTargetOutcome.Canonical or AutostartTargetOutcome.Retargeted;

        var task = RepairTask(
            appId, taskName, canonical, s, exists, runCoversCanonical,
            elevated, () => appRequiresAdmin ?? ElevationRequirement.RequiresAdministrator(canonical));

        return new(task, run);
    }

    /// <summary>
    /// HKCU Run 값을 점검한다. 우리 것이 다른 곳을 가리키면 인자를 보존한 채 이 설치본으로 다시 쓴다.
    /// </summary>
    private static AutostartTargetOutcome RepairRun(string appId, string canonical, IAutostartTargetStore s, Func<string, bool> exists) {
        var run = s.ReadRun(appId);
        if (string.IsNullOrWhiteSpace(run)) return AutostartTargetOutcome.None;

        if (!RegistryRunProvider.TrySplitCommandLine(run, out var registeredRun, out var args)) {
            // 인식되지 않는 값은 그대로 둔다 — 임의 문자열을 지우지 않는다.
            return Log(AutostartTargetOutcome.Unreadable, "Run", appId, run);
        }
        // SamePath normalizes both sides, so quoting and case differences still count as
        // Canonical.
        if (AutostartLocation.SamePath(registeredRun, canonical)) return AutostartTargetOutcome.Canonical;
        if (!IsOurs(registeredRun, canonical, exists)) return Log(AutostartTargetOutcome.Foreign, "Run", appId, registeredRun);

        // The original arguments are written again unchanged; only the executable path is
        // replaced.
        return Log(
            s.WriteRun(appId, canonical, args) ? AutostartTargetOutcome.Retargeted : AutostartTargetOutcome.Failed,
            "Run", appId, registeredRun, canonical);
    }

    /// <summary>
    /// 예약 작업을 점검한다. 대상 EXE 가 사라졌고 Run 이 이미 이 설치본을 이으면 작업을 지운다.
    /// 최고 권한 작업은 관리자일 때만 다시 등록하고, 비관리자면 관리자 권한이 필요 없는 앱에 한해 Run 으로 옮긴다.
    /// </summary>
    private static AutostartTargetOutcome RepairTask(string appId, string taskName, string canonical, IAutostartTargetStore s, Func<string, bool> exists, bool runCoversCanonical, Func<bool> isElevated, Func<bool> appRequiresAdmin) {
        var task = s.QueryTask(taskName);
        if (task is null) return AutostartTargetOutcome.None;
        // A task with no command is reported and left as it is, never deleted.
        if (string.IsNullOrWhiteSpace(task.Command)) return Log(AutostartTargetOutcome.Unreadable, "작업", taskName, null);

        var registered = AutostartLocation.Normalize(task.Command);
        if (AutostartLocation.SamePath(registered, canonical)) return AutostartTargetOutcome.Canonical;
        if (!IsOurs(registered, canonical, exists)) return Log(AutostartTargetOutcome.Foreign, "작업", taskName, registered);

        var missing = !exists(registered);
        // 대상 EXE 가 사라졌고 Run 이 이미 이 설치본을 잇는다 — 죽은 작업은 지우기만 한다.
        if (missing & runCoversCanonical) {
            return Log(
                s.DeleteTask(taskName) ? AutostartTargetOutcome.DeadTaskRemoved : AutostartTargetOutcome.Failed,
                "작업", taskName, registered);
        }
        // A task the user disabled is left as it is, since registering it again would switch it back on.
        if (task.IsDisabled) return Log(AutostartTargetOutcome.None, "작업", taskName, registered);
        // 최고 권한 작업은 관리자만 다시 등록할 수 있다 — 비관리자가 시도하면 등록 실패와 권한 확인 창이 난다.
        var runsHighest = task.RunsHighest.GetValueOrDefault(true);
        if (!runsHighest || isElevated()) {
            return Log(
                s.RegisterTask(taskName, canonical, task.Arguments, runsHighest)
                    ? AutostartTargetOutcome.Retargeted : AutostartTargetOutcome.Failed,
                "작업", taskName, registered, canonical);
        }
        // A task whose target still exists is never moved to Run, because that would leave two
        // live entries.
        if (missing && !appRequiresAdmin() && string.IsNullOrWhiteSpace(s.ReadRun(appId))) {
            // Run is written before the task is deleted, so a failed write never leaves the app
            // with no startup entry.
            if (!s.WriteRun(appId, canonical, task.Arguments)) return Log(AutostartTargetOutcome.Failed, "작업→Run", taskName, registered, canonical);
            // The task executable is gone, so removing the task keeps the Run registration as the only
            // startup entry and prevents the stale administrator entry from failing later.
            if (!s.DeleteTask(taskName)) {
                DiagLog.Warn(nameof(AutostartTargetRepair), "죽은 작업(" + taskName + ")을 일반 권한으로 못 지움 — 없는 EXE 라 실행되지 않음, 관리자 실행 때 정리: " + registered);
            }
            return Log(AutostartTargetOutcome.MovedToRun, "작업", taskName, registered, canonical);
        }
        return Log(AutostartTargetOutcome.NeedsElevation, "작업", taskName, registered, canonical);
    }

    /// <summary>
    /// 항목이 우리 것인지 — 다른 앱의 자동 시작 항목을 이 설치본으로 다시 묶지 않기 위한 필터.
    /// </summary>
    /// <remarks>
    /// 실행 파일이 사라졌거나 임시 폴더에 있거나 파일명이 같으면 우리 것이다. 그 밖에는 두 단계 위 폴더가 같고
    /// 파일명이 "Flow" 로 시작할 때만 인정한다 — 같은 폴더의 다른 프로그램은 건드리지 않는다.
    /// </remarks>
    internal static bool IsOurs(string registeredExe, string canonical, Func<string, bool> exists) {
        var reg = AutostartLocation.Normalize(registeredExe);
        if (reg.Length == 0) return false;
        // A missing file counts as ours, so dead entries from any app with this name get
        // repointed.
        if (!exists(reg)) return true;                        // 실행 파일이 사라졌으면 우리 것으로 본다
        if (AutostartLocation.IsTransient(reg)) return true;  // 임시 폴더의 설치기 사본
        // A matching file name alone is enough, whatever folder the file is in.
        if (string.Equals(Path.GetFileName(reg), Path.GetFileName(canonical), StringComparison.OrdinalIgnoreCase)) return true;
        // For example, "C:\\A\\v1\\Flow.exe" and "C:\\A\\v2\\FlowX.exe" share "C:\\A", so
        // versioned sibling folders match.
        var regTop = Path.GetDirectoryName(Path.GetDirectoryName(reg));
        var canonTop = Path.GetDirectoryName(Path.GetDirectoryName(canonical));
        // 파일명 접두까지 본다 — 같은 폴더의 다른 프로그램(파일명 다름) 오염 차단.
        return !string.IsNullOrEmpty(canonTop)
            && string.Equals(regTop, canonTop, StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(reg).StartsWith("Flow", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>조치 결과를 진단 로그에 남기고 그대로 돌려준다 — 바뀐 경우는 Info, 나머지는 Warn.</summary>
    private static AutostartTargetOutcome Log(AutostartTargetOutcome o, string kind, string name, string? from, string? to = null) {
        var msg = $"자동 시작 {kind}({name}) 대상 → {o}"
            + (from is null ? "" : " · " + from) + (to is null ? "" : " ⇒ " + to);
        // Only outcomes that changed something are logged as Info; every other outcome, including
        // Foreign, is logged as Warn.
        if (o is AutostartTargetOutcome.Retargeted or AutostartTargetOutcome.MovedToRun or AutostartTargetOutcome.DeadTaskRemoved)
            DiagLog.Info(nameof(AutostartTargetRepair), msg);
        else
            DiagLog.Warn(nameof(AutostartTargetRepair), msg);
        return o;
    }
}

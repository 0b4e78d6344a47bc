using DorraTra.Core.Process;

namespace DorraTra.Platform.Elevation;

/// <summary>관리자 작업이 어떻게 끝났는지.</summary>
public enum ElevatedOpOutcome
{
    /// <summary>끝남(재부팅이 필요한 3010·3011 도 여기 — ExitCode 를 본다).</summary>
    Done,
    Failed,
    TimedOut,
    /// <summary>모르는 작업이거나 인자가 틀림 — 실행하지 않았다.</summary>
    Invalid,
    /// <summary>사용자가 확인 창에서 아니요.</summary>
    Declined,
    /// <summary>무인·비대화라 지금은 실행하지 않음.</summary>
    Deferred,
    /// <summary>UAC 창에서 거절.</summary>
    UacDeclined,
}

/// <summary>관리자 작업이 실제로 거친 길.</summary>
public enum ElevatedOpRoute
{
    /// <summary>어느 길로도 실행하지 않음.</summary>
    None,
    /// <summary>이미 관리자인 이 프로세스 안에서.</summary>
    InProcess,
    /// <summary>Station(상시 관리자 세션)에 맡김.</summary>
    Station,
    /// <summary>UAC 로 자기 자신이나 명령을 승격 실행.</summary>
    Uac,
}

/// <summary>Dokan 드라이버 상태.</summary>
public enum DokanDriverState
{
    /// <summary>드라이버 없음.</summary>
    Missing,
    /// <summary>있지만 이 앱이 필요한 판보다 낮음.</summary>
    Older,
    /// <summary>필요한 판 이상.</summary>
    Ready,
    /// <summary><see cref="Ready"/> 의 다른 이름(탑재 가능 판정에서 씀).</summary>
    Ok = Ready,
}

/// <summary>
/// 판 읽기·레지스트리 열거·msiexec 실행의 경계(<see cref="DokanDriver.Sys"/>).
/// </summary>
public interface IDokanSystem
{
    /// <summary>설치된 드라이버 판(없으면 null).</summary>
    Version? InstalledVersion();

    /// <summary>dokan2 서비스 키가 남아 있는지.</summary>
    bool ServicePresent();

    /// <summary>MSI 로 설치된 Dokan 제품들.</summary>
    IReadOnlyList<DokanProduct> InstalledProducts();

    /// <summary>이번 부팅 시각(UTC).</summary>
    DateTime BootTimeUtc();

    /// <summary>시스템 폴더의 msiexec 를 인자와 시간 제한으로 실행한다.</summary>
    Task<ProcessResult> RunMsiexecAsync(string arguments, TimeSpan timeout, CancellationToken ct);
}

/// <summary>UAC 없이 관리자 작업을 맡아 주는 쪽(Station).</summary>
public interface IElevationBroker
{
    /// <summary>지금 맡길 수 있는지(짧게 연결만 해 본다).</summary>
    bool IsAvailable();

    /// <summary>작업을 맡기고 결과를 기다린다. null = 맡기지 못함(다른 길로 간다).</summary>
    Task<ElevatedOpResult?> TryRunAsync(ElevatedOpRequest request, TimeSpan timeout, CancellationToken ct);
}

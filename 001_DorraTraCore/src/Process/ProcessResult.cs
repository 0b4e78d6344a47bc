namespace DorraTra.Core.Process;

/// <summary>
/// 자식 프로세스 한 번 실행의 결과. 시간 초과면 <see cref="TimedOut"/> 이고 종료 코드는 -1.
/// 시작조차 못 했으면 <see cref="StartError"/> 에 이유가 있다(<see cref="StdErr"/> 에도 같은 글).
/// </summary>
public sealed record ProcessResult(bool TimedOut, int ExitCode, string StdOut, string StdErr)
{
    /// <summary>시작 실패 이유 — 시작했으면 <c>null</c>.</summary>
    public string? StartError { get; init; }

    /// <summary>프로세스를 시작하지 못했나.</summary>
    public bool StartFailed => StartError is not null;
}

/// <summary>
/// 관리자 권한 실행(UAC) 한 번의 결과. <see cref="UacDeclined"/> 는 사용자가 UAC 창에서 거부했을 때만 켜진다.
/// 종료 코드는 끝까지 기다려 얻었을 때만 있다.
/// </summary>
public sealed record ElevatedResult(bool Started, bool UacDeclined, bool TimedOut, int? ExitCode);

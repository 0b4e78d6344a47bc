namespace DorraTra.Platform.Elevation;

/// <summary>관리자 작업 결과 — 결과 종류, 실행 경로, 사용자 문구와 종료 코드.</summary>
public sealed record ElevatedOpResult(ElevatedOpOutcome Outcome, ElevatedOpRoute Route, string Message, int? ExitCode = null)
{
    /// <summary>
    /// Done covers the reboot outcomes too (3010, 3011), so check ExitCode as well.
    /// </summary>
    public bool Success => Outcome == ElevatedOpOutcome.Done;
}

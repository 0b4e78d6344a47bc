namespace DorraTra.Platform.Settings;

/// <summary>
/// 카운트다운으로 묻는 결정의 성격. Restart·Shutdown 은 설정 파일에서 한 칸(<see cref="RestartShutdown"/>)을 같이 쓴다.
/// </summary>
public enum TimedConfirmKind
{
    General,
    Elevation,
    Install,
    RestartShutdown,
    Update,
    Delete,
    /// <summary>시스템 다시 시작 — 시간이 끝나면 언제나 아니요.</summary>
    SystemRestart,
    Restart = RestartShutdown,
    Shutdown = RestartShutdown,
}

/// <summary>시간이 끝났을 때 고를 답.</summary>
public enum TimedConfirmChoice
{
    No,
    Yes,
}

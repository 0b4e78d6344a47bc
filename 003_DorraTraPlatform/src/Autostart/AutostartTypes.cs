namespace DorraTra.Platform.Autostart;

/// <summary>자동 시작 한 가지 방식(예약 작업·Run 값).</summary>
public interface IAutostartProvider
{
    /// <summary>지금 등록되어 있는지.</summary>
    bool IsEnabled { get; }

    /// <summary>등록(이미 있으면 갱신). 실패하면 false.</summary>
    bool Enable();

    /// <summary>해제. 이미 없으면 성공.</summary>
    bool Disable();
}

/// <summary>예약 작업의 트리거. 기본(0)은 로그온.</summary>
public enum TaskTriggerKind
{
    Logon = 0,
    EveryNMinutes,
    Daily,
    Weekly,
    Monthly,
}

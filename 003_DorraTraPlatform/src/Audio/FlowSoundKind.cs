namespace DorraTra.Platform.Audio;

/// <summary>알림음 종류 — 파일이 없을 때 물러설 시스템 소리를 정한다.</summary>
public enum FlowSoundKind
{
    /// <summary>정보(시스템 Asterisk).</summary>
    Info,
    Warning,
    Error,
    Question,
    Beep,
    /// <summary>일반 토스트 알림(시스템 Asterisk).</summary>
    Toast,
}

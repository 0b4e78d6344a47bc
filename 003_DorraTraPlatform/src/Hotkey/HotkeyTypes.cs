namespace DorraTra.Platform.Hotkey;

/// <summary>단축키 보조 키 — 값은 RegisterHotKey 의 MOD_* 와 같다(그대로 넘긴다).</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
    NoRepeat = 0x4000,
}

/// <summary>
/// 단축키 등록 상태. 등록부(FlowHotkeyRegistry)와 등록기(FlowGlobalHotkeys)가 같은 값을 쓴다 —
/// 이름이 둘인 값은 같은 상태다. 0(Disabled)은 등록부에서 읽지 못한 상태의 기본값.
/// </summary>
public enum FlowHotkeyState
{
    Disabled = 0,
    Registered,
    /// <summary>조합을 읽지 못했거나 보조 키가 없다.</summary>
    Invalid,
    /// <summary>이 제품군의 다른 앱(또는 같은 앱의 다른 항목)이 쓰는 중.</summary>
    InUseByFlowApp,
    /// <summary>제품군 밖의 프로그램이 쓰는 중이거나 등록이 실패했다.</summary>
    InUseByOther,
    InvalidHotkey = Invalid,
    Conflict = InUseByFlowApp,
    RegistrationFailed = InUseByOther,
}

namespace DorraTra.Platform.Security;

/// <summary>관리자 권한으로 다시 띄운 결과.</summary>
public enum ElevationLaunchResult
{
    Started,
    /// <summary>UAC 창에서 취소(ERROR_CANCELLED).</summary>
    Declined,
    Failed,
}

/// <summary>AI 서비스 키 자리 — 이름이 곧 ai-keys.json 의 키다(C++ 저장소와 같은 철자).</summary>
public enum AiKeySlot
{
    OpenAi,
    Anthropic,
    Gemini,
}

/// <summary>키를 넣는 일이 실패한 갈래.</summary>
public enum AiKeyApplyError
{
    None,
    SaveFailed,
}

/// <summary>원격(웹)에서 받은 키 봉투가 실패한 갈래.</summary>
public enum RemoteSecretError
{
    None,
    Invalid,
}

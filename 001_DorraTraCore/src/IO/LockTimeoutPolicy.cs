namespace DorraTra.Core.IO;

/// <summary>잠금 타임아웃 시 정책. 호출 사이트별로 명시한다.</summary>
public enum LockTimeoutPolicy
{
    /// <summary>null을 반환한다.</summary>
    ReturnNull,
    /// <summary>예외를 throw한다.</summary>
    Throw,
    /// <summary>잠금 없이 콜백을 실행한다. 호출 사이트가 의도한 계약일 때만 사용한다.</summary>
    ProceedUnlocked,
}

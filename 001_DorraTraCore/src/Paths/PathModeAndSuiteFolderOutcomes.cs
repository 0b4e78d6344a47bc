namespace DorraTra.Core.Paths;

/// <summary>폴더 이전 적용 결과. 첫 값(Moved)만 성공 — 나머지는 원본 보존 상태의 실패다.</summary>
public enum SuiteFolderMoveOutcome
{
    /// <summary>
    /// Any value other than 0 is a non-success, so callers should compare against Moved rather than
    /// test for ranges.
    /// </summary>
    Moved = 0,      // 트리 전체를 옮기고 검증함
    AlreadyMoved,   // 이미 통합 경로로 옮겨진 상태 — 아무 것도 옮기지 않음
    NotApplicable,  // 이전 대상이 아님 — 아무 것도 옮기지 않음
    /// <summary>
    /// This is the only outcome marked retryable. The others need the cause removed before another
    /// attempt.
    /// </summary>
    Busy,           // 잠금을 얻지 못함 — 원본 그대로, 재시도 가능
    NoSpace,        // 대상 볼륨 여유 공간 부족 — 원본 그대로
    CopyFailed,     // 복사 실패 — 원본 유지
    /// <summary>
    /// The source is left untouched, because the tree was not confirmed to be a complete copy.
    /// </summary>
    VerifyFailed,   // 검증 실패 — 옮기기 거부
}

/// <summary>이전 되돌리기 결과. 첫 값(Reverted)만 성공.</summary>
public enum SuiteFolderRevertOutcome
{
    Reverted = 0,    // 트리 전체를 원래 위치로 되돌리고 검증함
    NotApplicable,   // 되돌릴 대상이 아님 — 아무 것도 옮기지 않음
    Busy,            // 잠금을 얻지 못함 — 재시도 가능
    Failed,          // 되돌리기 실패
}

/// <summary>운영 폴더 탐색 방식.</summary>
public enum PathMode
{
    /// <summary>
    /// The explicit numbers suggest these values are persisted, so existing numbers should not be
    /// reordered.
    /// </summary>
    Auto = 0,
    AppData = 1,   // %APPDATA% 아래
    Portable = 2,  // EXE 옆(휴대용 배포)
}

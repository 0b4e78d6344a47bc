namespace DorraTra.Core.IO;

/// <summary>ZIP 압축 해제 시 엔트리를 배치하는 방식.</summary>
public enum ZipLayout
{
    /// <summary>엔트리 경로를 그대로 쓰지 않고 이름 기준으로 배치한다.</summary>
    FlattenNames,
    /// <summary>엔트리가 단일 최상위 폴더로 시작하면 그 접두를 제거한다.</summary>
    StripSingleRoot
}

/// <summary>한 번 읽기 결과. 데이터는 Success일 때만 의미가 있다.</summary>
public enum SharedReadStatus
{
    Success = 0,   // 읽기 성공
    NotFound,      // 파일이 없다
    /// <summary>
    /// A NotFound result is never folded into Failed, so callers can tell a missing file apart from
    /// one that could not be read.
    /// </summary>
    Failed,        // 잠금 충돌로 소진했거나 기타 오류
    Ok = Success,       // Success 의 다른 이름
    Missing = NotFound, // NotFound 의 다른 이름
}

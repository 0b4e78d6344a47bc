namespace DorraTra.Core.IO;

/// <summary>JSON 로드 경로의 IO 결과 상태. null만으로는 "없음"과 "읽기 실패"가 구분되지 않고,
/// Ok+null은 JSON 리터럴 null 역직렬화를 뜻하므로 status로 구분한다.</summary>
public enum JsonLoadStatus
{
    /// <summary>
    /// The default value, so an uninitialized status reads as "not attempted" and not as success.
    /// </summary>
    NotLoaded = 0,  // 로드를 시도하지 않았다(초기값)
    Ok,             // 파일을 읽고 역직렬화했다(null이면 JSON null 리터럴)
    Missing,        // 파일이 없다
    Quarantined,    // 손상으로 격리했다
    /// <summary>
    /// Unlike Quarantined, a corrupt file may still be in place, so the next load can hit the same
    /// failure again.
    /// </summary>
    Unreadable,     // 읽기/격리/역직렬화 실패 — 원본이 그대로 디스크에 남아 있을 수 있다
}

namespace DorraTra.Core.Net.Update;

/// <summary>업데이트 조회/다운로드 실패 분류. "네트워크 실패"와 "잘못된 응답"을 구분한다.
/// RateLimit(429)은 명시 실패로 내보낸다.</summary>
public enum UpdateErrorKind
{
    None = 0,
    Network,          // DNS/연결/타임아웃/권한
    RateLimit,        // HTTP 429
    /// <summary>
    /// Kept apart from Network, since retrying will not fix a malformed body.
    /// </summary>
    InvalidResponse,  // 응답은 왔지만 본문이 기대한 형식이 아님
}

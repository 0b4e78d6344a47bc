namespace DorraTra.Core.Contracts;

/// <summary>오프라인 토큰 검증 결과 카테고리.</summary>
public enum OfflinePassStatus
{
    /// <summary>
    /// Only Ok means the token is usable. Every other value is a rejection.
    /// </summary>
    Ok = 0,
    BadFormat,     // 형식/Base64 오류
    BadSignature,  // 서명 검증 실패
    WrongApp,      // 앱 불일치
    Expired,       // 만료 시각 경과
    WrongPassword, // 비밀번호로 토큰을 풀지 못함
    Revoked,       // 토큰이 폐기 목록에 있음
}

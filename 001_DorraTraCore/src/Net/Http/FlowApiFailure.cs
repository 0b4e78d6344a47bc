namespace DorraTra.Core.Net.Http;

/// <summary>호출 레벨 실패 분류. 전송 실패와 HTTP 상태코드를 구분하는 신호다.</summary>
public enum FlowApiFailure
{
    /// <summary>
    /// Set when an HTTP response arrived. Its status code is then judged separately from this enum.
    /// </summary>
    None = 0,
    NotConfigured,
    Network,
    Timeout,
}

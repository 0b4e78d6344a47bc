namespace DorraTra.Core.Net.Http;

/// <summary>
/// 프로세스 전역 HttpClient — 연결 풀을 나눠 쓰고(소켓 고갈 방지), 연결은 몇 분마다 새로 맺어 DNS 변경을 따른다.
/// 제한 시간은 두지 않는다: 호출부가 CancellationToken 으로 건다. 인증 헤더는 요청마다(<see cref="AuthedRequest"/>).
/// </summary>
public static class SharedHttpClient
{
    private static readonly Lazy<HttpClient> _instance = new(() => Create(Timeout.InfiniteTimeSpan));

    /// <summary>공용 인스턴스 — Dispose 하지 않는다.</summary>
    public static HttpClient Instance => _instance.Value;

    /// <summary>제한 시간이 <paramref name="timeout"/> 인 새 클라이언트 — 짧게 쓰고 호출자가 Dispose 한다.</summary>
    public static HttpClient Create(TimeSpan timeout) =>
        new(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) }, disposeHandler: true)
        {
            Timeout = timeout,
        };
}

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DorraTra.Core.Net.Http;

/// <summary>
/// 사전 인증 토큰(Bearer/Basic) 주입 HttpClient 팩토리.
///
/// ⚠ 신규 HttpClient 를 생성해 모든 호출에 사용하는 NEW 팩토리이다(socket exhaustion 경고).
/// 프로세스 전역 싱글톤을 원하면 SharedHttpClient.Instance 를 사용할 것 — 이 팩토리는
/// 짧은 생명주기(요청 단위) 용도이다. 공유 싱글톤에는 요청별
/// <see cref="AuthedRequest"/> 로 필요한 요청에만 헤더를 실어 보낸다(토큰 유출/스코프 확대 방지).
/// </summary>
public static class AuthedHttpClient
{
    /// <summary>정적 Bearer 토큰(사전 인증 — "Authorization: Bearer {token}") HttpClient.</summary>
    [Obsolete("반복 호출은 socket exhaustion을 일으킬 수 있습니다. SharedHttpClient.Instance + AuthedRequest.Bearer를 사용하세요. 1회성 사용임을 명시하려면 #pragma로 경고를 억제하세요.", false)]
    public static HttpClient CreateBearer(string bearerToken, TimeSpan? timeout = null)
    {
        // Each call creates a new handler and the caller must dispose the client. The default
        // timeout is 30 s.
        var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        if (!string.IsNullOrEmpty(bearerToken))
        {
            // An empty or null token yields a client with no Authorization header, not an error.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }
        return client;
    }

    /// <summary>
    /// Basic(username:password, UTF-8 인코딩) 인증 HttpClient.
    /// </summary>
    [Obsolete("반복 호출은 socket exhaustion을 일으킬 수 있습니다. SharedHttpClient.Instance + AuthedRequest.Basic을 사용하세요. 1회성 사용임을 명시하려면 #pragma로 경고를 억제하세요.", false)]
    public static HttpClient CreateBasic(string username, string password, TimeSpan? timeout = null)
    {
        var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return client;
    }
}

using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DorraTra.Core.Net.Http;

/// <summary>
/// 요청별 인증 헤더 주입 — 공유 HttpClient 를 쓰는 Bearer/Basic 인증 API 호출은
/// 요청별로 이 팩토리를 통해 헤더를 조립한다
/// (Bearer/Basic 은 해당 요청에만 — 토큰 유출·스코프 확대 방지).
/// 사용 예: <c>SendAsync(AuthedRequest.Bearer(HttpMethod.Get, url, token))</c>.
/// </summary>
public static class AuthedRequest
{
    /// <summary>정적 Bearer 토큰 요청(사전 인증 — "Authorization: Bearer {token}").</summary>
    public static HttpRequestMessage Bearer(HttpMethod method, string url, string token)
    {
        var request = new HttpRequestMessage(method, url);
        // An empty or null token sends the request without authentication.
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return request;
    }

    /// <summary>Basic(username:password, UTF-8 인코딩) 요청.</summary>
    public static HttpRequestMessage Basic(HttpMethod method, string url, string username, string password)
    {
        var request = new HttpRequestMessage(method, url);
        // Unlike Bearer, Basic always sets the header, even when both values are empty. Base64
        // only encodes the credentials; it does not hide them.
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
        return request;
    }
}

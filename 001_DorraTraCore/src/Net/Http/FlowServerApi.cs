using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DorraTra.Core.Json;

namespace DorraTra.Core.Net.Http;

/// <summary>
/// 라우터 서버 API 를 부르는 HTTP 호출의 공통 몸통입니다.
/// 호출부는 이 클래스와 <see cref="AuthedRequest"/>(요청 전용)만으로 서버와 말합니다.
///
/// 계약:
///  - 토큰: <see cref="AuthedRequest.Bearer(HttpMethod, string, string)"/>
///  - 401: 갱신 토큰으로 원요청 정확히 1회 재시도. 풀리지 않은 401 이면 <see cref="LoginRequired"/> 이벤트를 쏩니다
///  - 429: <c>Retry-After</c> 를 돌려줍니다
///  - 실패는 예외가 아니라 결과 객체로 — 진단용 본문은 <see cref="FlowApiResponse.Body"/> (서버의 <c>{code,message}</c> 는 <see cref="FlowApiResponse.ErrorCode"/>)
/// </summary>
public sealed class FlowServerApi
{
    /// <summary>기본 제한 시간 30초.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>토큰 갱신(대기 포함)의 제한 시간 — 넘기면 갱신 실패로 보고 원요청의 401 을 돌려준다.</summary>
    public static readonly TimeSpan RefreshTimeout = TimeSpan.FromSeconds(30);

    /// <summary>풀리지 않은 401 을 알리는 전역 길 — 인자는 서버 주소. UI(로그인 화면 등)가 여기를 듣는다.</summary>
    public static event Action<string>? LoginRequired;

    private readonly Func<string> _serverUrl;
    private readonly Func<string> _token;
    private readonly Func<string, Task<string?>>? _refresh;
    private readonly HttpClient? _http;
    /// <summary>
    /// Remembers which source token was replaced by which refreshed token, so the refresh holds
    /// only while the source still returns the old value.
    /// </summary>
    private (string From, string To)? _refreshed;
    /// <summary>
    /// Lets one token refresh run at a time across all concurrent calls on this instance.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public FlowServerApi(
        Func<string> serverUrl,
        Func<string> token,
        Func<string, Task<string?>>? refresh = null,
        HttpClient? http = null)
    {
        _serverUrl = serverUrl ?? throw new ArgumentNullException(nameof(serverUrl));
        _token = token ?? throw new ArgumentNullException(nameof(token));
        _refresh = refresh;
        _http = http;
    }

    #region 팩토리 · 상태

    /// <summary>고정된 주소·토큰으로 만드는 팩토리.</summary>
    public static FlowServerApi For(
        string serverUrl, string token,
        Func<string, Task<string?>>? refresh = null,
        HttpClient? http = null)
        => new(() => serverUrl, () => token, refresh, http);

    /// <summary>테스트 훅 — 가짜 <see cref="HttpMessageHandler"/> 로 네트워크 없이 호출을 검증한다.</summary>
    internal static HttpClient? TestHttp { get; set; }

    /// <summary>
    /// The test hook wins over an injected client, and the injected client wins over the shared
    /// one.
    /// </summary>
    private HttpClient Http => TestHttp ?? _http ?? SharedHttpClient.Instance;

    /// <summary>지금 쓸 토큰 — 갱신 직후라면 새 토큰(원본이 아직 그대로일 수 있어도).</summary>
    public string CurrentToken
    {
        get
        {
            string t = _token();
            // Substitutes the refreshed token only while the source still returns the token it
            // replaced. Once the source yields a new value, that value is used again.
            if (_refreshed is var (from, to) && string.Equals(from, t, StringComparison.Ordinal))
                return to;
            return t;
        }
    }

    /// <summary>서버 주소와 토큰이 모두 있는지.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_serverUrl()) && !string.IsNullOrWhiteSpace(CurrentToken);

    #endregion

    #region 주소

    /// <summary>
    /// 사이트 루트 기준 경로를 절대 URL 로 — <c>/api/…</c>, <c>downloads/checksums.json</c> 둘 다.
    /// 이미 http/https 절대 URL 이면 그대로 돌려준다. 서버 주소가 없으면 null.
    /// </summary>
    public string? Url(string path)
    {
        // Absolute http/https URLs are passed through unchanged. Other absolute schemes fall
        // through and get appended to the server address like a path.
        if (Uri.TryCreate(path, UriKind.Absolute, out Uri? abs)
            && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps))
            return path;

        var baseUrl = (_serverUrl() ?? "").Trim().TrimEnd('/');
        if (baseUrl.Length == 0) return null;
        return $"{baseUrl}/{(path ?? "").TrimStart('/')}";
    }

    /// <summary>상대 경로의 각 조각을 URL 에 안전하도록 이스케이프한다 — 한글 파일명 대비.</summary>
    public static string EscapePath(string relative)
        => string.Join("/", (relative ?? "").Split('/').Select(Uri.EscapeDataString));

    #endregion

    #region 보내기

    /// <summary>GET — 시간 제한을 따로 필요로 하는 호출이면 <paramref name="timeout"/> 로 좁힌다.</summary>
    public Task<FlowApiResponse> GetAsync(string path, TimeSpan? timeout = null, CancellationToken ct = default)
        => SendAsync(HttpMethod.Get, path, timeout: timeout, ct: ct);

    /// <summary>DELETE.</summary>
    public Task<FlowApiResponse> DeleteAsync(string path, TimeSpan? timeout = null, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, path, timeout: timeout, ct: ct);

    /// <summary>JSON 본문 POST.</summary>
    public Task<FlowApiResponse> PostJsonAsync(
        string path, object body,
        JsonSerializerOptions? options = null,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Serialized once with the runtime type, so properties of derived types are included. Each
        // attempt builds fresh content from this same string.
        string json = JsonSerializer.Serialize(body, body.GetType(), options);
        return SendAsync(HttpMethod.Post, path, () => new StringContent(json, Encoding.UTF8, "application/json"), timeout, ct: ct);
    }

    /// <summary>
    /// 공통 호출.
    ///  - 401 이면 토큰을 갱신해 원요청 1회 재시도 — 풀리지 않은 401 이면 <see cref="LoginRequired"/>
    ///  - 429 는 그대로 돌려준다
    ///  - <paramref name="content"/> 는 시도마다 새로 만듭니다(<see cref="HttpContent"/> 는 한 번만 보낸다)
    ///  - <paramref name="readBytes"/> — 성공 응답을 바이트로 읽는다
    /// </summary>
    public async Task<FlowApiResponse> SendAsync(
        HttpMethod method, string path,
        Func<HttpContent?>? content = null,
        TimeSpan? timeout = null, bool readBytes = false, CancellationToken ct = default)
    {
        var url = Url(path);
        if (url == null)
            return FlowApiResponse.NotConfigured();

        TimeSpan limit = timeout ?? DefaultTimeout;
        // Captured before the first send so a refresh can tell whether the token that failed is
        // still the current one.
        string token = CurrentToken;

        var first = await OnceAsync(method, url, content, token, limit, readBytes, ct).ConfigureAwait(false);
        // Without a refresh callback, a 401 goes straight to LoginRequired.
        if (first.Status != HttpStatusCode.Unauthorized || _refresh == null)
            return NoteLogin(first, url);

        // 갱신 토큰으로 원요청 1회 재시도
        var fresh = await RefreshOnceAsync(token, ct).ConfigureAwait(false);
        // Getting back the same token would only repeat the 401, so the first response is returned
        // instead.
        if (string.IsNullOrEmpty(fresh) || string.Equals(fresh, token, StringComparison.Ordinal))
            return NoteLogin(first, url);   // 갱신 불가 — 원요청의 401 을 돌려준다

        // The retry happens once only. A second 401 is reported, not refreshed again.
        var second = await OnceAsync(method, url, content, fresh, limit, readBytes, ct).ConfigureAwait(false);
        return NoteLogin(second, url);
    }

    /// <summary>
    /// 토큰 갱신 한 번 — 세마포어로 동시 갱신을 하나로 묶습니다.
    /// 묶은 뒤에 CurrentToken 이 이미 실패한 토큰과 다르면 그 값으로 재시도한다 — 중복 갱신을 막는다.
    /// 갱신할 수 없으면(대기 시간 초과·갱신 시간 초과·예외) <c>null</c> — 원요청의 401 을 돌려준다.
    /// 대기와 갱신은 각각 <see cref="RefreshTimeout"/> 으로 묶는다.
    /// </summary>
    private async Task<string?> RefreshOnceAsync(string failedToken, CancellationToken ct)
    {
        if (_refresh == null) return null;
        // If the gate cannot be entered in time, the result is null, and the caller returns the
        // original 401.
        if (!await _refreshGate.WaitAsync(RefreshTimeout, ct).ConfigureAwait(false)) return null;
        try
        {
            // Another caller may have refreshed while this one waited. Reusing its token avoids a
            // second refresh.
            string now = CurrentToken;
            if (!string.IsNullOrEmpty(now) && !string.Equals(now, failedToken, StringComparison.Ordinal))
                return now;
            // Read before refreshing so the mapping is keyed on the source value that the new
            // token replaces.
            string original = _token();

            Task<string?> task = _refresh(failedToken);
            string? fresh;
            // WaitAsync stops waiting but does not stop the refresh task itself. A late result is
            // simply dropped.
            try { fresh = await task.WaitAsync(RefreshTimeout, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (TimeoutException)
            {
                Logging.DiagLog.Warn("FlowServerApi", "토큰 갱신 시간 초과");
                return null;
            }
            catch (Exception ex) { Logging.DiagLog.Warn("FlowServerApi", $"토큰 갱신 실패: {ex.Message}"); return null; }

            // The token is recorded only when it really changed. Null or identical results leave
            // CurrentToken alone.
            if (!string.IsNullOrEmpty(fresh) && !string.Equals(fresh, failedToken, StringComparison.Ordinal))
                _refreshed = (original, fresh);
            return fresh;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>풀리지 않은 401 을 UI 에 알린다. 핸들러 예외가 호출 흐름을 깨지 않게 격리.</summary>
    private FlowApiResponse NoteLogin(FlowApiResponse r, string url)
    {
        if (r.Status == HttpStatusCode.Unauthorized)
        {
            // The configured server address is preferred. The request URL is used only if the
            // delegate yields null.
            try { LoginRequired?.Invoke(_serverUrl() ?? url); }
            catch (Exception ex) { Logging.DiagLog.Warn("FlowServerApi", $"LoginRequired 처리기 예외: {ex.Message}"); }
        }
        return r;
    }

    private async Task<FlowApiResponse> OnceAsync(
        HttpMethod method, string url,
        Func<HttpContent?>? content, string token, TimeSpan limit, bool readBytes, CancellationToken ct)
    {
        // Linked source, so a cancellation can be told apart: the caller's token rethrows, while
        // the timer becomes a Timeout result.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Zero, negative or infinite limits mean no timer is set.
            if (limit > TimeSpan.Zero && limit != Timeout.InfiniteTimeSpan)
                cts.CancelAfter(limit);

            using var req = AuthedRequest.Bearer(method, url, token);
            // Content is built per attempt because a sent HttpContent cannot be sent again.
            if (content != null) req.Content = content();

            // ResponseContentRead buffers the whole body, so the limit also covers the download.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);

            byte[]? bytes = null;
            string body = "";
            // Bytes are read only for successful responses. Error bodies are always read as text
            // so ParseError can see them.
            if (readBytes && resp.IsSuccessStatusCode)
                bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            else
                body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            return FlowApiResponse.From(resp, body, bytes);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return FlowApiResponse.Failed(FlowApiFailure.Timeout, $"timeout {limit.TotalSeconds:0}s"); }
        catch (HttpRequestException ex) { return FlowApiResponse.Failed(FlowApiFailure.Network, ex.Message); }
        catch (IOException ex) { return FlowApiResponse.Failed(FlowApiFailure.Network, ex.Message); }
    }

    #endregion

    #region 오류 본문 해독

    /// <summary>서버 <c>{code,message}</c> 본문을 코드·메시지로. JSON 이 아니면 본문(최대 200자)을 메시지로, HTML 이면 빈 메시지.</summary>
    public static (string? Code, string Message) ParseError(string body)
    {
        string text = (body ?? "").Trim();
        if (text.Length == 0) return (null, "");
        // Only text starting with '{' is tried as JSON. A parse failure falls through to
        // plain-text handling.
        if (text[0] == '{')
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                string? code = S(root, "code");
                // The message falls back through "message", then "error", then "title". Non-string
                // values count as absent.
                string message = S(root, "message") ?? S(root, "error") ?? S(root, "title") ?? "";
                return (string.IsNullOrWhiteSpace(code) ? null : code, message);
            }
            catch (JsonException) { /* 평문 — 아래로 */ }
        }
        // HTML error pages are not used as messages.
        if (text[0] == '<') return (null, "");   // html 본문은 메시지로 쓰지 않는다
        // Plain text is cut to 200 characters, with no marker.
        return (null, text.Length > 200 ? text[..200] : text);

        static string? S(JsonElement root, string name)
            => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    }

    #endregion
}

/// <summary>
/// 서버 한 번 호출의 결과 — 예외 대신 여기로 실패를 세운다.
///
/// 부르는 쪽은 <see cref="IsSuccess"/> 만 보고 판정하고, 진단용 본문은 <see cref="Body"/> 에 그대로 둔다.
/// <see cref="ToResult"/> 는 응답을 <see cref="Contracts.FlowResult"/> 로 옮깁니다 —
/// 서버가 준 오류 코드는 소문자·대시 표기로 reason 에 담는다.
/// </summary>
public sealed class FlowApiResponse
{
    /// <summary>서버 상태 코드(보내지 못했으면 기본값 — 판정에는 항상 <see cref="Failure"/> 를 함께 본다).</summary>
    public HttpStatusCode Status { get; private init; }

    /// <summary>2xx && 전송 오류 없음.</summary>
    public bool IsSuccess => Failure == FlowApiFailure.None && (int)Status >= 200 && (int)Status < 300;

    /// <summary>전송 수준 실패 분류.</summary>
    public FlowApiFailure Failure { get; private init; } = FlowApiFailure.None;

    /// <summary>응답 본문(텍스트). 바이트 읽기 응답은 비어 있다.</summary>
    public string Body { get; private init; } = "";

    /// <summary>전송 실패면 사유, 아니면 실패 응답 본문의 메시지.</summary>
    public string Message { get; private init; } = "";

    /// <summary>응답 바이트 — <c>readBytes</c> 를 켜서 보낸 성공 호출에서만.</summary>
    public byte[]? Bytes { get; private init; }

    /// <summary>
    /// 서버 본문 <c>{code,message}</c> 의 code — 판정은 <see cref="Failure"/>·<see cref="Status"/> 로 한다.
    /// </summary>
    public string? ErrorCode { get; private init; }

    /// <summary>응답의 <c>Retry-After</c> 가 있으면 그 대기 시간.</summary>
    public TimeSpan? RetryAfter { get; private init; }

    /// <summary>보내지 못함 — 서버 주소가 없다.</summary>
    internal static FlowApiResponse NotConfigured()
        => new() { Failure = FlowApiFailure.NotConfigured };

    /// <summary>전송 수준 실패(연결·시간 제한).</summary>
    internal static FlowApiResponse Failed(FlowApiFailure f, string message)
        => new() { Failure = f, Message = message ?? "" };

    /// <summary>
    /// 응답 메시지에서 조립. 실패면 <c>{code,message}</c> 본문을 읽어 코드·메시지를 채운다.
    /// 본문은 성공·실패 모두 보존한다.
    /// <c>Retry-After</c>(초 또는 날짜)를 <see cref="RetryAfter"/> 로 옮긴다.
    /// </summary>
    internal static FlowApiResponse From(HttpResponseMessage resp, string body, byte[]? bytes)
    {
        string? code = null;
        string message = "";
        if (!resp.IsSuccessStatusCode)
            (code, message) = FlowServerApi.ParseError(body);

        TimeSpan? retryAfter = null;
        RetryConditionHeaderValue? after = resp.Headers.RetryAfter;
        if (after != null)
            retryAfter = after.Delta ?? (after.Date.HasValue ? after.Date.Value - DateTimeOffset.UtcNow : null);

        return new FlowApiResponse
        {
            Status = resp.StatusCode,
            Body = body ?? "",
            Bytes = bytes,
            ErrorCode = code,
            Message = message,
            RetryAfter = retryAfter,
        };
    }

    /// <summary>성공 응답 본문을 JSON 으로 읽는다. 비어 있거나 형식이 다르면 기본값.</summary>
    public T? Json<T>(JsonSerializerOptions? options = null)
    {
        // Failed responses and blank bodies yield default without trying to parse.
        if (!IsSuccess || string.IsNullOrWhiteSpace(Body)) return default;
        try { return JsonSerializer.Deserialize<T>(Body, options ?? JsonOptions.Web); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// 결과 변환.
    ///
    /// 성공이면 본문을 data 로 둔다. 실패면 code 는 전송 실패 종류에서, 그 외엔 HTTP 상태에서 정한다.
    /// reason 은 서버 오류 코드가 있으면 그것('_' 를 '-' 로 바꾼 소문자), 없으면 <see cref="Contracts.FlowReasons.For"/>.
    /// </summary>
    public Contracts.FlowResult ToResult()
    {
        if (IsSuccess)
            return Contracts.FlowResult.Success(Message, Contracts.FlowResult.DataFromWire(Body));

        // Transport failures are classified first. The HTTP status is consulted only when the
        // request actually completed.
        int code = Failure switch
        {
            FlowApiFailure.Network or FlowApiFailure.NotConfigured => 18,   // E_CONNECT
            FlowApiFailure.Timeout => 5,                                    // E_TIMEOUT
            _ => (int)Status switch
            {
                401 => 6,       // E_AUTH_FAILED
                429 => 13,      // E_RATE_LIMIT
                402 => 1,       // E_GENERAL
                403 => 17,      // E_FORBIDDEN
                404 => 16,      // E_NOT_FOUND
                409 => 15,      // E_CONFLICT
                >= 500 => 18,   // E_CONNECT — 서버 장애
                _ => 1,
            },
        };

        // A server code wins over the mapped reason. For example, "RATE_LIMITED" becomes
        // "rate-limited".
        string reason = string.IsNullOrWhiteSpace(ErrorCode)
            ? Contracts.FlowReasons.For(code)
            : ErrorCode.ToLowerInvariant().Replace('_', '-');

        // Text falls back to the failure name, then to "HTTP nnn", so it is never empty.
        string text = Message.Length > 0 ? Message : (Failure != FlowApiFailure.None ? Failure.ToString() : $"HTTP {(int)Status}");
        return Contracts.FlowResult.Failure(text, code: code, reason: reason);
    }
}

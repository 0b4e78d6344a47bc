using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DorraTra.Core.Logging;

namespace DorraTra.Core.Net.Retry;

/// <summary>
/// 네트워크 일시 오류(transient) 자동 재시도 유틸.
///
/// HttpClient timeout (TaskCanceledException) 및 Socket/IO 예외를
/// 지수 백오프로 재시도합니다. 최종 실패 시 OrDefault 변형은 fallback 반환,
/// OrThrow 변형은 마지막 예외를 그대로 재throw 한다.
///
/// 429(Too Many Requests)/503(Service Unavailable) 는 Retry-After 헤더가
/// 있으면 그 값(초)을 지수 백오프 대신 사용한다 — 서버가 회복까지 걸리는
/// 시간을 직접 알려주므로 무시하고 재시도하면 차단이 길어진다.
/// 지터는 Random.Shared 로 동시 재시도가 한 시점에 몰리지 않게 분산한다.
///
/// RetryForeverAsync 는 503/429 등 회복 대기가 본질인 서버 핸드셰이크 전용이다.
/// 지터 백오프(대기 상한 기본 5분)와 onRetry 진단 훅을 제공하며, 재시도 대상이 아닌
/// 예외는 throw 한다.
/// </summary>
public static partial class NetworkRetry
{
    public const int DefaultMaxRetries = 3;
    public const int DefaultBaseDelayMs = 200;

    /// <summary>Retry-After 부재/파싱 실패 시 대기(초) — 분당 쿼터 윈도우 기준.</summary>
    public const int RateLimitDefaultSec = 60;

    /// <summary>Retry-After 상한(초) — 서버 오판/악의적 헤더로 무한 대기 방지.</summary>
    public const int RateLimitMaxSec = 300;

    /// <summary>
    /// 비-2xx 예외의 <see cref="Exception.Data"/> 에 담는 Retry-After(초) 키.
    /// AttachRetryAfter 가 response 로 부터 예외에 부착한다.
    /// </summary>
    public const string RetryAfterDataKey = "DorraTra.RetryAfterSeconds";

    /// <summary>Retry-After 대기 지터 비율(최대 +10%).</summary>
    public const double RateLimitJitterFraction = 0.1;

    // HttpRequestException.Message 의 비표준 Retry-After 표기("retry-after: 30")에서 초를 뽑는다.
    // GeneratedRegex = 컴파일 타임 소스 생성(source-generated).
    [System.Text.RegularExpressions.GeneratedRegex("[Rr]etry-[Aa]fter[:\\s]+(\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled)]
    private static partial System.Text.RegularExpressions.Regex CreateRetryAfterRegex();

    private static readonly Regex RetryAfterRegex = CreateRetryAfterRegex();

    /// <summary>
    /// 일시 오류를 재시도하며 operation 을 실행. 실패 시 fallback 반환.
    /// OperationCanceledException 은 CancellationToken 이 취소된 경우에만 전파.
    /// (timeout 으로 인한 TaskCanceledException 은 재시도 대상)
    /// </summary>
    public static async Task<T> ExecuteOrDefaultAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        T fallback,
        CancellationToken ct = default,
        int maxRetries = DefaultMaxRetries,
        int baseDelayMs = DefaultBaseDelayMs,
        ILogger? logger = null,
        string? context = null)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                return await operation(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // 사용자가 취소한 경우 즉시 전파
            }
            catch (Exception ex) when (attempt < maxRetries - 1 && IsTransientOrTimeout(ex, ct))
            {
                attempt++;
                int delayMs = GetRetryDelayMs(ex, attempt, baseDelayMs);
                logger?.LogDebug(
                    "[재시도 {Attempt}/{Max}] {Context} ({Delay}ms 후): {Message}",
                    attempt, maxRetries - 1, context ?? "작업", delayMs, ex.Message);
                // The delay honours ct, so cancelling during a wait throws instead of returning
                // the fallback.
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(
                    "{Context} 최종 실패 (시도 {Attempts}회): {Type}: {Message}",
                    context ?? "작업", attempt + 1, ex.GetType().Name, ex.Message);
                DiagLog.Warn("NetworkRetry",
                    $"{context ?? "작업"} 최종 실패 (시도 {attempt + 1}회, fallback 반환): {ex.GetType().Name}: {ex.Message}");
                // Any non-transient exception, or the last transient one, ends here with the
                // fallback instead of a throw.
                return fallback;
            }
        }
    }

    /// <summary>ExecuteOrDefaultAsync 와 동일 — fallback 반환형 별칭.</summary>
    public static Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        T fallback,
        CancellationToken ct = default,
        int maxRetries = DefaultMaxRetries,
        int baseDelayMs = DefaultBaseDelayMs,
        ILogger? logger = null,
        string? context = null)
        => ExecuteOrDefaultAsync(operation, fallback, ct, maxRetries, baseDelayMs, logger, context);

    /// <summary>
    /// 값 없는 Task 용 재시도. 일시 오류 반복 후에도 실패하면 마지막 예외를 그대로 재throw 한다.
    /// </summary>
    public static async Task ExecuteOrThrowAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken ct = default,
        int maxRetries = DefaultMaxRetries,
        int baseDelayMs = DefaultBaseDelayMs,
        ILogger? logger = null,
        string? context = null)
    {
        int attempt = 0;
        while (true)
        {
            try
            {
                await operation(ct).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (attempt < maxRetries - 1 && IsTransientOrTimeout(ex, ct))
            {
                attempt++;
                int delayMs = GetRetryDelayMs(ex, attempt, baseDelayMs);
                logger?.LogDebug(
                    "[재시도 {Attempt}/{Max}] {Context} ({Delay}ms 후): {Message}",
                    attempt, maxRetries - 1, context ?? "작업", delayMs, ex.Message);
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
            }
            // 그 외 예외(또는 횟수 소진된 일시 오류)는 전파.
        }
    }

    /// <summary>ExecuteOrThrowAsync 와 동일 — Task 용 별칭.</summary>
    public static Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken ct = default,
        int maxRetries = DefaultMaxRetries,
        int baseDelayMs = DefaultBaseDelayMs,
        ILogger? logger = null,
        string? context = null)
        => ExecuteOrThrowAsync(operation, ct, maxRetries, baseDelayMs, logger, context);

    /// <summary>
    /// HttpClient.SendAsync 를 재시도 래핑. 일시 오류(408/429/5xx/타임아웃/소켓/IO)에 대해
    /// 지수 백오프로 재시도하며, 성공 시 응답을, 최종 실패 시 마지막 응답 또는 예외를 반환한다.
    /// 재시도(재전송)는 반드시 새 HttpRequestMessage 가 필요하므로 requestFactory 를 받는다
    /// (이미 SendAsync 된 메시지 인스턴스는 재사용 불가 — InvalidOperationException 발생).
    /// </summary>
    public static async Task<HttpResponseMessage> SendWithRetryAsync(
        HttpClient client,
        Func<HttpRequestMessage> requestFactory,
        CancellationToken ct = default,
        int maxRetries = DefaultMaxRetries,
        int baseDelayMs = DefaultBaseDelayMs,
        HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
        ILogger? logger = null,
        string? context = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(requestFactory);

        int attempt = 0;
        while (true)
        {
            HttpResponseMessage? response = null;
            int delayMs;
            try
            {
                // 시도마다 requestFactory 로 새 요청을 만들고, 시도가 끝나면 해제한다.
                using var request = requestFactory()
                    ?? throw new InvalidOperationException("requestFactory 가 null 을 반환했습니다.");
                response = await client.SendAsync(request, completionOption, ct).ConfigureAwait(false);

                // A non-transient error status such as 404 is returned to the caller as-is,
                // without a retry or an exception.
                if (response.IsSuccessStatusCode || !IsTransientStatus(response.StatusCode))
                {
                    return response;
                }

                // 일시 오류 상태 — 재시도 여부 판단.
                if (attempt >= maxRetries - 1)
                {
                    logger?.LogWarning(
                        "{Context} 최종 실패 (시도 {Attempts}회): HTTP {Status}",
                        context ?? "요청", attempt + 1, (int)response.StatusCode);
                    DiagLog.Warn("NetworkRetry",
                        $"{context ?? "요청"} 최종 실패 (시도 {attempt + 1}회): HTTP {(int)response.StatusCode}");
                    // The last transient response is returned undisposed; from this point the
                    // caller owns it.
                    return response;
                }

                attempt++;
                // The delay is taken from the response before disposal because it reads the
                // Retry-After header.
                delayMs = GetRetryDelayMs(response, attempt, baseDelayMs);
                logger?.LogDebug(
                    "[재시도 {Attempt}/{Max}] {Context} HTTP {Status} ({Delay}ms 후)",
                    attempt, maxRetries - 1, context ?? "요청", (int)response.StatusCode, delayMs);

                // 재시도 전 현재 응답은 반드시 해제(폐기).
                response.Dispose();
                // Clearing the reference stops the catch blocks from disposing an already-disposed
                // response.
                response = null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                response?.Dispose();
                throw; // 사용자가 취소한 경우 즉시 전파
            }
            catch (Exception ex) when (attempt < maxRetries - 1 && IsTransientOrTimeout(ex, ct))
            {
                response?.Dispose();

                attempt++;
                delayMs = GetRetryDelayMs(ex, attempt, baseDelayMs);
                logger?.LogDebug(
                    "[재시도 {Attempt}/{Max}] {Context} ({Delay}ms 후): {Message}",
                    attempt, maxRetries - 1, context ?? "요청", delayMs, ex.Message);
            }
            catch (Exception ex)
            {
                // 재시도 대상이 아닌 예외 또는 최종 실패 — 로그 후 재throw.
                response?.Dispose();
                logger?.LogWarning(
                    "{Context} 최종 실패 (시도 {Attempts}회): {Type}: {Message}",
                    context ?? "요청", attempt + 1, ex.GetType().Name, ex.Message);
                DiagLog.Warn("NetworkRetry",
                    $"{context ?? "요청"} 최종 실패 (시도 {attempt + 1}회): {ex.GetType().Name}: {ex.Message}");
                throw;
            }

            // 재시도 대기 후 루프 상단에서 requestFactory 로 새 메시지를 다시 만든다.
            await Task.Delay(delayMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 비-2xx 응답을 예외로 승격. <see cref="AttachRetryAfter"/> 로
    /// Retry-After 를 예외에 이식한 뒤 <see cref="HttpResponseMessage.EnsureSuccessStatusCode"/>
    /// 가 던지는 예외를 그대로 전파한다.
    /// OrThrow 경로의 429/503 에서 지연 정보가 유실되지 않게 하는 경량 래퍼다.
    /// </summary>
    public static void ThrowIfRateLimited(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        try
        {
            // Throwing through EnsureSuccessStatusCode keeps the standard exception type and its
            // StatusCode, which GetRetryDelayMs and RetryForeverAsync check.
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex)
        {
            AttachRetryAfter(ex, response);
            throw;
        }
    }

    /// <summary>
    /// 응답의 Retry-After 헤더(delta-seconds 또는 HTTP-date, RFC 7231 §7.1.3)를
    /// 예외의 <see cref="Exception.Data"/> 에 <see cref="RetryAfterDataKey"/> 로 부착.
    /// 호출자가 별도 파싱 경로 없이 Data 만 보고 지연 판단할 수 있음.
    /// </summary>
    public static void AttachRetryAfter(Exception exception, HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(response);

        int? retryAfterSec = ReadRetryAfterSeconds(response);
        if (retryAfterSec is null)
        {
            return;
        }

        try
        {
            // The value is stored as a boxed int, and TryParseRetryAfter matches only an int under
            // this key.
            exception.Data[RetryAfterDataKey] = retryAfterSec.Value;
        }
        catch (ArgumentException) { /* 동일 키 재부착 등 — 운영 중단 금지 */ }
        catch (NotSupportedException) { /* Data 미지원 예외 타입 */ }
    }

    /// <summary>
    /// 회복까지 재시도 — 503/429 등 지속 일시 오류 대기 전용이다.
    /// 재시도 대상 예외가 나는 동안 계속 재시도하며, 대기 시간은 maxDelay 로 상한한다.
    /// 429/503 은 Retry-After(Data 또는 메시지 파싱, 없으면 기본값)를 따른다.
    /// </summary>
    /// <typeparam name="T">작업 결과 형식.</typeparam>
    /// <param name="operation">재시도할 비동기 작업.</param>
    /// <param name="ct">취소 토큰 — 대기 중 취소되면 OperationCanceledException 전파.</param>
    /// <param name="maxDelay">재시도 간 최대 대기(기본 5분).</param>
    /// <param name="baseDelayMs">초기 대기 상한(기본 1000ms). 시도마다 2배, maxDelay 로 상한.</param>
    /// <param name="shouldRetry">
    /// 재시도 판정기(기본: 네트워크/소켓/IO/타임아웃 일시 오류).
    /// 예) <c>ex => ex is HttpRequestException hre &amp;&amp; (hre.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests)</c>
    /// </param>
    /// <param name="onRetry">
    /// 재시도 직전 호출(시도 횟수 1부터, 마지막 예외, 대기 시간). 진단 로그용
    /// (예: <c>(n, ex, wait) => DiagLog.Warn("identity", $"#{n} {ex.Message}, {wait.TotalSeconds}초 후 재시도")</c>).
    /// 예외가 재시도 루프를 끊지 않도록 내부에서 삼킨다.
    /// </param>
    /// <remarks>
    /// <para>shouldRetry 가 던지는 예외는 코딩 오류 — 그대로 전파된다.</para>
    /// </remarks>
    public static async Task<T> RetryForeverAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken ct,
        TimeSpan? maxDelay = null,
        int baseDelayMs = 1000,
        Func<Exception, bool>? shouldRetry = null,
        Action<int, Exception, TimeSpan>? onRetry = null)
    {
        ArgumentNullException.ThrowIfNull(operation);

        TimeSpan maxDelayValue = maxDelay ?? DefaultForeverMaxDelay;
        // The clamp keeps the cap between 1 ms and int.MaxValue ms, so a zero, negative or huge
        // maxDelay cannot break the int arithmetic.
        int maxMs = (int)Math.Clamp(maxDelayValue.TotalMilliseconds, 1, int.MaxValue);
        int attempt = 0;

        while (true)
        {
            // Cancellation is checked before each attempt so a cancelled token never starts
            // another call.
            ct.ThrowIfCancellationRequested();
            try
            {
                return await operation(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // 사용자가 취소한 경우 즉시 전파
            }
            catch (Exception ex) when (shouldRetry?.Invoke(ex) ?? IsTransientOrTimeout(ex, ct))
            {
                attempt++;
                // For 429/503 exceptions the Retry-After hint is used, capped by maxDelay. Every
                // other error uses the jittered exponential wait; the attempt count keeps growing
                // without limit.
                TimeSpan wait = TimeSpan.FromMilliseconds(
                    ex is HttpRequestException hre
                        && (hre.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests)
                        ? Math.Min(maxMs, RateLimitDelayMs(TryParseRetryAfter(hre)))
                        : ForeverDelayMs(attempt, baseDelayMs, maxMs, Random.Shared.NextDouble()));
                try
                {
                    // Hook exceptions are logged and swallowed so that diagnostics cannot end the
                    // recovery loop.
                    onRetry?.Invoke(attempt, ex, wait);
                }
                catch (Exception hookEx)
                {
                    DiagLog.Warn("NetworkRetry", "onRetry 처리기 예외: " + hookEx.Message);
                }
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// 값 없는 Task 용 회복까지 재시도. 재시도 대상이 아닌 예외는 전파한다.
    /// 내부에서 bool 반환형 RetryForeverAsync 로 위임 — 동작은 T 형과 동일.
    /// </summary>
    public static Task RetryForeverAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken ct,
        TimeSpan? maxDelay = null,
        int baseDelayMs = 1000,
        Func<Exception, bool>? shouldRetry = null,
        Action<int, Exception, TimeSpan>? onRetry = null)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The void overload adapts the operation to return a dummy bool so it can share the
        // generic loop.
        return RetryForeverAsync<bool>(async c => { await operation(c).ConfigureAwait(false); return true; },
            ct, maxDelay, baseDelayMs, shouldRetry, onRetry);
    }

    /// <summary>
    /// 회복까지 재시도 — 시도(1,2,3,…)별 지수 대기.
    /// 상한 = min(max, base·2^(attempt−1)), 지터 = 상한의 [50%, 100%] — 동시 재시도 스탬피드 방지.
    /// </summary>
    public static int ForeverDelayMs(int attempt, int baseDelayMs, int maxDelayMs, double random01)
    {
        int baseMs = Math.Max(1, baseDelayMs);
        // A maxDelayMs below the base is raised to the base, so the cap never drops below the
        // first wait.
        int capMs = Math.Max(baseMs, maxDelayMs);
        int shift = Math.Clamp(attempt - 1, 0, 30); // 오버플로 방지 — 이미 capMs 로 상한
        // Math.Min caps the doubling before it can grow further. With base 1000 and a cap of
        // 300000, attempt 10 gives 512000, which becomes 300000.
        double exp = Math.Min(capMs, (double)baseMs * (1L << shift));
        // A NaN or out-of-range random value is treated as 0 or clamped, so the jitter always
        // stays within [50%, 100%].
        double r = double.IsNaN(random01) ? 0 : Math.Clamp(random01, 0.0, 1.0);
        // The wait is 50% to 100% of exp. Attempt 3 with base 1000 gives exp 4000 and a wait of
        // 2000 to 4000 ms; the result is never below 1.
        return (int)Math.Max(1.0, exp * 0.5 + exp * 0.5 * r);
    }

    // ═══════════════════════════════════════════════════════════
    //  일시 오류(transient) 판별
    // ═══════════════════════════════════════════════════════════

    /// <summary>
    /// 주어진 예외가 네트워크 일시 오류인지 판별.
    /// Socket/IO/Timeout 예외, 상태코드 없는 HttpRequestException,
    /// 408/429/5xx 응답에 대해 true.
    /// </summary>
    public static bool IsTransient(Exception ex)
        => ex is HttpRequestException hre
            ? hre.StatusCode is null
                or HttpStatusCode.RequestTimeout
                or HttpStatusCode.TooManyRequests
                or >= HttpStatusCode.InternalServerError
            : ex is SocketException or IOException or TimeoutException;

    /// <summary>
    /// 외부 Ct 를 제외한 타임아웃 포함 일시 오류인지 판별.
    /// OperationCanceledException 은 Ct 가 취소되지 않은 경우(=타임아웃)에만 재시도.
    /// </summary>
    private static bool IsTransientOrTimeout(Exception ex, CancellationToken ct)
        => IsTransient(ex) || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>
    /// HTTP 상태코드가 일시 오류인지 판별.
    /// 408 Request Timeout / 429 Too Many Requests / 5xx Server Error 에 대해 true.
    /// </summary>
    public static bool IsTransientStatus(HttpStatusCode status)
    {
        int code = (int)status;
        // Request Timeout, Too Many Requests and every status from 500 up count as transient, so
        // 501 and 505 are retried too.
        return code is 408 or 429 || code >= 500;
    }

    /// <summary>
    /// 예외 타입과 시도 횟수에 따른 재시도 지연(ms) 계산.
    /// 429(TooManyRequests)는 Retry-After 초를 대기(지터 0~10%), 그 외는 지수 백오프 + 지터
    /// (<see cref="BackoffDelayMs"/>) — 동시 호출자의 재시도 동기화 방지.
    /// </summary>
    public static int GetRetryDelayMs(Exception ex, int attempt, int baseDelayMs = DefaultBaseDelayMs)
    {
        // Only 429 reads the hint here. A 503 exception uses normal backoff, unlike the response
        // overload and RetryForeverAsync.
        if (ex is HttpRequestException hre
            && hre.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return RateLimitDelayMs(TryParseRetryAfter(hre));
        }

        return BackoffDelayMs(attempt, baseDelayMs);
    }

    /// <summary>
    /// HttpResponseMessage 기반 재시도 지연(ms) — SendWithRetryAsync 가 사용.
    /// 429/503 은 응답의 Retry-After 헤더를 최우선 사용(없으면 <see cref="RateLimitDefaultSec"/>,
    /// 상한 <see cref="RateLimitMaxSec"/>, 서버가 명시한 시간이므로 지터 0~10% 만 추가),
    /// 그 외는 지수 백오프 + 지터.
    /// </summary>
    public static int GetRetryDelayMs(HttpResponseMessage response, int attempt, int baseDelayMs = DefaultBaseDelayMs)
    {
        ArgumentNullException.ThrowIfNull(response);

        if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
        {
            return RateLimitDelayMs(ReadRetryAfterSeconds(response));
        }

        return BackoffDelayMs(attempt, baseDelayMs);
    }

    /// <summary>
    /// Retry-After 에 0~<see cref="RateLimitJitterFraction"/> 지터를 더한 대기 시간(ms).
    /// 서버가 회복 시각을 명시하므로 지수 백오프 지터(±25%)와 달리 하한(= Retry-After)을 지킴.
    /// </summary>
    private static int RateLimitDelayMs(int? retryAfterSec)
    {
        // The server hint is clamped to 1..300 s, and a missing hint means 60 s. For example,
        // "Retry-After: 0" still waits 1000 ms and 900 is cut to 300000 ms.
        int baseMs = Math.Clamp(retryAfterSec ?? RateLimitDefaultSec, 1, RateLimitMaxSec) * 1000;
        // Jitter is only added on top (0 to +10%), so the wait never falls below the server's
        // hint. 30 s becomes 30000 to 33000 ms.
        return baseMs + (int)(baseMs * RateLimitJitterFraction * Random.Shared.NextDouble());
    }

    /// <summary>
    /// 지수 백오프(baseDelayMs 기준, ±25% 랜덤 지터). 지터는 <see cref="Random.Shared"/> 로
    /// 다중 호출자의 재시도가 한 시점에 몰리지 않게 분산한다.
    /// </summary>
    private static int BackoffDelayMs(int attempt, int baseDelayMs)
    {
        // The first retry (attempt 1) waits exactly baseDelayMs before jitter; with base 200 the
        // waits are 200, 400, 800. Large attempt counts would overflow the shift, but the callers
        // here stop at maxRetries - 1.
        int exponential = baseDelayMs * (1 << (attempt - 1));
        int jitter = (int)(exponential * 0.25 * (Random.Shared.NextDouble() * 2 - 1));
        // Jitter is ±25%, so 400 becomes 300 to 500, but the result never drops below baseDelayMs.
        return Math.Max(baseDelayMs, exponential + jitter);
    }

    /// <summary>
    /// 응답 Retry-After 헤더를 재시도 대기 초로 변환.
    /// delta-seconds(수치)와 HTTP-date(RFC 7231 §7.1.3) 형식을 모두 처리.
    /// </summary>
    private static int? ReadRetryAfterSeconds(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
        if (retryAfter is null)
        {
            return null;
        }

        if (retryAfter.Delta is { } delta)
        {
            // Fractions are rounded up and negative values become 0; for example, 1.2 s becomes 2.
            return (int)Math.Ceiling(Math.Max(0, delta.TotalSeconds));
        }

        if (retryAfter.Date is { } date)
        {
            // A date in the past gives 0, which RateLimitDelayMs then raises to 1 s.
            double seconds = (date - DateTimeOffset.UtcNow).TotalSeconds;
            return (int)Math.Ceiling(Math.Max(0, seconds));
        }

        return null;
    }

    /// <summary>
    /// HttpRequestException 에서 Retry-After 힌트를 최선 노력으로 파싱.
    /// 예외 체인의 Data[RetryAfterDataKey] 를 먼저 보고,
    /// 없으면 InnerException 체인의 메시지를 "retry-after: N" 패턴으로 파싱.
    /// </summary>
    private static int? TryParseRetryAfter(HttpRequestException ex)
    {
        // 1) 구조화 Data (AttachRetryAfter 부착분).
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current.Data.Contains(RetryAfterDataKey)
                && current.Data[RetryAfterDataKey] is int sec)
            {
                return sec;
            }
        }

        // 2) 메시지 패턴(비표준 응답·직접 구성 예외 대비 폴백).
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            string msg = current.Message ?? string.Empty;
            Match match = RetryAfterRegex.Match(msg);
            // The regex already matches either letter case, so "retry-after: 30" is read as 30. A
            // number too large for int fails TryParse and that exception is skipped.
            if (match.Success && int.TryParse(match.Groups[1].Value, out int seconds))
            {
                return seconds;
            }
        }

        return null;
    }

    /// <summary>
    /// RetryForeverAsync 기본 최대 대기(5분).
    /// </summary>
    public static readonly TimeSpan DefaultForeverMaxDelay = TimeSpan.FromMinutes(5);
}

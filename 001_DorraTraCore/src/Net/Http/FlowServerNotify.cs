using System.Globalization;
using System.Net;
using DorraTra.Core.Contracts;
using DorraTra.Core.Logging;

namespace DorraTra.Core.Net.Http;

/// <summary>
/// 라우터 서버 <c>POST /api/notify</c> — 서버를 거쳐 사용자에게 알림을 보낸다.
/// 429 를 받은 알림은 잠시 뒤에 다시 보낸다.
/// </summary>
public static class FlowServerNotify
{
    /// <summary>알림 보내기 호출의 기본 제한 시간 15초.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>알림 경로.</summary>
    public const string Route = "/api/notify";

    /// <summary>포털 알림 설정 페이지 경로 — 포털 주소 뒤에 붙인다.</summary>
    public const string SettingsPath = "/#/settings/toasts";

    /// <summary>title 최대 글자 수 — 초과분은 말줄임 표시(…).</summary>
    public const int MaxTitleLength = 100;

    /// <summary>body 최대 글자 수 — 초과분은 말줄임 표시(…).</summary>
    public const int MaxBodyLength = 400;

    /// <summary>kind 필드의 앱 알림 값.</summary>
    public const string KindApp = "app";

    /// <summary>429 를 받아 다시 보내기를 기다리는 알림의 상한. 넘기면 보내지 않고 버린다(경고 로그).</summary>
    public const int MaxDeferred = 5;

    /// <summary>429 를 받은 알림의 다시 보내기 최대 횟수 — 모두 429 면 버린다(경고 로그).</summary>
    public const int MaxDeferAttempts = 3;

    /// <summary>다시 보내기 대기 상한 — 서버가 Retry-After 로 더 길게 말해도 이 시간으로 조인다(무작위 지연은 조인 뒤에 얹는다).</summary>
    public static readonly TimeSpan MaxDeferDelay = TimeSpan.FromMinutes(15);

    /// <summary>다시 보내기를 기다리는 알림 수.</summary>
    public static int DeferredCount => Volatile.Read(ref _deferred);

    /// <summary>429 를 받은 알림인지 — 429 만(다른 실패·시간 제한·연결 실패는 아니다).</summary>
    internal static bool IsRateLimited(FlowApiResponse r)
        => r.Failure == FlowApiFailure.None && r.Status == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// 다시 보내기 대기 시간 — 기준(<c>Retry-After</c>, 없으면 기본값)을 정하고 구간(최소~최대)으로 조인 뒤 무작위 지연을 얹는다.
    /// 무작위 지연은 여러 기기가 같은 순간에 몰리지 않게 한다.
    /// </summary>
    internal static TimeSpan DeferDelay(TimeSpan? retryAfter, TimeSpan jitter)
    {
        // Missing or non-positive Retry-After values use the 2-minute default. For example, 1s is
        // raised to 5s and 1h is cut to 15min. With up to 30s of jitter the longest wait is
        // 15m30s.
        TimeSpan delay = retryAfter is { } after && after > TimeSpan.Zero ? after : DefaultDeferDelay;
        if (delay < MinDeferDelay) delay = MinDeferDelay;
        if (delay > MaxDeferDelay) delay = MaxDeferDelay;
        return delay + (jitter < TimeSpan.Zero ? TimeSpan.Zero : jitter);
    }

    /// <summary>
    /// Shared across all FlowServerApi instances in the process.
    /// </summary>
    private static int _deferred;

    /// <summary>
    /// 포털 사이트 주소 + <see cref="SettingsPath"/> — 사용자용 알림 설정 페이지 주소. 주소가 없으면 null.
    /// </summary>
    public static string? SettingsUrl(string? portalUrl)
        => string.IsNullOrWhiteSpace(portalUrl)
            ? null
            : portalUrl.Trim().TrimEnd('/') + SettingsPath;

    /// <summary>알림 수준 정규화 — 'info'/'warn'/'error' 셋 중 하나로.</summary>
    public static string NormalizeLevel(string? level)
        => FlowWords.NormalizeLevel(level) switch
        {
            "error" or "fatal" => "error",
            "warn" => "warn",
            _ => "info",
        };

    /// <summary>
    /// 보낼 본문(title/body/level, 있으면 kind)을 만든다. <paramref name="extra"/> 로 부가 필드를 더할 수 있다.
    /// </summary>
    public static MultipartFormDataContent Form(
        string? title, string? body, string? level, string? kind = null,
        Action<MultipartFormDataContent>? extra = null)
    {
        // title/body/level 은 빈 값이어도 항상 보낸다. kind 는 있을 때만 더한다.
        var form = new MultipartFormDataContent
        {
            { new StringContent(Cut(title, MaxTitleLength)), "title" },
            { new StringContent(Cut(body, MaxBodyLength)), "body" },
            { new StringContent(NormalizeLevel(level)), "level" },
        };
        // Kind is added after the fixed fields, and extra runs last, so it can add to or follow
        // them.
        if (!string.IsNullOrEmpty(kind)) form.Add(new StringContent(kind), "kind");
        extra?.Invoke(form);
        return form;
    }

    /// <summary>
    /// 서버 알림 전송.
    ///  1) 제한 시간 기본 15초
    ///  2) 429 → <c>Retry-After</c> 기준(없으면 2분, 5초~15분으로 조인)에 0~30초 무작위 지연을 얹어 최대 3번 다시 보낸다
    ///  3) 다시 보내기를 기다리는 알림이 <see cref="MaxDeferred"/>건을 넘으면 보내지 않고 버린다(경고 로그)
    ///  4) 다시 보내기의 실패는 로그로 남기고 버린다
    /// <paramref name="extra"/> 는 본문에 부가 필드를 더할 때 쓴다. 성공 기준은 <see cref="FlowApiResponse.IsSuccess"/>.
    /// </summary>
    public static async Task<FlowApiResponse> SendAsync(
        FlowServerApi api,
        string? title, string? body, string? level,
        string? kind = null,
        Action<MultipartFormDataContent>? extra = null,
        TimeSpan? timeout = null,
        bool deferOnRateLimit = true,
        CancellationToken ct = default)
        => (await SendWithDeferAsync(api, title, body, level, kind, extra, timeout, deferOnRateLimit, ct).ConfigureAwait(false)).Response;

    /// <summary>
    /// <see cref="SendAsync"/> + "429 로 다시 보내기에 넣었는가".
    /// </summary>
    public static async Task<(FlowApiResponse Response, bool Deferred)> SendWithDeferAsync(
        FlowServerApi api,
        string? title, string? body, string? level,
        string? kind = null,
        Action<MultipartFormDataContent>? extra = null,
        TimeSpan? timeout = null,
        bool deferOnRateLimit = true,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(api);

        // A factory rather than one form, because every send, including token retries and resends,
        // needs new content.
        Func<HttpContent> make = () => Form(title, body, level, kind, extra);
        TimeSpan to = timeout ?? DefaultTimeout;
        var r = await api.SendAsync(HttpMethod.Post, Route, make, to, ct: ct).ConfigureAwait(false);
        // Short-circuits, so TryDefer (which uses a slot) runs only for a real 429.
        bool deferred = deferOnRateLimit && IsRateLimited(r) && TryDefer(api, make, to, r.RetryAfter);
        return (r, deferred);
    }

    /// <summary>기본 다시 보내기 대기 — 서버가 <c>Retry-After</c> 를 주면 그 시간을 쓴다(구간 안에서).</summary>
    public static readonly TimeSpan DefaultDeferDelay = TimeSpan.FromMinutes(2);

    /// <summary>최소 다시 보내기 대기.</summary>
    internal static readonly TimeSpan MinDeferDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 다시 보내기 대기 실행 — 단위 검증에서 대기 없이 확인할 수 있게 바꿀 수 있다.
    /// </summary>
    internal static Func<TimeSpan, Task> DeferWait = d => Task.Delay(d);

    /// <summary>다시 보내기 추가 지연원 — 기본은 0~30초.</summary>
    internal static Func<TimeSpan> DeferJitter = () => TimeSpan.FromSeconds(Random.Shared.Next(0, 31));

    /// <summary>다시 보내기에 넣는다. 가득 찼으면 false(버린다).</summary>
    private static bool TryDefer(
        FlowServerApi api, Func<HttpContent> make,
        TimeSpan timeout, TimeSpan? retryAfter)
    {
        // Increment first and then check, so concurrent callers cannot both take the last slot. An
        // over-limit increment is undone.
        if (Interlocked.Increment(ref _deferred) > MaxDeferred)
        {
            Interlocked.Decrement(ref _deferred);
            DiagLog.Warn("FlowServerNotify", $"429 — 미뤄 둔 알림이 {MaxDeferred}건이라 이 알림은 버림");
            return false;
        }

        // Fire-and-forget. It does not observe the caller's cancellation token, so it outlives the
        // original call.
        _ = Task.Run(async () =>
        {
            try
            {
                TimeSpan? after = retryAfter;
                // 최대 3번 다시 보낸다 — 429 가 아니면 멈춘다
                for (int attempt = 1; attempt <= MaxDeferAttempts; attempt++)
                {
                    await DeferWait(DeferDelay(after, DeferJitter())).ConfigureAwait(false);
                    // No cancellation token is passed. Each resend may itself refresh the token on
                    // a 401.
                    var again = await api.SendAsync(HttpMethod.Post, Route, make, timeout).ConfigureAwait(false);
                    if (!IsRateLimited(again))
                    {
                        if (!again.IsSuccess) DiagLog.Warn("FlowServerNotify", $"미룬 알림 다시 보내기 실패({Describe(again)}) — 버림");
                        return;
                    }
                    // A missing Retry-After on this reply sends the next wait back to the default.
                    after = again.RetryAfter;   // 서버가 준 시간이 있으면 다음 대기에 쓴다
                }
                DiagLog.Warn("FlowServerNotify", $"미룬 알림이 {MaxDeferAttempts}번 모두 429 — 버림");
            }
            catch (Exception e) { DiagLog.Warn("FlowServerNotify", $"미룬 알림 다시 보내기 예외 — 버림: {e.Message}"); }
            finally
            {
                // The slot is freed on every exit path: success, other failure, exhausted attempts
                // or exception.
                Interlocked.Decrement(ref _deferred);
            }
        });
        return true;
    }

    /// <summary>로그용 한 줄 요약.</summary>
    public static string Describe(FlowApiResponse r)
    {
        ArgumentNullException.ThrowIfNull(r);
        return r.Failure == FlowApiFailure.None
            ? "HTTP " + ((int)r.Status).ToString(CultureInfo.InvariantCulture)
            : r.Failure.ToString();
    }

    internal static string Cut(string? s, int max)
    {
        s ??= "";
        // Keeps the result at exactly max characters. For example, 150 characters with max 100
        // become 99 plus "…". Requires max ≥ 1.
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }
}

/*
 * Finds the machine's public IP address by asking a fixed list of HTTP services in turn and
 * keeping the first reply that parses as an address. A single lock guards the cache. A fresh value
 * is returned without any request. When nothing is cached, a failed round blocks new attempts for
 * RetryGap. When every service fails, an older cached value is still returned until it reaches
 * StaleLimit. Outcomes are logged and passed to an optional diagnostic hook.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DorraTra.Core.Logging;
using DorraTra.Core.Net.Http;

namespace DorraTra.Core.Net;

public static class PublicIpEndpoints
{
    /// <summary>
    /// GetAsync queries these in array order and stops at the first valid answer.
    /// </summary>
    public static readonly string[] All =
    {
        "https://api.ipify.org",
        "https://checkip.amazonaws.com",
        "https://icanhazip.com",
        "https://ifconfig.me/ip"
    };

    
    public static string Primary => All[0];

    public static bool TryParse(string? body, out string ip)
    {
        ip = "";
        // Trimming removes the trailing newline some services append; both IPv4 and IPv6 text
        // parse, and ip is only meaningful when true is returned.
        var t = body?.Trim();
        if (string.IsNullOrEmpty(t) || !IPAddress.TryParse(t, out _))
        {
            return false;
        }

        ip = t;
        return true;
    }
}

public static class PublicIpResolver
{
    public static TimeSpan PerEndpointTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public static TimeSpan FreshFor { get; set; } = TimeSpan.FromMinutes(5);

    public static TimeSpan StaleLimit { get; set; } = TimeSpan.FromMinutes(30);

    public static TimeSpan RetryGap { get; set; } = TimeSpan.FromSeconds(60);

    public static Action<string>? OnDiagnostic { get; set; }

    public static (string? IpOrNull, TimeSpan Age) LastKnown
    {
        get
        {
            lock (Gate)
            {
                // Age is TimeSpan.MaxValue when nothing is cached, so callers can compare it
                // against a limit without a null check.
                return (_cached,
                        _cached == null ? TimeSpan.MaxValue : DateTime.UtcNow - _cachedAtUtc);
            }
        }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            _cached = null;
            _cachedAtUtc = DateTime.MinValue;
            _failedAtUtc = DateTime.MinValue;
        }
    }

    public static async Task<string?> GetAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        lock (Gate)
        {
            // With the defaults, a value cached 3 minutes ago is returned immediately, while one
            // cached 6 minutes ago triggers a new round of requests.
            if (_cached != null && now - _cachedAtUtc < FreshFor)
            {
                return _cached;
            }

            // The retry gap applies only while nothing is cached; with an older value present,
            // every call past FreshFor queries the services again.
            if (_cached == null && now - _failedAtUtc < RetryGap)
            {
                return null;
            }
        }

        var firstReason = "";
        foreach (var url in PublicIpEndpoints.All)
        {
            try
            {
                // The linked source gives each service its own PerEndpointTimeout while still
                // honouring the caller's token.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(PerEndpointTimeout);
                var body = await SharedHttpClient.Instance.GetStringAsync(url, timeout.Token).ConfigureAwait(false);
                if (PublicIpEndpoints.TryParse(body, out var ip))
                {
                    lock (Gate)
                    {
                        _cached = ip;
                        _cachedAtUtc = DateTime.UtcNow;
                    }

                    return ip;
                }

                // Only the first failure reason is kept, and it appears in the final report.
                if (firstReason.Length == 0)
                {
                    firstReason = HostOf(url) + ": 응답이 IP 형식이 아님(" + Snippet(body) + ")";
                }
            }
            catch (Exception ex)
            {
                // A caller cancellation propagates instead of moving on to the next service. A
                // per-service timeout also arrives as OperationCanceledException, but ct is not
                // cancelled, so it is recorded as no reply.
                ct.ThrowIfCancellationRequested();
                if (firstReason.Length == 0)
                {
                    firstReason = ex is OperationCanceledException
                        ? HostOf(url) + ": " + Describe(PerEndpointTimeout) + " 안에 응답 없음"
                        : HostOf(url) + ": " + ex.GetBaseException().Message;
                }
            }
        }

        string? stale;
        TimeSpan staleAge;
        lock (Gate)
        {
            // Recording the failure time starts the RetryGap window checked at the top.
            _failedAtUtc = DateTime.UtcNow;
            stale = _cached;
            staleAge = _cached == null ? TimeSpan.MaxValue : DateTime.UtcNow - _cachedAtUtc;
            // With the defaults, a value cached 20 minutes ago is still returned after a failed
            // round, while one cached 35 minutes ago is discarded and null is returned.
            if (stale != null && staleAge >= StaleLimit)
            {
                _cached = null;
                stale = null;
            }
        }

        if (stale != null)
        {
            Report("공인 IP 조회 실패(" + firstReason + ") — " + staleAge.TotalMinutes.ToString("F0")
                 + "분 전 값을 그대로 씁니다: " + stale);
            return stale;
        }

        Report("공인 IP 조회 실패(" + firstReason + ")"
             + (staleAge != TimeSpan.MaxValue ? " — 직전 값이 너무 오래돼 버립니다(옛 IP 보고 방지)" : ""));
        return null;
    }

    private static void Report(string message)
    {
        DiagLog.Info("PublicIpResolver", message ?? "");
        try
        {
            OnDiagnostic?.Invoke(message);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("PublicIpResolver", "진단 훅 실패: " + ex.Message);
        }
    }

    /// <summary>
    /// For example, 5 seconds prints as "5" with a seconds unit, and 500 ms prints as "500" with
    /// "ms".
    /// </summary>
    private static string Describe(TimeSpan t)
        => t.TotalSeconds >= 1 ? t.TotalSeconds.ToString("F0") + "초" : t.TotalMilliseconds.ToString("F0") + "ms";

    private static string HostOf(string url)
    {
        try
        {
            return new Uri(url).Host;
        }
        catch (UriFormatException)
        {
            return url;
        }
    }

    private static string Snippet(string? body)
    {
        var b = (body ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks are flattened and the body is cut to 60 characters plus an ellipsis, so the
        // report stays on one short line.
        return b.Length > 60 ? b[..60] + "…" : b;
    }

    private static readonly object Gate = new();
    private static string? _cached;
    private static DateTime _cachedAtUtc = DateTime.MinValue;
    private static DateTime _failedAtUtc = DateTime.MinValue;
}

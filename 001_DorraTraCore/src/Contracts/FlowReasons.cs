namespace DorraTra.Core.Contracts;

/// <summary>사유값 표 — <see cref="FlowResult.Reason"/> 에 실리는 문자열.</summary>
public static class FlowReasons
{
    public const string Ok = "ok";
    public const string Error = "error";
    public const string Usage = "usage";
    public const string Password = "password";
    public const string Engine = "engine";
    public const string Timeout = "timeout";
    public const string LoginRequired = "login-required";
    public const string NotRunning = "not-running";
    public const string Partial = "partial";
    public const string Canceled = "canceled";
    public const string Busy = "busy";
    public const string Unsupported = "unsupported";
    public const string Refused = "refused";
    public const string NotFound = "not-found";
    public const string Forbidden = "forbidden";
    public const string Offline = "offline";

    /// <summary>코드에서 사유를 짓는다 — 표에 없는 코드는 <see cref="Error"/>.</summary>
    public static string For(int code) => code switch
    {
        0 => Ok,
        2 => Usage,
        3 => Password,
        4 => Engine,
        5 => Timeout,
        6 => LoginRequired,
        7 => NotRunning,
        11 => Partial,
        12 => Canceled,
        13 => Busy,
        14 => Unsupported,
        15 => Refused,
        16 => NotFound,
        17 => Forbidden,
        18 => Offline,
        _ => Error,
    };

    /// <summary>사유에서 코드를 짓는다 — 모르는 사유·<c>null</c> 은 <paramref name="fallback"/>(보통 <c>1</c> 실패).</summary>
    public static int CodeFor(string? reason, int fallback = 1) =>
        (reason ?? "").Trim().ToLowerInvariant() switch
        {
            Ok => 0,
            Usage => 2,
            Password => 3,
            Engine => 4,
            Timeout => 5,
            LoginRequired => 6,
            NotRunning => 7,
            Partial => 11,
            Canceled or "cancelled" => 12,   // 영국식 철자도 받는다
            Busy => 13,
            Unsupported => 14,
            Refused => 15,
            NotFound => 16,
            Forbidden => 17,
            Offline => 18,
            _ => fallback,
        };
}

/*
 * Converts between integer flow codes and the lowercase reason strings carried in results. For
 * maps a code to its reason, and any code without its own arm, including FlowCodes.Failed, gives
 * "error". CodeFor trims and lowercases the reason and falls back, to Failed by default, for null,
 * blank or unknown text. FlowContract.ToJson and FlowResult.Failure fill their reasons through
 * For.
 */
namespace DorraTra.Core.Contracts;

/// <summary>사유값 표 — <see cref="FlowResult.Reason"/> 에 실리는 문자열.</summary>
public static class FlowReasons
{
    /// <summary>
    /// CodeFor lowercases its input before matching, so each constant must stay lowercase or it can
    /// never match.
    /// </summary>
    public const string Ok = "ok";
    /// <summary>
    /// CodeFor has no arm for "error", so it maps back to the fallback: Failed → "error" → Failed
    /// with the default.
    /// </summary>
    public const string Error = "error";
    public const string Usage = "usage";
    public const string Password = "password";
    public const string Engine = "engine";
    public const string Timeout = "timeout";
    /// <summary>
    /// Only the hyphenated spelling matches; "login_required" gets the fallback code.
    /// </summary>
    public const string LoginRequired = "login-required";
    public const string NotRunning = "not-running";
    public const string Partial = "partial";
    /// <summary>
    /// CodeFor also accepts "cancelled", but For only ever produces this spelling.
    /// </summary>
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
        FlowCodes.Ok => Ok,
        FlowCodes.Usage => Usage,
        FlowCodes.Password => Password,
        FlowCodes.Engine => Engine,
        FlowCodes.Timeout => Timeout,
        FlowCodes.LoginRequired => LoginRequired,
        FlowCodes.NotRunning => NotRunning,
        FlowCodes.Partial => Partial,
        FlowCodes.Canceled => Canceled,
        FlowCodes.Busy => Busy,
        FlowCodes.Unsupported => Unsupported,
        FlowCodes.Refused => Refused,
        FlowCodes.NotFound => NotFound,
        FlowCodes.Forbidden => Forbidden,
        FlowCodes.Offline => Offline,
        _ => Error,
    };

    /// <summary>사유에서 코드를 짓는다 — 모르는 사유·<c>null</c> 은 <paramref name="fallback"/>(보통 <c>1</c> 실패).</summary>
    public static int CodeFor(string? reason, int fallback = FlowCodes.Failed) =>
        (reason ?? "").Trim().ToLowerInvariant() switch
        {
            Ok => FlowCodes.Ok,
            Usage => FlowCodes.Usage,
            Password => FlowCodes.Password,
            Engine => FlowCodes.Engine,
            Timeout => FlowCodes.Timeout,
            LoginRequired => FlowCodes.LoginRequired,
            NotRunning => FlowCodes.NotRunning,
            Partial => FlowCodes.Partial,
            Canceled or "cancelled" => FlowCodes.Canceled,   // 영국식 철자도 받는다
            Busy => FlowCodes.Busy,
            Unsupported => FlowCodes.Unsupported,
            Refused => FlowCodes.Refused,
            NotFound => FlowCodes.NotFound,
            Forbidden => FlowCodes.Forbidden,
            Offline => FlowCodes.Offline,
            _ => fallback,
        };
}

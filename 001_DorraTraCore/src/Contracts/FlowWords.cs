using System;
using System.Collections.Generic;

namespace DorraTra.Core.Contracts;

/// <summary>
/// Small shared dictionaries for protocol strings/status/log labels.
///
/// Components use these words for heartbeat statuses, health levels, log
/// levels and run outcomes when they make decisions.
///
/// Alias maps are used for receive normalization only.
/// </summary>
public static class FlowWords
{
    /// <summary>Heartbeat running status.</summary>
    public const string Running = "running";
    /// <summary>Heartbeat idle status.</summary>
    public const string Idle = "idle";

    /// <summary>
    /// Health levels share the spellings "warn" and "error" with the log levels, so one normalized
    /// word serves both.
    /// </summary>
    public const string LevelOk = "ok";
    public const string LevelWarn = "warn";
    public const string LevelError = "error";

    public const string LogTrace = "trace";
    public const string LogDebug = "debug";
    public const string LogInfo = "info";
    public const string LogWarn = "warn";
    public const string LogError = "error";
    public const string LogFatal = "fatal";

    /// <summary>Lowercase receive spellings mapped to canonical words.</summary>
    public static readonly IReadOnlyDictionary<string, string> LevelAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["err"] = LogError, ["error"] = LogError, ["fail"] = LogError, ["failed"] = LogError,
            ["critical"] = LogFatal, ["fatal"] = LogFatal,
            ["warn"] = LogWarn, ["warning"] = LogWarn,
            ["ok"] = LevelOk, ["good"] = LevelOk, ["success"] = LevelOk,
            ["info"] = LogInfo, ["information"] = LogInfo, ["notice"] = LogInfo,
            ["debug"] = LogDebug, ["verbose"] = LogDebug,
            ["trace"] = LogTrace,
        };

    /// <summary>Run outcomes as runlog writes them.</summary>
    public const string RunSucceeded = "Succeeded";
    /// <summary>
    /// RunFailed and the other outcomes are capitalized, unlike the lower-case log and heartbeat
    /// words, and NormalizeRun returns these exact forms.
    /// </summary>
    public const string RunFailed = "Failed";
    public const string RunStopped = "Stopped";
    public const string RunInterrupted = "Interrupted";
    public const string RunTimedOut = "TimedOut";
    public const string RunCrashed = "Crashed";

    /// <summary>
    /// Returns the canonical level for a known alias, otherwise the trimmed word lower-cased; null
    /// or blank gives an empty string. "Warning|disk" gives "warn".
    /// </summary>
    public static string NormalizeLevel(string? word)
    {
        var value = (word ?? "").Trim();
        var cut = value.IndexOf('|');
        // Only the text before the first pipe counts, so a label carrying extra detail after a
        // pipe still matches an alias.
        if (cut >= 0) value = value[..cut].Trim();
        if (value.Length == 0) return "";
        // LevelAliases ignores case, so "ERR" and "err" both map to "error".
        return LevelAliases.TryGetValue(value, out var canonical) ? canonical : value.ToLowerInvariant();
    }

    /// <summary>Canonical known heartbeat status; unknown falls through.</summary>
    public static string NormalizeHeartbeat(string? status)
    {
        var value = (status ?? "").Trim();
        if (value.Length == 0) return "";
        // Only the two known statuses are folded to lower case; any other status keeps its
        // original casing.
        if (value.Equals(Running, StringComparison.OrdinalIgnoreCase)) return Running;
        if (value.Equals(Idle, StringComparison.OrdinalIgnoreCase)) return Idle;
        return value;
    }

    /// <summary>Lowercase run spellings map to canonical result words; canonical outcomes stay as-is.</summary>
    public static string NormalizeRun(string? result)
    {
        // Unlike the other normalizers, a blank or unknown result is returned trimmed with its
        // casing kept, so "Succeeded" and "SUCCESS" both end as "Succeeded".
        var value = (result ?? "").Trim();
        return RunAliases.TryGetValue(value, out var canonical) ? canonical : value;
    }

    /// <summary>Lowercase receive spellings mapped to canonical run results.</summary>
    public static readonly IReadOnlyDictionary<string, string> RunAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["succeeded"] = RunSucceeded, ["success"] = RunSucceeded, ["ok"] = RunSucceeded,
            ["done"] = RunSucceeded, ["completed"] = RunSucceeded,
            ["failed"] = RunFailed, ["fail"] = RunFailed, ["error"] = RunFailed,
            ["stopped"] = RunStopped, ["canceled"] = RunStopped, ["cancelled"] = RunStopped,
            ["aborted"] = RunStopped,
            ["interrupted"] = RunInterrupted, ["timedout"] = RunTimedOut, ["timeout"] = RunTimedOut,
            ["timed_out"] = RunTimedOut, ["crashed"] = RunCrashed, ["crash"] = RunCrashed,
        };
}

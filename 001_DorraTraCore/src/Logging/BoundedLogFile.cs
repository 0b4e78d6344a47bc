using System.Diagnostics;

namespace DorraTra.Core.Logging;

/// <summary>
/// 가벼운 유계 로그 파일 쓰기 — <see cref="RollingFileLogger"/> 파이프라인 전체를 띄울 필요 없는 경량 진단 파일용.
///
/// • **크기 유지** — 기록 전에 상한을 넘겼으면 <see cref="RollingFileLogger"/>와 같은 회전 규칙으로 파일을 회전하고,
///   최대 maxBackups 개의 백업을 보존한다.
/// • **무한 재귀 금지** — 쓰기 예외는 Trace 로만 남기고 false 를 반환한다(로거를 호출하지 않는다).
/// • 같은 경로에 대한 회전과 append 는 경로별 게이트로 직렬화한다.
/// </summary>
public static class BoundedLogFile
{
    /// <summary>진단 기본 상한 — 1MiB.</summary>
    public const long DefaultMaxBytes = 1_048_576;

    /// <summary>
    /// 쓰기 게이트 — 같은 경로에 동시 기록해도 회전과 append 가 꼬이지 않도록 경로별 1개 객체로 직렬화한다.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> Gates
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 쓰기 직전 크기 검사 후 기록 — 성공/실패 여부를 반환하며 IO 예외는 호출부로 올리지 않는다.
    /// </summary>
    public static bool Append(string path, string text, long maxBytes = DefaultMaxBytes, int maxBackups = 1)
    {
        // A null or empty path throws before the try, so it reaches the caller instead of
        // returning false.
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Empty text touches no file and counts as success.
        if (string.IsNullOrEmpty(text)) return true;
        try
        {
            // The full path is the gate key, so relative and absolute spellings of one file share
            // a gate. Keys compare case-insensitively.
            var full = Path.GetFullPath(path);
            var dir = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Limits are clamped to at least 1, so zero or negative arguments never reach the
            // rotation logic.
            var cfg = new LoggerConfig { FilePath = full, MaxFileBytes = Math.Max(1, maxBytes), MaxBackupCount = Math.Max(1, maxBackups) };
            // Gates are never removed: one object per distinct path for the life of the process.
            var gate = Gates.GetOrAdd(full, static _ => new object());
            // The lock serialises writers in this process only. Other processes are not covered by
            // it.
            lock (gate)
            {
                // Rotation is checked before appending, so the new text goes to whichever file
                // remains current after rotation.
                RollingFileLogger.RollOverIfNeeded(full, cfg);
                RollingFileLogger.AppendShared(full, text);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // Failures go only to Trace, never to DiagLog, so a logging failure cannot recurse
            // into logging.
            Trace.WriteLine($"[BoundedLogFile] 쓰기 실패({path}): {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>한 줄 쓰기 — 줄 끝에 <see cref="Environment.NewLine"/> 을 붙인다.</summary>
    public static bool AppendLine(string path, string line, long maxBytes = DefaultMaxBytes, int maxBackups = 1)
        => Append(path, (line ?? string.Empty) + Environment.NewLine, maxBytes, maxBackups);
}

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using DorraTra.Core.IO;
using DorraTra.Core.Time;

namespace DorraTra.Core.Logging;

/// <summary>
/// 크기 기준으로 굴리는 파일 로거의 공급자.
/// 포맷: [yyyy-MM-dd HH:mm:ss KST] [LVL ] [category] msg, 예외는 다음 줄 들여쓰기.
/// </summary>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    /// <summary>게이트를 통과해 파일에 쓰려고 한 줄(요약 줄 포함)을 알린다. 핸들러는 파일 잠금
    /// 밖·로그 호출 스레드에서 불리며, 핸들러 예외는 삼킨다.</summary>
    public event Action<string>? LineWritten;

    private readonly LoggerConfig _config;
    private readonly LogRateGate _gate;
    private readonly object _fileLock = new();
    private readonly ConcurrentDictionary<string, RollingFileLogger> _loggers = new();
    private int _disposed;

    public RollingFileLoggerProvider(LoggerConfig config)
    {
        _config = config;
        _gate = LogRateGate.FromConfig(config);
        var dir = Path.GetDirectoryName(config.FilePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }

    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, static (k, self) => new RollingFileLogger(self, k), this);

    /// <summary>게이트가 억제한 누적 건수(반복 억제 + 분당 상한).</summary>
    public long SuppressedCount => _gate.Suppressed;

    /// <summary>남은 반복/상한 요약을 파일에 쓴다 — Dispose에서도 불린다.</summary>
    public void FlushSummaries()
    {
        var pending = new List<LogRateGate.Emit>(4);
        _gate.FlushSummaries(pending);
        RollingFileLogger.WriteEmits(this, pending);
    }

    public void Dispose()
    {
        // Only the first Dispose flushes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        FlushSummaries();
        _loggers.Clear();
    }

    internal LoggerConfig Config => _config;
    internal object FileLock => _fileLock;
    internal LogRateGate Gate => _gate;

    /// <summary>줄이 파일에 쓰인 직후 구독자에게 알린다 — 핸들러 예외는 삼킨다(진단 경로가
    /// 구독자 때문에 깨지지 않게).</summary>
    internal void OnLineWritten(string line)
    {
        try { LineWritten?.Invoke(line); }
        catch (Exception ex) { Trace.WriteLine("[RollingFileLogger] LineWritten 핸들러 예외: " + ex.Message); }
    }
}

/// <summary>
/// 카테고리별 ILogger. <c>BeginScope</c>는 스코프를 쓰지 않는다(null).
/// </summary>
public sealed class RollingFileLogger : ILogger
{
    private readonly RollingFileLoggerProvider _provider;
    private readonly string _category;

    internal RollingFileLogger(RollingFileLoggerProvider provider, string category)
    {
        _provider = provider;
        // With ShortenCategory set, only the part after the last dot is kept, so "A.B.Cache" logs
        // as "Cache".
        _category = provider.Config.ShortenCategory
            ? (category.Contains('.') ? category[(category.LastIndexOf('.') + 1)..] : category)
            : category;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => logLevel >= _provider.Config.MinLevel;

    [System.ThreadStatic]
    private static bool _inLog;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
            return;
        // 재진입 차단 — 로그 처리 중 같은 스레드에서 다시 Log가 불리면 무시한다.
        if (_inLog)
            return;
        _inLog = true;
        try
        {
            var msg = formatter(state, exception) ?? string.Empty;

            // 게이트 판정은 게이트 잠금 안에서, 파일 쓰기는 그 잠금 밖인 여기에서 한다.
            var pending = new List<LogRateGate.Emit>(2);
            // The return value is ignored; pending may still hold summaries to write even when the
            // line itself was suppressed.
            _provider.Gate.Admit(LogRateGate.MakeKey(_category, logLevel, msg, exception), logLevel, _category, msg, exception, pending);
            WriteEmits(_provider, pending);
        }
        finally
        {
            _inLog = false;
        }
    }

    internal static string LevelTag(LogLevel logLevel) => logLevel switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INFO",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRIT",
        _ => "NONE",
    };

    internal static string FormatLine(LogLevel level, string category, string msg, Exception? exception)
    {
        // InvariantCulture — 시스템 로캘에 따라 포맷이 달라지지 않게 한다.
        var line = $"[{KstClock.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} KST] [{LevelTag(level),-4}] [{category}] {msg}";
        if (exception != null)
            line += Environment.NewLine + "  " + exception;
        // Redaction runs on the whole formatted line, including the exception text and repeat
        // summaries.
        return LogRedaction.Apply(line);
    }

    /// <summary>게이트가 골라 낸 줄을 실제 파일에 쓰고 구독자에게 알린다 — 게이트 잠금 밖에서 부른다.</summary>
    internal static void WriteEmits(RollingFileLoggerProvider provider, List<LogRateGate.Emit> pending)
    {
        // Called both from inside Log, where the flag is already set, and from FlushSummaries;
        // only the outermost caller clears it.
        var first = !_inLog;
        _inLog = true;
        try
        {
            foreach (var emit in pending)
            {
                var line = FormatLine(emit.Level, emit.Category, emit.Text, emit.Exception);
                WriteLine(provider, line);
                provider.OnLineWritten(line);
            }
        }
        finally
        {
            if (first) _inLog = false;
        }
    }

    private static void WriteLine(RollingFileLoggerProvider provider, string line)
    {
        var cfg = provider.Config;
        var path = cfg.FilePath;
        try
        {
            lock (provider.FileLock)
            {
                RollOverIfNeeded(path, cfg);
                // Rollover and append share the lock, so within one process no line is written
                // between the size check and the rename.
                AppendShared(path, line + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[RollingFileLogger] 쓰기 실패: {ex.Message}");
        }
    }

    // 공유 위반 시 재시도 간격(ms).
    private static readonly int[] AppendRetryDelaysMs = [10, 30, 80];

    /// <summary>
    /// 공유 append — 다른 쪽이 파일을 막아 공유 위반이 나면 짧게 기다렸다가 최대 세 번 다시 시도하고,
    /// 그래도 실패하거나 다른 오류면 예외를 그대로 되던진다.
    /// </summary>
    internal static void AppendShared(string path, string text)
    {
        var data = Encoding.UTF8.GetBytes(text);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The share flags let other processes read, append and rename or delete the file
                // while it is open; a buffer size of 1 effectively disables FileStream's
                // buffering.
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 1,
                    FileOptions.None);
                fs.Write(data, 0, data.Length);
                break;
            }
            catch (IOException ex) when (attempt < AppendRetryDelaysMs.Length && IsSharingViolation(ex))
            {
                Thread.Sleep(AppendRetryDelaysMs[attempt]);
            }
        }
    }

    /// <summary>
    /// ERROR_SHARING_VIOLATION(32) 또는 ERROR_LOCK_VIOLATION(33)인지 — 상대가 공유를 풀면 낫는 문제만
    /// 재시도한다. 그 밖의 오류는 바로 실패시킨다.
    /// </summary>
    private static bool IsSharingViolation(IOException ex) =>
        (ex.HResult & 0xFFFF) is 32 or 33;

    /// <summary>
    /// 롤오버의 프로세스 간 상호 배제에 쓰는 뮤텍스 이름 — 로그 파일 경로마다 하나.
    /// </summary>
    private static string RolloverMutexName(string path)
    {
        // 전체 경로를 대문자로 정규화한 UTF-8의 SHA-256 앞 12바이트를 16진수(24자)로.
        var norm = Path.GetFullPath(path).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(norm));
        return "Local\\DorraTra.RollingLog."
            + Convert.ToHexString(hash.AsSpan(0, 12));
    }

    /// <summary>파일이 상한을 넘었으면 뮤텍스를 잡고 굴린다.</summary>
    internal static void RollOverIfNeeded(string path, LoggerConfig cfg)
    {
        // 잠금을 바로 잡지 못하면 이번에는 롤오버를 건너뛴다 — 쓰기는 그대로 이어진다.
        try
        {
            if (!File.Exists(path))
                return;
            if (new FileInfo(path).Length <= cfg.MaxFileBytes)
                return;
            using var gate = NamedMutexLock.OpenLegacy(RolloverMutexName(path));
            bool got;
            // A zero timeout means another holder makes this call skip the rollover instead of
            // blocking the write.
            try { got = gate.WaitOne(0); }
            catch (AbandonedMutexException) { got = true; }
            if (!got)
                return;
            try { RollOverCore(path, cfg); }
            finally { gate.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[RollingFileLogger] rollover 잠금/판정 실패 ({path}): {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void RollOverCore(string path, LoggerConfig cfg)
    {
        try
        {
            if (!File.Exists(path))
                return;  // 부재 재확인
            // The size is checked again under the mutex because another process may have rolled
            // the file after the first check.
            if (new FileInfo(path).Length <= cfg.MaxFileBytes)
                return;  // 그사이 다른 쪽이 이미 굴렸다
            var oldest = $"{path}.bak{cfg.MaxBackupCount}";
            if (File.Exists(oldest))
                File.Delete(oldest);  // 가장 오래된 보관분 버림
            // Backups shift from the highest index down so that none is overwritten before it has
            // moved.
            for (var i = cfg.MaxBackupCount - 1; i >= 1; i--)
            {
                var from = $"{path}.bak{i}";
                var to = $"{path}.bak{i + 1}";
                if (File.Exists(from))
                    File.Move(from, to, overwrite: true);
            }
            // Because the current file becomes .bak1 last, a failure part-way leaves the live file
            // in place and logging continues.
            File.Move(path, path + ".bak1", overwrite: true);
            // 다음 AppendShared가 Append로 새 파일 생성
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[RollingFileLogger] rollover 실패 ({path}): {ex.GetType().Name}: {ex.Message}");
        }
    }
}

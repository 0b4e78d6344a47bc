using System.Diagnostics;
using Microsoft.Extensions.Logging;
using DorraTra.Core.IO;
using DorraTra.Core.Text;
using DorraTra.Core.Time;
namespace DorraTra.Core.Logging;

/// <summary>
/// Core 진단 로그 — 영역 문자열을 카테고리로 하는 파일 로거(<see cref="RollingFileLoggerProvider"/>)의 정적 진입점.
///
/// • 표준 규약: 카테고리=영역 문자열, 레벨=Information/Warning/Error/Debug.
/// • 설정 API 와 Bootstrap 은 같은 락 안에서 Provider 를 교체·설치한다.
/// </summary>
public static class DiagLog
{
    /// <summary>
    /// Null until configured. While null, For returns NullLogger and every write is dropped.
    /// </summary>
    private static RollingFileLoggerProvider? _provider;
    /// <summary>
    /// The failure flag is sticky: only a successful Configure clears it. EnsureConfigured never
    /// retries after a failure.
    /// </summary>
    private static bool _configureFailed; // 설치에 실패했으면 EnsureConfigured 가 되풀이 시도하지 않는다
    /// <summary>
    /// 0 or 1. The ProcessExit handler is attached at most once across repeated Configure calls.
    /// </summary>
    private static int _exitHooked;

    /// <summary>
    /// 로그 파일에 한 줄이 기록된 직후 호출되는 선택적 관찰 지점. 핸들러 예외는 Trace 로만 남긴다.
    /// </summary>
    public static event Action<string>? LineWritten;

    public static bool IsConfigured => _provider is not null;

    /// <summary>
    /// 쓰고 있는 파일 경로 — 미설정 시 null.
    /// </summary>
    public static string? FilePath => _provider?.Config.FilePath;

    /// <summary>소음 억제로 건너뛴 줄 수 — 비설정 시 0.</summary>
    public static long SuppressedCount => _provider?.SuppressedCount ?? 0;

    /// <summary>억제 요약 줄을 지금 파일에 적는다(앱 종료 시점에 호출).</summary>
    public static void FlushSummaries()
    {
        // Swallows everything because it also runs from ProcessExit, where a throw has nowhere
        // useful to go.
        try { _provider?.FlushSummaries(); } catch (Exception) { /* best-effort */ }
    }

    /// <summary>프로세스 종료 시 억제 요약 flush(최초 1회만 등록).</summary>
    private static void HookProcessExit()
    {
        // Exchange makes concurrent first calls register only one handler.
        if (Interlocked.Exchange(ref _exitHooked, 1) != 0) return;
        try { AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushSummaries(); }
        catch (Exception) { /* 등록 실패는 무해 */ }
    }

    // 설정 API 와 Bootstrap 은 같은 락 안에서 Provider 를 교체한다.
    private static readonly object _initLock = new(); // EnsureConfigured 경쟁 방지

    /// <summary>설정 객체를 명시적으로 전달해 Provider 를 설치·교체한다.</summary>
    public static void Configure(LoggerConfig config)
    {
        lock (_initLock)
        {
            try
            {
                // 먼저 새 Provider 를 연결·발행한 뒤 이전 Provider 를 폐기한다.
                var old = _provider;
                // If construction throws, _provider still holds the old provider. Logging
                // continues there while the failure flag is set.
                var replacement = new RollingFileLoggerProvider(config);
                replacement.LineWritten += OnProviderLine;
                // The new provider is published before the old one is disposed, so For never sees
                // null during a swap.
                _provider = replacement;
                _configureFailed = false; // 성공했으면 실패 표식 내림
                HookProcessExit();
                if (old is not null)
                {
                    // Detached before disposal, so anything the old provider emits afterwards
                    // never reaches LineWritten.
                    old.LineWritten -= OnProviderLine;
                    old.Dispose();
                }
            }
            catch (Exception ex)
            {
                _configureFailed = true;
                NoteConfigureFailure(nameof(Configure), ex);
            }
        }
    }

    /// <summary>
    /// 지연 초기화 — Provider 가 이미 있거나 이전 설치가 실패했으면 아무것도 하지 않는다(설정 팩토리도 부르지 않는다).
    /// </summary>
    public static void EnsureConfigured(Func<LoggerConfig> configFactory)
    {
        // The unlocked check may read a stale value. The locked re-check below makes the decision.
        if (_provider is not null || _configureFailed) return; // 락 없는 빠른 점검
        lock (_initLock)
        {
            if (_provider is not null || _configureFailed) return; // 잠근 뒤 재확인(경쟁 등록 차단)
            try
            {
                // The factory runs under the lock. If it throws, that sets the failure flag just
                // as a constructor failure does.
                var p = new RollingFileLoggerProvider(configFactory());
                p.LineWritten += OnProviderLine;
                _provider = p;
                HookProcessExit();
            }
            catch (Exception ex) { _configureFailed = true; NoteConfigureFailure(nameof(EnsureConfigured), ex); }
        }
    }

    /// <summary>
    /// 표준 부팅 — 진단 설치(이미 설치돼 있으면 그대로 둔다), 시작 마커 기록, Trace-Bridge 설치를 한 번에 한다.
    /// </summary>
    public static void Bootstrap(
        string appId, string filePath, LogLevel minLevel = LogLevel.Information,
        long maxFileBytes = 524_288, int maxBackups = 1)
    {
        // Only filePath is validated here. appId is used only in the marker text.
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        // If a provider already exists, these settings, minLevel included, are ignored. The marker
        // below is still written.
        EnsureConfigured(() => new LoggerConfig
        {
            FilePath = filePath,
            MaxFileBytes = maxFileBytes,
            MaxBackupCount = maxBackups,
            MinLevel = minLevel,
            ShortenCategory = false,
        });
        // Written at Information level, so it reaches the file only if the active provider admits
        // Information.
        Info("App", $"=== {appId} 시작 (PID={Environment.ProcessId}, .NET={Environment.Version}) ==="); // 첫 줄 = 부팅 마커
        TraceBridge.Install("Trace", 2000, 600, 15);
    }

    private static void OnProviderLine(string line)
    {
        // Observer exceptions stop here and never reach the provider's write path.
        try { LineWritten?.Invoke(line); }
        catch (Exception hex) { Trace.WriteLine("[DiagLog] LineWritten 핸들러 예외: " + hex.Message); }
    }

    /// <summary>카테고리 로거 핸들 — ILogger 로 직접 쓸 때의 진입점. 미설정 시 NullLogger.</summary>
    public static ILogger For(string category) => _provider?.CreateLogger(category) ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    /// <summary>레벨 활성 여부 — 무거운 메시지 조립 전 사전 점검용.</summary>
    public static bool IsEnabled(LogLevel level) => _provider is { } p && level >= p.Config.MinLevel;

    /// <summary>
    /// msg is passed as the single {Msg} argument, so braces inside it are never parsed as template
    /// holes.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> _logDebug = LoggerMessage.Define<string>(LogLevel.Debug, default, "{Msg}");
    private static readonly Action<ILogger, string, Exception?> _logInfo = LoggerMessage.Define<string>(LogLevel.Information, default, "{Msg}");
    private static readonly Action<ILogger, string, Exception?> _logWarn = LoggerMessage.Define<string>(LogLevel.Warning, default, "{Msg}");
    private static readonly Action<ILogger, string, Exception?> _logError = LoggerMessage.Define<string>(LogLevel.Error, default, "{Msg}");
    /// <summary>
    /// Every call resolves the logger through For, so after Configure swaps providers the next call
    /// writes through the new one.
    /// </summary>
    public static void Debug(string area, string msg) => _logDebug(For(area), msg, null);
    public static void Info(string area, string msg) => _logInfo(For(area), msg, null);
    public static void Warn(string area, string msg) => _logWarn(For(area), msg, null);
    public static void Warn(string area, string msg, Exception ex) => _logWarn(For(area), msg, ex);
    public static void Error(string area, string msg) => _logError(For(area), msg, null);
    public static void Error(string area, string msg, Exception ex) => _logError(For(area), msg, ex);
    /// <summary>
    /// The message becomes "IOException: text", and the exception is also attached for the stack.
    /// </summary>
    public static void Warn(string area, Exception ex) => _logWarn(For(area), ex.GetType().Name + ": " + ex.Message, ex);
    public static void Error(string area, Exception ex) => _logError(For(area), ex.GetType().Name + ": " + ex.Message, ex);

    /// <summary>
    /// 경고를 기록하고, Trace-Bridge 가 없거나 로그가 미설정이면 Trace 에도 남긴다.
    /// </summary>
    internal static void WarnWithTrace(string area, string traceTag, string msg)
    {
        Warn(area, msg);
        // Also sent to Trace when either the bridge is missing or the file log is not configured.
        if (!TraceBridge.IsInstalled || !IsConfigured) Trace.WriteLine($"[{traceTag}] {msg}");
    }

    /// <summary>
    /// 마지막 로그 설치 실패 사유.
    /// </summary>
    public static string? LastConfigureError { get; private set; }

    private static void NoteConfigureFailure(string where, Exception ex)
    {
        string msg = $"{where} 실패: {ex.GetType().Name}: {ex.Message}";
        // Only the latest failure is kept in memory. The temp file below accumulates every failure
        // as its own line.
        LastConfigureError = msg;
        Trace.WriteLine("[DiagLog] " + msg);
        try
        {
            var path = Path.Combine(Path.GetTempPath(), "DorraTra-diaglog-failed.txt");
            File.AppendAllText(path, $"{KstClock.Timestamp()} KST [{Environment.ProcessId}] {System.Diagnostics.Process.GetCurrentProcess().ProcessName}: {msg}{Environment.NewLine}");
        }
        catch (Exception fex) when (fex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { Trace.WriteLine("[DiagLog] 실패 기록 파일 쓰기도 실패: " + fex.Message); }
    }

    /// <summary>
    /// 최근 N줄 읽기 — 로그 탭 표시용.
    /// 읽기 실패는 예외로 올리지 않고 메시지 문자열로 준다. <paramref name="emptyMessage"/>는 파일이 없을 때 보여줄 문구.
    /// </summary>
    public static string ReadRecent(int lines = 200, string? emptyMessage = null)
    {
        try
        {
            var path = FilePath;
            // With no configured path or no file on disk, this returns emptyMessage, or "" when
            // that is null.
            if (path is null || !File.Exists(path)) return emptyMessage ?? string.Empty;
            var r = SharedFile.TryReadAllText(path, out var text, 5, 50, null);
            // If the file vanished between the check and the read, the NotFound status still
            // yields emptyMessage.
            if (text is null)
                return r is SharedReadStatus.NotFound ? emptyMessage ?? string.Empty : LibraryText.Format("Core_Log_ReadFailedFormat", "(로그 읽기 실패: {0})", new object[] { r });
            var all = text.Split('\n');
            var take = all.Length;
            // "a\nb\n" splits into ["a","b",""], so take becomes 2.
            if (take > 0 && all[take - 1].Length == 0) take--; // 끝 개행으로 생긴 빈 꼬리 줄
            // Example: 300 lines with lines=200 gives start=100. A negative count is treated as 0
            // and returns "".
            var start = Math.Max(0, take - Math.Max(0, lines));
            // Splitting on '\n' leaves '\r' on CRLF lines. It is trimmed here.
            return string.Join(Environment.NewLine, all[start..take].Select(l => l.TrimEnd('\r')));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return LibraryText.Format("Core_Log_ReadFailedFormat", "(로그 읽기 실패: {0})", new object[] { ex.Message }); }
    }
}

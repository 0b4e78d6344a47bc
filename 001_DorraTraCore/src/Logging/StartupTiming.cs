using System.Collections.Generic;
using System.Diagnostics;

namespace DorraTra.Core.Logging;

/// <summary>
/// 시작 구간 타이밍 계측 헬퍼.
///
/// DiagLog가 아직 설정되지 않았으면 줄을 pending에 담고 Trace로만 남기며, 설정된 뒤에는 pending을
/// 먼저 방출하고 그 다음 줄을 기록한다. 예외는 전부 삼켜 계측 자체가 부팅을 깨뜨리지 않게 한다.
/// </summary>
public static class StartupTiming
{
    /// <summary>현재 프로세스 시작 시각(UTC ticks) 캐시 — 0이면 아직 확인하지 않았다.</summary>
    private static long _processStartUtcTicks;

    private const int MaxPending = 16;
    private static readonly object _gate = new();
    private static readonly List<(string Area, string Line)> _pending = new();

    /// <summary>
    /// 프로세스 시작 후 경과한 밀리초 — 시작 시각을 확인하지 못하면 -1.
    /// </summary>
    public static long MillisecondsSinceProcessStart()
    {
        try
        {
            var cached = Interlocked.Read(ref _processStartUtcTicks);
            // Two threads may both read the start time here; they store the same value, so the
            // race is harmless.
            if (cached == 0L)
                using (var proc = System.Diagnostics.Process.GetCurrentProcess())
                {
                    cached = proc.StartTime.ToUniversalTime().Ticks;
                    Interlocked.Exchange(ref _processStartUtcTicks, cached);
                }
            // Measured against wall-clock UTC, so a clock change during startup skews the result.
            return (long)(DateTime.UtcNow - new DateTime(cached, DateTimeKind.Utc)).TotalMilliseconds;
        }
        catch (Exception ex) { Trace.WriteLine("[StartupTiming] 프로세스 시작 시각 확인 실패: " + ex.Message); return -1; }
    }

    /// <summary>
    /// 시작 구간 라인을 기록한다. 로거가 아직 설정되지 않았으면 원문을 pending 버퍼에 적재하고
    /// Trace 라인만 남기며, 로거가 설정된 뒤 첫 기록 때 적재분을 먼저 기록한다.
    /// </summary>
    public static void Log(string area, string line)
    {
        try
        {
            List<(string Area, string Line)>? drain = null;
            lock (_gate)
            {
                if (!DiagLog.IsConfigured)
                {
                    // 무한 성장 가드 — 로거 미설정이 지속되면 pending이 무한히 늘지 않게 상한
                    if (_pending.Count < MaxPending) _pending.Add((area, line));
                    // 로거 미설정 구간에는 Trace로만 남긴다
                    Trace.WriteLine(line);
                    return;
                }
                if (_pending.Count > 0)
                {
                    drain = new List<(string, string)>(_pending);
                    _pending.Clear();
                }
            }
            // Buffered lines are written outside the lock and before the current one, keeping
            // startup order.
            if (drain != null)
                foreach (var (a, l) in drain) DiagLog.Info(a, l);
            DiagLog.Info(area, line);
        }
        catch (Exception ex) { Trace.WriteLine("[StartupTiming] 기록 실패: " + ex.Message); }
    }

    /// <summary>
    /// 로거가 설정돼 있으면 남은 pending 버퍼를 명시적으로 비워 기록한다 — 미설정이거나 비어 있으면
    /// 아무것도 하지 않는다. Log의 자동 drain과 같은 형식.
    /// </summary>
    public static void FlushPending()
    {
        List<(string Area, string Line)>? drain = null;
        lock (_gate)
        {
            // Calling this before DiagLog is configured does nothing and keeps the buffer.
            if (!DiagLog.IsConfigured || _pending.Count == 0) return;
            drain = new List<(string, string)>(_pending);
            _pending.Clear();
        }
        try { foreach (var (a, l) in drain) DiagLog.Info(a, l); }
        catch (Exception ex) { Trace.WriteLine("[StartupTiming] 기록 실패: " + ex.Message); }
    }
}

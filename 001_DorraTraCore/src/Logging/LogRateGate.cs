using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace DorraTra.Core.Logging;

/// <summary>
/// 롤링 파일 로거의 쓰기 게이트 — 같은 에러가 로그를 채우는 것을 막는다.
///
/// 두 가지 정책으로 가른다:
/// ① 같은 줄(정규화 키 기준)은 반복 창 안에 첫 줄만 쓰고 나머지는 카운터로 건다 — 창이 지나
///    다시 나타나면 <c>(같은 줄 N회 반복 — 약 M분간 생략)</c> 요약을 먼저 쓰고 새 줄을 쓴다.
///    Error 이상은 반복 억제 창을 따로 둔다(일반 창보다 길지 않다).
/// ② 전체 분당 상한 — 반복으로 걸러지지 않은 폭주에 대한 최종 백스톱. 넘어선 줄은 그냥 세고 버리고,
///    분이 바뀔 때 <c>(직전 1분간 N줄 생략 — 분당 상한 M)</c> 한 줄을 남긴다.
///
/// 스레딩: 단일 락. <c>Admit</c>는 쓸 항목만 정하고 실제 쓰기는 호출자가 락 밖에서 수행한다.
/// </summary>
public sealed partial class LogRateGate
{
    private readonly object _sync = new();
    private readonly long _repeatTicks;
    private readonly long _errorRepeatTicks;
    private readonly int _maxPerMinute;
    private readonly Dictionary<string, RepeatState> _repeats = new(StringComparer.Ordinal);
    private long _lastSweepTicks;

    // ② 분당 창
    private long _windowStartTicks;
    private int _windowCount;
    private long _suppressedSinceSummary;
    private long _suppressed; // 누적 억제 건수

    // 반복 상태 키 상한 — 넘으면 한꺼번에 비운다.
    private const int MaxRepeatKeys = 1024;

    /// <summary>gate.Admit이 버퍼에 모은 기록 — <see cref="RollingFileLogger"/>가 락 밖에서 쓴다.</summary>
    public readonly record struct Emit(LogLevel Level, string Category, string Text, Exception? Exception);

    /// <param name="repeatWindow">일반 줄의 반복 억제 창(0이면 반복 억제 끔).</param>
    /// <param name="maxLinesPerMinute">전체 분당 상한(0 이하면 끔).</param>
    /// <param name="errorRepeatWindow">Error 이상의 반복 창(null이면 repeatWindow와 같음).</param>
    public LogRateGate(TimeSpan repeatWindow, int maxLinesPerMinute,
                       TimeSpan? errorRepeatWindow = null, long? nowTicks = null)
    {
        // A negative repeat window is treated as zero, which turns repeat folding off entirely.
        _repeatTicks = Math.Max(0L, repeatWindow.Ticks);
        var errTicks = (errorRepeatWindow ?? repeatWindow).Ticks;
        // The error window is clamped to at most the normal window; when the normal window is zero
        // the upper clamp is lifted, but the next line forces it to zero anyway.
        _errorRepeatTicks = Math.Min(Math.Max(0L, errTicks), _repeatTicks == 0 ? long.MaxValue : _repeatTicks);
        if (_repeatTicks == 0)
            _errorRepeatTicks = 0;
        // Zero or a negative limit becomes int.MaxValue, so the per-minute count can never reach
        // it.
        _maxPerMinute = maxLinesPerMinute <= 0 ? int.MaxValue : maxLinesPerMinute;
        _windowStartTicks = nowTicks ?? DateTime.UtcNow.Ticks;
        _lastSweepTicks = _windowStartTicks;
    }

    public static LogRateGate FromConfig(LoggerConfig config)
        => new(config.RepeatWindow, config.MaxLinesPerMinute, config.ErrorRepeatWindow);

    public long Suppressed => Interlocked.Read(ref _suppressed);

    /// <summary>한 줄 처리 — true면 본 줄이 쓸 항목으로 쌓였다.
    /// 쓸 항목은 <paramref name="pending"/>에 쌓인다(요약 줄은 본 줄 앞에 쌓인다 — 순서 보장).
    /// <paramref name="nowTicks"/>는 테스트용 시계 주입.</summary>
    public bool Admit(string key, LogLevel level, string category, string text,
                      Exception? exception, List<Emit> pending, long? nowTicks = null)
    {
        ArgumentNullException.ThrowIfNull(pending);
        var now = nowTicks ?? DateTime.UtcNow.Ticks;

        lock (_sync)
        {
            // ① 반복 억제 — 창이 0이면 건너뛴다
            if (_repeatTicks > 0)
            {
                // Expired keys are swept at most once a minute, so their summaries go out even if
                // the same line never comes back.
                if (now - _lastSweepTicks >= TimeSpan.FromMinutes(1).Ticks)
                {
                    _lastSweepTicks = now;
                    SweepLocked(now, pending, all: false);
                }

                var win = level >= LogLevel.Error ? _errorRepeatTicks : _repeatTicks;
                if (_repeats.TryGetValue(key, out var st))
                {
                    // The window stored with the key is compared, not the current one, so an entry
                    // opened as Error keeps its own window.
                    if (now - st.FirstTicks < st.WindowTicks)
                    {
                        st.Count++;
                        Interlocked.Increment(ref _suppressed);
                        return false;
                    }
                    // The summary is queued before the new line, so it lands in the file ahead of
                    // it.
                    if (st.Count > 0)
                        pending.Add(new Emit(st.Level, st.Category, RepeatSummary(st, now), null));
                    st.FirstTicks = now;
                    st.WindowTicks = win;
                    st.Count = 0;
                    st.Level = level;
                    st.Category = category;
                    st.Sample = text;
                }
                else
                {
                    // Clearing everything at the cap drops the pending counts of every key without
                    // writing their summaries.
                    if (_repeats.Count >= MaxRepeatKeys)
                        _repeats.Clear();
                    _repeats[key] = new RepeatState
                    {
                        FirstTicks = now,
                        WindowTicks = win,
                        Level = level,
                        Category = category,
                        Sample = text,
                    };
                }
            }

            // ② 분당 상한
            if (now - _windowStartTicks >= TimeSpan.FromMinutes(1).Ticks)
            {
                // The cap summary for the minute that ended goes ahead of any line admitted in the
                // new minute.
                AddCapSummaryLocked(pending);
                _windowStartTicks = now;
                _windowCount = 0;
            }
            // Repeat summaries already queued above are still written even when the line itself is
            // dropped here.
            if (_windowCount >= _maxPerMinute)
            {
                Interlocked.Increment(ref _suppressed);
                _suppressedSinceSummary++;
                return false;
            }
            _windowCount++;
            pending.Add(new Emit(level, category, text, exception));
            return true;
        }
    }

    /// <summary>남은 반복 키의 요약 + 남은 상한 요약을 버퍼에 쌓는다 — 반복 상태는 모두 비운다.</summary>
    public void FlushSummaries(List<Emit> pending, long? nowTicks = null)
    {
        ArgumentNullException.ThrowIfNull(pending);
        var now = nowTicks ?? DateTime.UtcNow.Ticks;
        lock (_sync)
        {
            SweepLocked(now, pending, all: true);
            AddCapSummaryLocked(pending);
        }
    }

    /// <summary>만료된 반복 상태(또는 전부)를 정리 — 카운트가 남아 있으면 요약을 쌓고 항목을 뺀다.</summary>
    private void SweepLocked(long now, List<Emit> pending, bool all)
    {
        List<string>? remove = null;
        foreach (var (rkey, st) in _repeats)
        {
            if (all || now - st.FirstTicks >= st.WindowTicks)
            {
                (remove ??= []).Add(rkey);
                if (st.Count > 0)
                    pending.Add(new Emit(st.Level, st.Category, RepeatSummary(st, now), null));
            }
        }
        if (remove != null)
            foreach (var rkey in remove)
                _repeats.Remove(rkey);
    }

    private void AddCapSummaryLocked(List<Emit> pending)
    {
        if (_suppressedSinceSummary <= 0)
            return;
        pending.Add(new Emit(LogLevel.Warning, "Log",
            $"(직전 1분간 {_suppressedSinceSummary}줄 생략 — 분당 상한 {_maxPerMinute})", null));
        _suppressedSinceSummary = 0;
    }

    private static string RepeatSummary(RepeatState st, long now)
    {
        // Rounded to whole minutes with a floor of 1; for example 20 seconds reports 1 and 150
        // seconds rounds to 2.
        var minutes = Math.Max(1, (int)Math.Round(TimeSpan.FromTicks(now - st.FirstTicks).TotalMinutes));
        // 요약의 표본은 정규화된 키가 아니라 <b>원본</b> 첫 줄이다. 160자를 넘으면 자른다.
        var sample = st.Sample.Length > 160 ? st.Sample[..160] + "…" : st.Sample;
        return $"(같은 줄 {st.Count}회 반복 — 약 {minutes}분간 생략) {sample}";
    }

    private sealed class RepeatState
    {
        public long FirstTicks;
        public long WindowTicks;
        public int Count;
        public LogLevel Level;
        public string Category = "";
        public string Sample = "";   // 처음 줄 본문 — 요약의 표본
    }

    /// <summary>반복 판정 키 — 같은 '줄'인지(가변 식별자와 숫자를 지워 본다).</summary>
    public static string MakeKey(string category, LogLevel level, string? message, Exception? exception)
        => string.Concat(category, "\u0001", ((int)level).ToString(CultureInfo.InvariantCulture),
            "\u0001", NormalizeKey(message ?? string.Empty), "\u0001", exception?.GetType().FullName ?? string.Empty);

    [System.Text.RegularExpressions.GeneratedRegex(
        @"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex GuidRx();

    /// <summary>
    /// Any word made of hex letters that contains at least one digit counts, so "a1b2" and "404"
    /// both become #.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\b(?:0x)?[0-9a-fA-F]*[0-9][0-9a-fA-F]*\b",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex HexRx();

    [System.Text.RegularExpressions.GeneratedRegex(@"\d+",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex DigitsRx();

    /// <summary>GUID → #, 16진수 토큰 → #, 10진수 연속열 → #, 상한 300자(UTF-16).
    /// 식별자·파일명의 숫자와 경과 시간(250ms/31.2s)까지 지워 같은 실패가 반복 창 안에서 한 줄로 접힌다.</summary>
    public static string NormalizeKey(string line)
    {
        ArgumentNullException.ThrowIfNull(line);

        var s = GuidRx().Replace(line, "#");
        s = HexRx().Replace(s, "#");
        // Runs here so that digits left inside words after the hex pass, such as in "250ms", still
        // collapse to #.
        s = DigitsRx().Replace(s, "#");
        // Capped at 300 UTF-16 units, so two lines that differ only past that point share a key.
        return s.Length <= 300 ? s : s[..300];
    }
}

using System.Collections.Concurrent;
using DorraTra.Core.Logging;

namespace DorraTra.Core.IO;

/// <summary>
/// 폴더 감시 유틸. <see cref="FileSystemWatcher"/>는 그냥 쓰면 함정이 세 개다:
/// <list type="number">
///   <item><description>이벤트 버퍼가 넘치면 <c>InternalBufferOverflowException</c>이
///   <c>ErrorEventArgs</c>로 온다. 넘치는 동안에는 이벤트를 못 잡는다. 이 유틸은 넘침 때 감시를 끄지 않고
///   전체를 다시 훑으라고 알린다. 진짜로 실패하면(핸들 소실) 백오프로 다시 열고, 다시 붙으면 역시 훑으라고
///   알린다. 다시 여는 동안에도 보류 중인 경로는 지우지 않는다.</description></item>
///   <item><description>변경 이벤트는 짧은 시간에 폭주한다. 배치로 묶어 디바운스해
///   전달하되, 계속 쓰는 동안 영원히 안 전달되지 않도록 첫 보류부터 최대 대기(디바운스의 10배,
///   최소 1초)를 둔다. 같은 경로 중복은 거른다.</description></item>
///   <item><description>콜백 예외를 그대로 두면 타이머 스레드의 처리되지 않은 예외로 프로세스가 죽는다.
///   여기서 잡아 기록만 하고 삼킨다.</description></item>
/// </list>
/// 디렉터리 필터 전용이다.
/// </summary>
public sealed partial class DebouncedFileWatcher : IDisposable
{
    private const string LogArea = "DebouncedFileWatcher";

    // 다시 열기 백오프. 마지막 값을 되풀이한다.
    private static readonly TimeSpan[] RecreateBackoff =
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
    };

    private readonly string _directory;
    private readonly string _filter;
    private readonly bool _includeSubdirectories;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _maxDelay;
    private readonly Action<IReadOnlyCollection<string>> _onChanged;
    private readonly Action? _onOverflow;

    private readonly object _sync = new();
    private readonly object _callbackGate = new();   // Flush 재진입 방지(콜백이 전체 스캔 등 긴 일을 해서
    // 다음 틱까지 못 끝낼 수 있다)
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Timer _flushTimer;
    private readonly Timer _recreateTimer;
    private FileSystemWatcher? _watcher;       // null이면 감시 중이 아님(닫힘/다시 여는 중)
    private long _firstPendingTicks;           // 보류가 비어 있던 뒤 처음 들어온 시각
    private bool _overflowPending;             // 넘침으로 놓쳤을 수 있어 알린다(보류가 비어 있어도 전달)
    private int _recreateAttempt;
    private bool _disposed;

    /// <summary>감시하는 디렉터리의 전체 경로.</summary>
    public string Directory => _directory;

    /// <summary>
    /// <paramref name="debounce"/>는 보류 변경이 이 시간 동안 안 들어오면 전달한다.
    /// <paramref name="onChanged"/>는 디바운스된 바뀐 경로들(이름 바뀜은 원래 경로와 새 경로
    /// 모두)을 백그라운드 스레드에서 받는다.
    /// <paramref name="onOverflow"/>는 이벤트 버퍼가 넘쳤거나 감시를 다시 붙였을 때 호출된다 — 호출부는
    /// 전체를 다시 훑는 것으로 대응할 것. 둘 중 하나가 예외를 내면 기록만 하고 삼킨다.
    /// <paramref name="includeSubdirectories"/>를 켜면 하위 폴더의 변경도 잡는다. 기본은 꺼짐.
    /// </summary>
    public DebouncedFileWatcher(
        string directory,
        string filter,
        TimeSpan debounce,
        Action<IReadOnlyCollection<string>> onChanged,
        Action? onOverflow = null,
        bool includeSubdirectories = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentNullException.ThrowIfNull(onChanged);
        ArgumentOutOfRangeException.ThrowIfLessThan(debounce, TimeSpan.Zero);

        _directory = Path.GetFullPath(directory);
        _filter = string.IsNullOrEmpty(filter) ? "*" : filter;
        _includeSubdirectories = includeSubdirectories;
        _debounce = debounce;
        // The cap is ten times the debounce with a floor of one second: 200 ms gives 2 s, while 50
        // ms or a zero debounce gives 1 s.
        var maxDelay = TimeSpan.FromTicks(debounce.Ticks * 10);
        _maxDelay = maxDelay < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : maxDelay;
        _onChanged = onChanged;
        _onOverflow = onOverflow;

        _flushTimer = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
        _recreateTimer = new Timer(_ => TryRecreate(), null, Timeout.Infinite, Timeout.Infinite);

        if (!TryStartWatcher(out var firstError))
        {
            // 못 열어도 감시 대상이 나타나면 다시 붙을 수 있게 두고 바로 다시 여는 일정을 건다.
            Warn($"감시 시작 실패 — 뒤에서 다시 시도합니다: {_directory}: {firstError}");
            // The constructor does not throw when the directory cannot be watched yet. IsWatching
            // stays false until a retry succeeds.
            ScheduleRecreate();
        }
    }

    public bool IsWatching
    {
        get { lock (_sync) return _watcher is not null; }
    }

    private void OnFsEvent(object? sender, FileSystemEventArgs e) => Enqueue(e.FullPath, null);

    private void OnFsRenamed(object? sender, RenamedEventArgs e) => Enqueue(e.OldFullPath, e.FullPath);

    private void Enqueue(string path1, string? path2)
    {
        lock (_sync)
        {
            if (_disposed) return;
            var nowTicks = Environment.TickCount64;
            // The burst start is set only when nothing is pending, including a pending overflow;
            // later events must not push it forward, or the cap would never be reached.
            if (_pending.Count == 0 && !_overflowPending) _firstPendingTicks = nowTicks;
            if (!string.IsNullOrEmpty(path1)) _pending.Add(path1);
            if (!string.IsNullOrEmpty(path2)) _pending.Add(path2);
            ArmFlushLocked(nowTicks);
        }
    }

    private void ArmFlushLocked(long nowTicks)
    {
        // Both waits are in milliseconds, which matches the TickCount64 values in
        // _firstPendingTicks and nowTicks.
        var wait = (long)_debounce.TotalMilliseconds;
        // 최대 대기: 첫 보류로부터 넘으면 바로 전달한다(변경이 계속 들어와도 무한히 미루지 않는다).
        var capLeft = _firstPendingTicks + (long)_maxDelay.TotalMilliseconds - nowTicks;
        // Once the cap has passed, capLeft goes negative and is clamped to zero, so the timer
        // fires at once instead of throwing on a negative due time.
        if (capLeft < wait) wait = Math.Max(0, capLeft);
        try { _flushTimer.Change(wait, Timeout.Infinite); }
        catch (ObjectDisposedException) { /* 닫히는 중 */ }
    }

    private void OnFsError(object? sender, ErrorEventArgs e)
    {
        var ex = e.GetException();
        if (ex is InternalBufferOverflowException)
        {
            // 넘치는 동안 이벤트를 못 잡는다 — 이벤트만으로는 복구가 안 되니 전체를 훑으라고 알린다.
            // 끄지 않는다: 폭증이 가라앉는 동안에도 계속 이벤트를 받는다.
            Warn($"이벤트 버퍼 넘침 — 전체 다시 훑기를 요청합니다: {_directory}");
            lock (_sync)
            {
                if (_disposed) return;
                if (_pending.Count == 0 && !_overflowPending) _firstPendingTicks = Environment.TickCount64;
                // The overflow flag makes the next flush raise onOverflow even when no paths are
                // pending.
                _overflowPending = true;
                ArmFlushLocked(Environment.TickCount64);
            }
            return;
        }

        // 그 밖의 오류(핸들 소실 등)는 감시 자체가 죽는다 — 감시자를 버리고 같은 경로로 다시 연다.
        Warn($"감시 오류 — 감시자를 다시 만듭니다: {_directory}: {ex?.GetType().Name}: {ex?.Message}");
        FileSystemWatcher? dead;
        lock (_sync)
        {
            if (_disposed) return;
            dead = _watcher;
            _watcher = null;
            // A fresh failure starts the backoff again at the first step, however many retries
            // came before.
            _recreateAttempt = 0;
        }
        // The dead watcher is disposed outside the lock because its own handlers take _sync.
        DisposeWatcher(dead);
        ScheduleRecreate();
    }

    private void ScheduleRecreate()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // The attempt index is clamped to the last entry, so every attempt after the fifth
            // waits 30 s.
            var wait = RecreateBackoff[Math.Min(_recreateAttempt, RecreateBackoff.Length - 1)];
            _recreateAttempt++;
            try { _recreateTimer.Change(wait, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { /* 닫히는 중 */ }
        }
    }

    private void TryRecreate()
    {
        lock (_sync)
        {
            // This returns if a watcher is already attached, so a timer that fires late cannot
            // open a second one.
            if (_disposed || _watcher is not null) return;
        }
        if (TryStartWatcher(out var err))
        {
            DiagLog.Info(LogArea, $"감시를 다시 붙였습니다 — 놓친 변경을 훑도록 알립니다: {_directory}");
            lock (_sync)
            {
                if (_disposed) return;
                _recreateAttempt = 0;
                if (_pending.Count == 0 && !_overflowPending) _firstPendingTicks = Environment.TickCount64;
                // A successful reattach is reported through the same flag as an overflow, so the
                // caller rescans for anything missed while detached.
                _overflowPending = true;     // 떨어져 있던 동안 변경이 있었을 수 있다
                ArmFlushLocked(Environment.TickCount64);
            }
        }
        else
        {
            DiagLog.Warn(LogArea, $"다시 붙이기 실패({_recreateAttempt}): {_directory}: {err}");
            ScheduleRecreate();
        }
    }

    private void Flush()
    {
        // 콜백이 아직 다 실행되지 않았으면(전체 스캔 등) 다음 틱에 다시 본다 — 재진입하지 않는다.
        if (!Monitor.TryEnter(_callbackGate))
        {
            lock (_sync)
            {
                if (_disposed) return;
                // The retry delay is at least 10 ms, so a zero debounce cannot spin the timer.
                try { _flushTimer.Change(Math.Max(10, (long)_debounce.TotalMilliseconds), Timeout.Infinite); }
                catch (ObjectDisposedException) { /* 닫히는 중 */ }
            }
            return;
        }
        try
        {
            string[] paths;
            bool overflow;
            lock (_sync)
            {
                if (_disposed) return;
                // Pending state is copied and cleared under the lock, and the callbacks run
                // outside it, so new events can still queue while a slow callback runs.
                paths = _pending.ToArray();
                _pending.Clear();
                overflow = _overflowPending;
                _overflowPending = false;
            }

            // onOverflow runs before onChanged, so a rescan comes before the batch of paths taken
            // in the same flush.
            if (overflow && _onOverflow is not null) SafeInvoke(() => _onOverflow(), "onOverflow");
            if (paths.Length > 0) SafeInvoke(() => _onChanged(paths), "onChanged");
        }
        finally
        {
            Monitor.Exit(_callbackGate);
        }
    }

    private static void SafeInvoke(Action action, string what)
    {
        try { action(); }
        catch (Exception ex) { Warn($"{what} 콜백 예외(삼킴): {ex.GetType().Name}: {ex.Message}"); }
    }

    private void DisposeWatcher(FileSystemWatcher? w)
    {
        if (w is null) return;
        try
        {
            // Raising is stopped and the handlers are detached before Dispose, so no late event
            // reaches this instance.
            w.EnableRaisingEvents = false;
            w.Changed -= OnFsEvent;
            w.Created -= OnFsEvent;
            w.Deleted -= OnFsEvent;
            w.Renamed -= OnFsRenamed;
            w.Error -= OnFsError;
            w.Dispose();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
            DiagLog.Warn(LogArea, $"감시자 정리: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static void Warn(string msg)
    {
        DiagLog.Info(LogArea, msg ?? "");
        DiagLog.Warn(LogArea, msg);
    }

    public void Dispose()
    {
        FileSystemWatcher? w;
        lock (_sync)
        {
            // A second Dispose returns here and does nothing.
            if (_disposed) return;
            _disposed = true;
            w = _watcher;
            _watcher = null;
            _pending.Clear();
            _overflowPending = false;
        }
        // The timers are disposed after _disposed is set. A callback that is already running
        // checks the flag, and the ObjectDisposedException catches around Change cover any race.
        DisposeWatcher(w);
        _flushTimer.Dispose();
        _recreateTimer.Dispose();
    }
}

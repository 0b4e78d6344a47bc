namespace DorraTra.Core.Async;

/// <summary>
/// 잦은 이벤트(타이핑 검색 등)를 모아 실행하는 throttle/debounce.
/// Request()는 즉시 반환한다(UI 비차단).
/// leading이면 간격이 지났고 타이머가 대기 중이 아닐 때 곧바로 실행하고 타이머를 건다.
/// 그 외에는 보류로 표시만 하고, 타이머 만료 시 보류가 있으면 한 번 실행한 뒤 다시 건다.
/// 타이머는 생성자에서 하나만 만들고 이후로는 재사용한다.
/// 캡처한 SynchronizationContext가 있으면 실행은 그 컨텍스트로 Post된다.
/// Dispose 이후의 요청은 무시된다.
/// </summary>
public sealed class Throttler : IDisposable
{
    /// <summary>현재 SynchronizationContext를 캡처해 생성한다. 실행은 그 컨텍스트에서 이뤄진다.</summary>
    public static Throttler ForCurrentContext(TimeSpan interval, Action action, bool leading = true)
        => new(interval, action, SynchronizationContext.Current, leading);

    /// <summary>
    /// clockMs exists so tests can inject time; when omitted, the clock is Environment.TickCount64,
    /// which is monotonic and immune to wall-clock changes.
    /// </summary>
    public Throttler(TimeSpan interval, Action action, SynchronizationContext? context = null,
        bool leading = true, Func<long>? clockMs = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        _action = action;
        _context = context;
        // An interval below 1 ms, including zero or negative, is clamped to 1 ms. For example, 0.4
        // ms becomes 1 and 250.7 ms becomes 250.
        _intervalMs = (long)Math.Max(1, interval.TotalMilliseconds);
        _leading = leading;
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        // The timer is created disarmed and is reused for every cycle through Change, so repeated
        // requests never allocate new timers.
        _timer = new System.Threading.Timer(_ => OnTimer(), null, Timeout.Infinite, Timeout.Infinite);
    }

    private readonly Action _action;
    private readonly SynchronizationContext? _context;
    private readonly long _intervalMs;
    private readonly bool _leading;
    private readonly Func<long> _clockMs;
    private readonly object _gate = new();
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// long.MinValue is the "never ran" sentinel. It is checked before any subtraction so that now
    /// - _lastRunMs cannot overflow.
    /// </summary>
    private long _lastRunMs = long.MinValue;
    private bool _pending;
    private bool _timerArmed;
    private bool _disposed;

    public void Request()
    {
        bool runNow = false;
        lock (_gate)
        {
            if (_disposed) return;
            long now = _clockMs();
            // With a 300 ms interval and the last run at 1000, a request at 1200 is not ready. The
            // timer is then armed for 300 - 200 = 100 ms.
            bool ready = _lastRunMs == long.MinValue || now - _lastRunMs >= _intervalMs;
            // The leading run is skipped while the timer is armed, so a burst yields one immediate
            // call plus one trailing call, not many.
            if (ready && _leading && !_timerArmed)
            {
                _lastRunMs = now;
                runNow = true;
                Arm(_intervalMs);
            }
            else
            {
                _pending = true;
                if (!_timerArmed)
                    Arm(_lastRunMs == long.MinValue
                        ? _intervalMs
                        : Math.Max(1, _intervalMs - (now - _lastRunMs)));
            }
        }
        // Run is called outside the lock so that user code can call Request or Flush again without
        // deadlocking on _gate.
        if (runNow) Run();
    }

    /// <summary>보류된 요청을 interval을 기다리지 않고 즉시 실행. 종료 경로(화면 Dispose 직전,
    /// 앱 종료)가 대기 중인 디바운스 호출을 잃지 않게 한다.
    /// 보류가 없으면 대기 타이머도 건드리지 않는다.</summary>
    public void Flush()
    {
        bool run;
        lock (_gate)
        {
            // Flush leaves an armed timer alone. When that timer fires it finds nothing pending
            // and simply disarms.
            run = _pending && !_disposed;
            _pending = false;
            if (run) _lastRunMs = _clockMs();
        }
        if (run) Run();
    }
    public void Cancel()
    {
        lock (_gate)
        {
            _pending = false;
            _timerArmed = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    public bool IsPending { get { lock (_gate) return _pending; } }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pending = false;
        }
        // The timer is disposed outside the lock. A callback already in flight sees _disposed and
        // returns without running.
        _timer.Dispose();
    }

    private void Arm(long ms)
    {
        _timerArmed = true;
        _timer.Change(ms, Timeout.Infinite);
    }

    private void OnTimer()
    {
        bool run;
        lock (_gate)
        {
            // Cleared first because the one-shot timer has already fired. Without this, every
            // later leading request would be blocked.
            _timerArmed = false;
            if (_disposed) return;
            run = _pending;
            _pending = false;
            if (run)
            {
                _lastRunMs = _clockMs();
                Arm(_intervalMs);
            }
        }
        if (run) Run();
    }

    private void Run()
    {
        var ctx = _context;
        // When the caller is already on the captured context, the action runs inline to avoid an
        // extra Post and the reordering it would cause.
        if (ctx is null || SynchronizationContext.Current == ctx)
        {
            Invoke();
            return;
        }
        ctx.Post(_ => Invoke(), null);
    }

    private void Invoke()
    {
        // Exceptions from the action are logged and swallowed so that a throwing callback cannot
        // crash the timer thread or the UI loop.
        try { _action(); }
        catch (Exception ex) { Logging.DiagLog.Warn("Throttler", $"실행 실패: {ex.GetType().Name}: {ex.Message}"); }
    }
}

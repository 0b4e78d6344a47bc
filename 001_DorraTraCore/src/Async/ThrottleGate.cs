namespace DorraTra.Core.Async;

/// <summary>
/// 작동 중 최대 1회/interval 의 시간창 진입 게이트.
///
/// <para>WinForms 의 Control.BeginInvoke 연타는 윈도우 메시지를 폭주시킨다. 폭주 경로
/// (진행률 매 청크 Invoke 등)에 이 게이트를 둔다 — 진행률 같은 코얼레싱 가능한
/// 보고는 한 화면에서 interval 당 최대 1건으로 제한되고, 중간 상태는 폐기된다(10Hz 로 충분).
/// </para>
///
/// <para>스레드 안전: 진입 판정은 Interlocked.CompareExchange 기반 — 여러 스레드에서
/// TryPass 를 동시에 불러도 창이 열리는 순간에 정확히 1건만 통과한다.</para>
/// </summary>
public sealed class ThrottleGate
{
    /// <summary>초기 상태 센티넬 — ThrottleGate 첫 TryPass 는 시계 값과 무관하게 항상 통과한다.</summary>
    private const long NeverSent = long.MinValue;

    private readonly long _intervalMs;
    private readonly Func<long> _clockMs;
    private long _lastMs = NeverSent;

    public ThrottleGate(TimeSpan interval, Func<long>? clockMs = null)
    {
        // A negative interval is clamped to 0, so every non-forced call passes, minus CAS losers.
        _intervalMs = (long)Math.Max(0, interval.TotalMilliseconds);
        _clockMs = clockMs ?? (static () => Environment.TickCount64);
    }

    /// <summary>
    /// 마지막 통과 이후 interval 이 지났으면 true (원자적으로 창을 소유).
    /// force=true 면 무조건 통과시키되 창을 now 로 리셋한다 — 완료/terminal 보고
    /// (진행률 100% 도달 등)는 첫 트리거 타이밍에 의존하지 않고 반드시 1건 통과한다.
    /// </summary>
    public bool TryPass(bool force = false)
    {
        long now = _clockMs();
        if (force)
        {
            // A forced pass also starts a new window, so a normal call right after it is
            // throttled.
            Interlocked.Exchange(ref _lastMs, now);
            return true;
        }

        long last = Interlocked.Read(ref _lastMs);
        // The sentinel check avoids now - long.MinValue overflowing and wrongly blocking the first
        // call.
        if (last != NeverSent && now - last < _intervalMs)
        {
            return false;
        }
        // Only one of the threads that read the same last value wins the swap; the rest return
        // false even after the window opened.
        return Interlocked.CompareExchange(ref _lastMs, now, last) == last;
    }

    /// <summary>창을 초기 상태로 — 다음 TryPass 는 항상 통과한다(오류/표시면 교체 등).</summary>
    public void Reset() => Interlocked.Exchange(ref _lastMs, NeverSent);
}

namespace DorraTra.Core.Logging;

/// <summary>
/// 진단 로그의 상태 변화 게이트 — 루프가 돌 때마다 같은 결과를 매번 적는 것을 막고, 처음과
/// 변화만 싣는다.
/// <para>슬롯마다 마지막으로 적은 상태 라벨을 기억하고, 라벨이 바뀌거나 그 슬롯이 처음일 때만
/// 낸다. 변화가 나면 그 사이 몇 번이 억제됐는지를 돌려주어 호출부가 줄에 붙여 적을 수 있다.</para>
/// <para>스레드 안전하다 — 작은 사전만 잠금 안에서 다룬다.</para>
/// </summary>
public sealed class StateChangeLogGate
{
    // 슬롯 이름이 동적으로 만들어지는 호출자가 있어 상한을 둔다 — 가득 차면 한꺼번에 비운다.
    private const int MaxSlots = 256;

    // 슬롯별 마지막 상태와 억제 건수, 그리고 '처음인지'를 따로 기억하는 집합.
    private readonly object _lock = new();
    private readonly Dictionary<string, (string State, int Suppressed)> _slots = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seenSlots = new(StringComparer.Ordinal);

    /// <summary>
    /// 지금 로그에 적어야 하는 줄인지 판정한다 — 처음/변화 때만 true. true가 나왔을 때
    /// <paramref name="suppressedBefore"/>에는 이 슬롯에서 직전 상태가 이어지는 동안 억제된 호출 횟수가
    /// 실려 있다(슬롯이 처음이면 0). <paramref name="isFirst"/>는 이 슬롯을 처음 보는지를 알린다.
    /// 반환이 false면 호출부는 로그를 쓰지 않고 넘어가기만 한다.
    /// </summary>
    public bool Check(string slot, string state, out int suppressedBefore, out bool isFirst)
    {
        lock (_lock)
        {
            isFirst = false;
            if (_slots.TryGetValue(slot, out var prev)
                && string.Equals(prev.State, state, StringComparison.Ordinal))
            {
                // Only the repeat count grows; the caller receives 0 until the state changes.
                _slots[slot] = (prev.State, prev.Suppressed + 1);
                suppressedBefore = 0;
                return false;
            }

            // 상태가 바뀐 줄 — 직전 상태 동안 억제된 호출 수를 실어 보낸다(슬롯이 없었으면 prev.State가 null이다).
            suppressedBefore = prev.State != null ? prev.Suppressed : 0;
            // Clearing at the cap discards the suppressed counts of every other slot.
            if (_slots.Count >= MaxSlots && !_slots.ContainsKey(slot))
                _slots.Clear();
            // '처음'을 묻는 별도 집합 — _slots 삭제(Clear/Remove) 후 슬롯이 다시 나타나도 '처음'으로 보지 않는다
            if (_seenSlots.Count >= MaxSlots) _seenSlots.Clear();
            // After _seenSlots is cleared at its cap, a slot already seen can be reported as first
            // again.
            isFirst = _seenSlots.Add(slot);
            _slots[slot] = (state, 0);
            return true;
        }
    }

    /// <summary>
    /// 억제 건수와 isFirst를 받지 않는 단축형.
    /// </summary>
    public bool Check(string slot, string state)
        => Check(slot, state, out _, out _);

    /// <summary>
    /// 슬롯 기억을 지우고 그 슬롯에서 억제된 건수를 돌려준다(슬롯이 없으면 0). 다음 Check는 그 슬롯을
    /// 변화로 보고 낸다. '처음' 집합은 지우지 않는다.
    /// </summary>
    public int Clear(string slot)
    {
        lock (_lock)
        {
            // _seenSlots is left intact, so the next Check reports a change but not a first.
            return _slots.Remove(slot, out var e) ? e.Suppressed : 0;
        }
    }
}

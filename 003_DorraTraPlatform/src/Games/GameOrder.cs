namespace DorraTra.Platform.Games;

/// <summary>
/// 게임 실행 순서의 정규화 — 공백·빈 값·중복(대소문자 무시)을 버리고 기본 목록에서 빠진 항목을 뒤에 붙인다.
/// </summary>
public static class GameOrder
{
    /// <summary>
    /// 내장 기본 순서. 이 트리에는 실린 게임 목록이 없어 비어 있다 — 런처는 자기 목록을 <c>defaults</c> 로 넘긴다.
    /// </summary>
    public static IReadOnlyList<string> Defaults { get; } = [];

    /// <summary>순서를 정규화한다. <paramref name="order"/> 가 null 이면 기본 순서 그대로.</summary>
    public static IReadOnlyList<string> Resolve(IEnumerable<string?>? order, IEnumerable<string>? defaults = null)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var id in (order ?? []).Concat(defaults ?? Defaults))
        {
            var s = id?.Trim();
            if (!string.IsNullOrEmpty(s) && seen.Add(s))
                result.Add(s);
        }
        return result;
    }

    /// <summary><paramref name="id"/> 를 <paramref name="delta"/> 칸 옮긴다(끝에서 멈춤). 없는 id 면 그대로.</summary>
    public static IReadOnlyList<string> Move(IReadOnlyList<string> order, string id, int delta)
    {
        ArgumentNullException.ThrowIfNull(order);
        var list = order.ToList();
        var from = list.FindIndex(s => string.Equals(s, id, StringComparison.OrdinalIgnoreCase));
        if (from < 0)
            return list;
        var to = Math.Clamp(from + delta, 0, list.Count - 1);
        var item = list[from];
        list.RemoveAt(from);
        list.Insert(to, item);
        return list;
    }
}

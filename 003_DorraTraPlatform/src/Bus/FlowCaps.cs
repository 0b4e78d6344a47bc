namespace DorraTra.Platform.Bus;

/// <summary>
/// 버스 능력(capability) 레지스트리 — 이 프로세스가 지원하는 기능을 광고한다.
/// 기본은 <c>cmd.v2</c>. 핸들러가 등록될 때 그 능력을 <see cref="Add"/> 하고,
/// 상대가 보낸 콤마 목록은 <see cref="WireHas"/> 로 검사한다.
/// </summary>
public static class FlowCaps {
    /// <summary>버스 v1 지원 광고값.</summary>
    public const string BusV1 = "bus.v1";

    /// <summary>이름으로 명령하기 지원 광고값.</summary>
    public const string NamesV2 = "cmd.v2";

    private static readonly object Gate = new();
    /// <summary>
    /// The comparer ignores case, so "CMD.V2" and "cmd.v2" count as one entry; a SortedSet keeps
    /// ToWire in a stable order.
    /// </summary>
    private static readonly SortedSet<string> Set = new(StringComparer.OrdinalIgnoreCase) { NamesV2 };

    /// <summary>광고 변경 신호(구독자는 빌드된 핸드셰이크를 무효화한다). 핸들러 추가가 곧 능력 추가다.</summary>
    public static event Action? Changed;

    /// <summary>능력 삽입(멱등, 앞뒤 공백 제거, 대소문자 무시). 새 항목이 추가됐으면 true. 쉼표·공백·세미콜론 포함 이름은 예외.</summary>
    /// <param name="cap">능력 식별자(예 cmd.v2.complete-sender).</param>
    /// <returns>새로 등록됐으면 true.</returns>
    public static bool Add(string cap) {
        if (string.IsNullOrWhiteSpace(cap)) return false;
        var name = cap.Trim();
        // A comma, space or semicolon in a name would break the comma list that WireHas splits on.
        if (name.IndexOfAny([',', ' ', ';']) >= 0) throw new ArgumentException("능력 이름에 쉼표·공백 금지: " + cap, nameof(cap));
        bool added;
        lock (Gate) added = Set.Add(name);
        if (added) {
            // Changed is raised outside the lock, so a handler can call Has or ToWire without
            // deadlocking.
            try { Changed?.Invoke(); }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowCaps", "Changed 처리기 예외: " + ex.Message); }
        }
        return added;
    }

    /// <summary>이 프로세스가 능력을 광고하는지(대소문자 무시).</summary>
    public static bool Has(string cap) {
        // A null cap reaches SortedSet.Contains here, since nothing before it checks for null.
        lock (Gate) return Set.Contains(cap);
    }

    /// <summary>현재 능력 스냅샷.</summary>
    public static IReadOnlyList<string> Current {
        // This returns a copy taken under the lock, so callers can iterate it while Add runs
        // elsewhere.
        get { lock (Gate) return [.. Set]; }
    }

    /// <summary>와이어 표기(콤마 구분, 정렬 순).</summary>
    public static string ToWire() {
        lock (Gate) return string.Join(",", Set);
    }

    /// <summary>와이어 목록에 능력 포함 여부(null/빈값 → false).</summary>
    public static bool WireHas(string? wire, string cap) =>
        !string.IsNullOrWhiteSpace(wire)
        && wire.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
               .Contains(cap, StringComparer.OrdinalIgnoreCase);

    /// <summary>테스트 격리용 — 레지스트리를 기본값(cmd.v2)으로 되돌린다.</summary>
    internal static void ResetForTests() { lock (Gate) { Set.Clear(); Set.Add(NamesV2); } }
}

namespace DorraTra.Core.Versioning;

/// <summary>
/// <c>rollback</c>/<c>acceptRollback</c> 판정 규칙 — <strong>서버와 GUI/웹이 똑같은 규칙을 써야
/// 자동 복구가 제때 돈다</strong>.
/// </summary>
public static class RollbackRule
{
    public const string QueryName = "acceptRollback";
    public const string AllowDowngradeArg = "--allow-downgrade";

    /// <summary>
    /// 서버가 <c>rollback=current</c> 를 붙이는지 — 켜져 있고, 최신 활성 버전이 현재 버전보다 예전이며,
    /// 현재 버전이 폐기 목록에 있을 때만 <c>true</c>. 버전 거리는 보지 않는다.
    /// </summary>
    public static bool ServerShouldOfferRollback(
        bool optIn,
        string? currentVersion,
        string? latestActiveVersion,
        IEnumerable<string>? revokedVersions)
    {
        // Without opt-in or with either version blank, no rollback is offered.
        if (!optIn
            || string.IsNullOrWhiteSpace(currentVersion)
            || string.IsNullOrWhiteSpace(latestActiveVersion))
            return false;

        // Only a strictly older latest version qualifies; Same, Newer and Unparseable all refuse.
        if (FlowVersion.Compare(latestActiveVersion, currentVersion) != VersionOrder.Older)
            return false;

        if (revokedVersions is null)
            return false;

        foreach (var v in revokedVersions)
        {
            if (FlowVersion.AreEquivalent(v, currentVersion))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 클라이언트가 체크인 응답의 <c>update</c> 를 어떻게 처리할지. <c>Older + !rollbackFlag</c> 는 조용히 무시 —
    /// 서버가 <c>update</c> 를 이전 버전 숫자로 채우는(<c>latest ?? v</c>) 상황을 관리자 질문으로 올리지 않는다.
    /// </summary>
    public static ClientAction ClientDecide(string? currentVersion, string? offeredVersion, bool rollbackFlag)
    {
        // The offered version is compared against the current one, so Older means the server is
        // pointing backwards.
        var order = FlowVersion.Compare(offeredVersion, currentVersion);
        // An unparseable offer is ignored, never turned into an update.
        return order switch
        {
            VersionOrder.Newer => ClientAction.Update,
            VersionOrder.Same => ClientAction.Ignore,
            VersionOrder.Older => rollbackFlag ? ClientAction.Rollback : ClientAction.Ignore,
            _ => ClientAction.Ignore,
        };
    }

    /// <summary>
    /// <c>acceptRollback=1</c> 사용자 확인 시 맞출 대상 버전 — 직전 정상 버전과 같은 릴리스인지로 판정.
    /// 어느 쪽이든 비었으면 거부한다.
    /// </summary>
    public static bool ClientAcceptsRollbackTarget(string? previousGoodVersion, string? offeredVersion)
    {
        // Blank values are rejected up front, because AreEquivalent would treat two nulls as
        // equal.
        if (string.IsNullOrWhiteSpace(previousGoodVersion)
            || string.IsNullOrWhiteSpace(offeredVersion))
            return false;
        return FlowVersion.AreEquivalent(previousGoodVersion, offeredVersion);
    }

    public enum ClientAction
    {
        Ignore = 0,
        Update = 1,
        Rollback = 2,
    }
}

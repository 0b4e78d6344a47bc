/*
 * Checks FlowVersion comparison and the RollbackRule decisions built on it. RollbackRule is
 * imported statically so its methods read as plain calls.
 */
using DorraTra.Core.Versioning;
using static DorraTra.Core.Versioning.RollbackRule;

namespace DorraTra.Tests.Core;

public class VersionTests
{
    [Fact]
    public void Compare_reads_four_parts_and_refuses_what_it_cannot_parse()
    {
        // Parts compare as numbers, so 10 beats 9. A leading "v", a "-beta" suffix and a "+abc"
        // suffix do not stop parsing, and missing parts count as zero.
        Assert.Equal(VersionOrder.Newer, FlowVersion.Compare("v1.2.10", "1.2.9.9"));
        Assert.Equal(VersionOrder.Same, FlowVersion.Compare("1.2", "1.2.0.0+abc"));
        Assert.Equal(VersionOrder.Older, FlowVersion.Compare("1.2.3-beta", "1.2.4"));
        // Text that is not numeric, or more than four parts, is Unparseable. IsNewer is false when
        // a part is negative, and AreEquivalent ignores surrounding spaces and case.
        Assert.Equal(VersionOrder.Unparseable, FlowVersion.Compare("Preview.38", "1.0"));
        Assert.Equal(VersionOrder.Unparseable, FlowVersion.Compare("1.2.3.4.5", "1.0"));
        Assert.False(FlowVersion.IsNewer("1.-1", "1.0"));
        Assert.True(FlowVersion.AreEquivalent(" preview.38 ", "Preview.38"));
    }

    [Fact]
    public void Rollback_decision_follows_the_table()
    {
        // The client rolls back to an older version only when the rollback flag is set. An older
        // version without the flag, an equal version, or an unparseable one is ignored.
        Assert.Equal(ClientAction.Update, ClientDecide("1.0.0.5", "1.0.0.6", rollbackFlag: false));
        Assert.Equal(ClientAction.Rollback, ClientDecide("1.0.0.6", "1.0.0.5", rollbackFlag: true));
        Assert.Equal(ClientAction.Ignore, ClientDecide("1.0.0.6", "1.0.0.5", rollbackFlag: false));
        Assert.Equal(ClientAction.Ignore, ClientDecide("1.0.0.6", "garbage", rollbackFlag: true));
        Assert.Equal(ClientAction.Ignore, ClientDecide("1.0.0.5", "1.0.0.5", rollbackFlag: false));

        // A rollback is offered only when the first argument is true and the first version appears
        // in the given list.
        Assert.True(ServerShouldOfferRollback(true, "1.0.0.6", "1.0.0.5", ["1.0.0.6"]));
        Assert.False(ServerShouldOfferRollback(true, "1.0.0.6", "1.0.0.5", ["1.0.0.4"]));
        Assert.False(ServerShouldOfferRollback(false, "1.0.0.6", "1.0.0.5", ["1.0.0.6"]));
        Assert.False(ClientAcceptsRollbackTarget(null, null));
    }
}

/*
 * Checks how FlowSettingsEditSession gathers editables, validates them and commits them. Also
 * checks how FlowNotificationFilter selects toast records by read state and level.
 */
using DorraTra.UI.Controls;
using DorraTra.UI.Services;

namespace DorraTra.Tests.UI;

public class SessionTests
{
    [Fact]
    public void FlowSettingsEditSession_saves_changes_only_when_valid()
    {
        var stored = 1;
        string? error = null;
        // The value starts at 1 and its commit delegate writes back into stored, so stored shows
        // whether a save really committed.
        var value = new FlowSettingsValue<int>(stored, v => stored = v);
        var session = new FlowSettingsEditSession();
        session.Add(value);
        // This editable is never dirty but still validates, so its error can block saving the
        // other value.
        session.Add(new FlowSettingsEditable(() => false, () => { }, () => { }, validate: () => error));
        var announced = 0;
        session.StateChanged += (_, _) => announced++;

        Assert.Equal(FlowSettingsSaveOutcome.NothingToSave, session.Save());
        value.Pending = 5;
        // StateChanged fires only when the state changes, so the second Refresh adds nothing.
        session.Refresh();
        session.Refresh();
        Assert.Equal(1, announced);
        Assert.True(session.CanSave);

        error = "out of range";
        Assert.Equal(FlowSettingsSaveOutcome.Blocked, session.Save());
        // A blocked save keeps the error and commits nothing, so stored stays 1.
        Assert.Equal(("out of range", 1), (session.LastError, stored));

        error = null;
        Assert.Equal(FlowSettingsSaveOutcome.Saved, session.Save());
        Assert.Equal(5, stored);
        Assert.False(session.IsDirty);
    }

    [Fact]
    public void FlowSettingsEditSession_reports_a_failed_commit_and_stops_when_asked()
    {
        var later = false;
        var session = new FlowSettingsEditSession();
        // StopOnFailure makes the thrown IOException end the save. The second editable never
        // commits, and no commit is counted.
        session.Add(new FlowSettingsEditable(() => true, () => throw new IOException("disk full"), () => { }) { StopOnFailure = true });
        session.Add(new FlowSettingsEditable(() => true, () => later = true, () => { }));

        Assert.Equal(FlowSettingsSaveOutcome.Failed, session.Save());
        Assert.False(later);
        Assert.Equal(0, session.LastCommittedCount);
        Assert.False(string.IsNullOrWhiteSpace(session.LastError));
    }

    [Fact]
    public void FlowNotificationFilter_filters_unread_and_levels_like_its_badges()
    {
        var all = new[]
        {
            new FlowToastRecord { Type = FlowToastType.Info },
            new FlowToastRecord { Type = FlowToastType.Success, IsRead = true },
            new FlowToastRecord { Type = FlowToastType.Warning },
            new FlowToastRecord { Type = FlowToastType.Error, IsRead = true },
        };

        // FlowNotificationLevels.None applies no level filter. The Info level also counts Success
        // records: over all records it matches two, and over unread records only the Info one.
        Assert.Equal(new[] { all[0], all[2] }, FlowNotificationFilter.Apply(all, unreadOnly: true, FlowNotificationLevels.None));
        Assert.Equal(new[] { all[2], all[3] }, FlowNotificationFilter.Apply(all, false, FlowNotificationLevels.Warning | FlowNotificationLevels.Error));
        Assert.Equal(2, FlowNotificationFilter.Count(all, false, FlowNotificationLevels.Info));
        Assert.Equal(1, FlowNotificationFilter.Count(all, true, FlowNotificationLevels.Info));
        Assert.Equal(2, FlowNotificationFilter.UnreadCount(all));
    }
}

using System.Collections.Generic;

namespace DorraTra.UI.Services;

/// <summary>
/// The notification page's pure filter/count core — no window, no stack, no clock: an input
/// list and an unread flag and chip levels in, the filtered list and its counts out, so the
/// whole filter surface is unit-testable without the window. The badge count and the open
/// filter are always the same computation.
/// </summary>
public static class FlowNotificationFilter
{
    public static FlowNotificationLevels ChipOf(FlowToastType type) =>
        type switch
        {
            FlowToastType.Warning => FlowNotificationLevels.Warning,
            FlowToastType.Error => FlowNotificationLevels.Error,
            // Every other type, Success included, chips to Info.
            _ => FlowNotificationLevels.Info,
        };

    /// <summary>The rows the page shows: unread-only (when <paramref name="unreadOnly"/>), then the level filter.</summary>
    public static List<FlowToastRecord> Apply(IEnumerable<FlowToastRecord> all, bool unreadOnly, FlowNotificationLevels levels)
    {
        List<FlowToastRecord> rows = new();
        foreach (FlowToastRecord record in all)
        {
            // Unread filtering runs before the level filter; neither changes the input order.
            if (unreadOnly && record.IsRead) continue;
            // None means no level filter: every level passes.
            if (levels != FlowNotificationLevels.None && (levels & ChipOf(record.Type)) == 0) continue;
            rows.Add(record);
        }
        return rows;
    }

    /// <summary>A chip's badge count under the same unread flag — what the chip shows is what the filter shows.</summary>
    public static int Count(IEnumerable<FlowToastRecord> all, bool unreadOnly, FlowNotificationLevels chip)
        => Apply(all, unreadOnly, chip).Count;

    /// <summary>The unread count across every level.</summary>
    public static int UnreadCount(IEnumerable<FlowToastRecord> all)
    {
        int n = 0;
        foreach (FlowToastRecord record in all)
            if (!record.IsRead) n++;
        return n;
    }
}

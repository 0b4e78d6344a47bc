/*
 * Turns a UTC instant into a relative label. Under one minute it is "just now", then whole minutes
 * under an hour, whole hours under a day and whole days under a week. Older instants are passed to
 * KstClock as a yyyy-MM-dd date.
 */
using System;
using DorraTra.Core.Time;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Services;

public static class RelativeTimeFormatter
{
    public static string Format(DateTime utc, DateTime? nowUtc = null)
    {
        // Both instants are normalized to UTC first; an unspecified Kind is taken as already UTC.
        var createdUtc = ToUtc(utc);
        var nowInstantUtc = ToUtc(nowUtc ?? System.DateTime.UtcNow);
        var diff = nowInstantUtc - createdUtc;

        // A negative difference, meaning a future timestamp, also shows as just now.
        if (diff.TotalMinutes < 1)
            return Strings.Time_JustNow;
        if (diff.TotalHours < 1)
            return CachedFormat.Format(Strings.Time_MinutesAgoFormat, (int)diff.TotalMinutes);
        if (diff.TotalDays < 1)
            return CachedFormat.Format(Strings.Time_HoursAgoFormat, (int)diff.TotalHours);
        if (diff.TotalDays < 7)
            return CachedFormat.Format(Strings.Time_DaysAgoFormat, (int)diff.TotalDays);
        return KstClock.Format(createdUtc, "yyyy-MM-dd");
    }

    internal static DateTime ToUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => System.DateTime.SpecifyKind(t, DateTimeKind.Utc)
    };
}

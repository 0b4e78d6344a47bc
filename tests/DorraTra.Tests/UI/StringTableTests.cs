/*
 * Checks the generated string tables through reflection, after UseEmbedded swaps in managers that
 * read the embedded resources and record any key they lack. Also checks how RelativeTimeFormatter
 * turns an age into whole units, or into a date once the age reaches 7 days.
 */
using System.Globalization;
using System.Reflection;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.Tests.UI;

public class StringTableTests
{
    [Fact]
    public void EveryAccessorReturnsItsValueNotItsKey()
    {
        // This must run before any accessor is read, so that lookups go through the managers that
        // record missing keys.
        UiStringTables.UseEmbedded();
        foreach (var table in new[] { typeof(Strings), typeof(SettingsShellStrings), typeof(TimedConfirmStrings) })
        {
            // NotEmpty below stops the test from passing when reflection finds no string
            // properties.
            var accessors = table.GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).ToList();
            Assert.NotEmpty(accessors);
            foreach (var p in accessors)
                Assert.False(string.IsNullOrEmpty((string?)p.GetValue(null)), table.Name + "." + p.Name);
        }
        // A key the table lacks falls back to the key itself: none may.
        Assert.Empty(UiStringTables.Missing);
    }

    [Fact]
    public void RelativeTimeCountsWholeUnitsThenShowsTheKstDate()
    {
        UiStringTables.UseEmbedded();
        // The fixed time is 20:00 UTC.
        var now = new DateTime(2026, 1, 20, 20, 0, 0, DateTimeKind.Utc);
        // From 7 days on: the creation date in KST, UTC+9, so 20:00 UTC is already the next day.
        Assert.Equal("2026-01-11", RelativeTimeFormatter.Format(now.AddDays(-10), now));
        // A value with Unspecified kind is still read as UTC. Seven days before 20:00 UTC is 05:00
        // KST on the next calendar day, so the date shown is one day later.
        Assert.Equal("2026-01-14", RelativeTimeFormatter.Format(DateTime.SpecifyKind(now.AddDays(-7), DateTimeKind.Unspecified), now));

        var prev = CultureInfo.CurrentUICulture;
        // The invariant UI culture gives the neutral English texts on any machine. The finally
        // block restores the previous culture.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("Just now", RelativeTimeFormatter.Format(now.AddSeconds(-59), now));
            // A time in the future still shows "Just now".
            Assert.Equal("Just now", RelativeTimeFormatter.Format(now.AddMinutes(5), now));
            // 3599 s is 59.98 min and shows as 59. Units are truncated, never rounded: 3.9 h shows
            // as 3 h and 6.5 d as 6 d.
            Assert.Equal("59 min ago", RelativeTimeFormatter.Format(now.AddSeconds(-3599), now));
            Assert.Equal("3 h ago", RelativeTimeFormatter.Format(now.AddHours(-3.9), now));
            Assert.Equal("6 d ago", RelativeTimeFormatter.Format(now.AddDays(-6.5), now));
        }
        finally { CultureInfo.CurrentUICulture = prev; }
    }
}

using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.Tests.UI;

/// <summary>
/// A ResourceManager made by the tables themselves reads DorraTra.UI's assembly attributes, and
/// ThemeInfo names a WPF type, so off Windows it cannot be created. There each table gets a manager
/// over its own embedded .resources (the same bytes), set where the table keeps its manager; the
/// accessors then run as they are.
/// </summary>
public class StringTableTests
{
    private sealed class EmbeddedTable(Type table) : ResourceManager
    {
        private readonly ResourceSet _set = new(table.Assembly.GetManifestResourceStream(table.FullName + ".resources")
            ?? throw new InvalidOperationException(table.FullName + " has no embedded table"));
        public static readonly List<string> Missing = new();
        public override string? GetString(string name, CultureInfo? culture)
        {
            var value = _set.GetString(name);
            if (string.IsNullOrEmpty(value)) lock (Missing) Missing.Add(table.Name + "." + name);
            return value;
        }
    }

    private static void UseEmbeddedTables()
    {
        if (OperatingSystem.IsWindows()) return;
        foreach (var table in new[] { typeof(Strings), typeof(SettingsShellStrings), typeof(TimedConfirmStrings) })
            table.GetField("_rm", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new EmbeddedTable(table));
    }

    [Fact]
    public void EveryAccessorReturnsItsValueNotItsKey()
    {
        UseEmbeddedTables();
        foreach (var table in new[] { typeof(Strings), typeof(SettingsShellStrings), typeof(TimedConfirmStrings) })
        {
            var accessors = table.GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).ToList();
            Assert.NotEmpty(accessors);
            foreach (var p in accessors)
                Assert.False(string.IsNullOrEmpty((string?)p.GetValue(null)), table.Name + "." + p.Name);
        }
        // A key the table lacks falls back to the key itself: none may.
        if (!OperatingSystem.IsWindows()) Assert.Empty(EmbeddedTable.Missing);
    }

    [Fact]
    public void RelativeTimeCountsWholeUnitsThenShowsTheKstDate()
    {
        UseEmbeddedTables();
        var now = new DateTime(2026, 1, 20, 20, 0, 0, DateTimeKind.Utc);
        // From 7 days on: the creation date in KST, UTC+9, so 20:00 UTC is already the next day.
        Assert.Equal("2026-01-11", RelativeTimeFormatter.Format(now.AddDays(-10), now));
        Assert.Equal("2026-01-14", RelativeTimeFormatter.Format(DateTime.SpecifyKind(now.AddDays(-7), DateTimeKind.Unspecified), now));

        var prev = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("Just now", RelativeTimeFormatter.Format(now.AddSeconds(-59), now));
            Assert.Equal("Just now", RelativeTimeFormatter.Format(now.AddMinutes(5), now));
            Assert.Equal("59 min ago", RelativeTimeFormatter.Format(now.AddSeconds(-3599), now));
            Assert.Equal("3 h ago", RelativeTimeFormatter.Format(now.AddHours(-3.9), now));
            Assert.Equal("6 d ago", RelativeTimeFormatter.Format(now.AddDays(-6.5), now));
        }
        finally { CultureInfo.CurrentUICulture = prev; }
    }
}

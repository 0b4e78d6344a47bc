using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.Tests.UI;

/// <summary>
/// A ResourceManager over DorraTra.UI reads the assembly's attributes, and ThemeInfo names a WPF
/// type, so off Windows the accessors cannot run. There the key each accessor passes is read from
/// its compiled getter, and the embedded table its ResourceManager opens is read directly.
/// </summary>
public class StringTableTests
{
    private static Dictionary<string, string> Table(Type table)
    {
        using var stream = table.Assembly.GetManifestResourceStream(table.FullName + ".resources");
        Assert.NotNull(stream);
        var values = new Dictionary<string, string>();
        foreach (DictionaryEntry e in new ResourceReader(stream))
            values[(string)e.Key] = (string)e.Value!;
        return values;
    }

    /// <summary>The first string literal the getter loads: the resource key it looks up.</summary>
    private static string KeyOf(PropertyInfo accessor)
    {
        var getter = accessor.GetMethod!;
        var il = getter.GetMethodBody()!.GetILAsByteArray()!;
        for (int i = 0; i < il.Length;)
        {
            byte op = il[i++];
            if (op == 0x72) return getter.Module.ResolveString(BitConverter.ToInt32(il, i)); // ldstr
            // Operand sizes of the opcodes these getters use: call, callvirt, ldsfld, stsfld; short branches.
            i += op is 0x28 or 0x6F or 0x7E or 0x80 ? 4 : op is 0x2B or 0x2C or 0x2D ? 1 : 0;
        }
        throw new InvalidOperationException(accessor.Name + " loads no key");
    }

    [Fact]
    public void EveryAccessorReturnsItsTableValueNotItsKey()
    {
        foreach (var table in new[] { typeof(Strings), typeof(SettingsShellStrings), typeof(TimedConfirmStrings) })
        {
            var values = Table(table);
            var accessors = table.GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string)).ToList();
            Assert.NotEmpty(accessors);
            foreach (var p in accessors)
            {
                var key = KeyOf(p);
                Assert.True(values.TryGetValue(key, out var value) && value.Length > 0, table.Name + "." + p.Name + " -> " + key);
                if (OperatingSystem.IsWindows()) Assert.Equal(value, p.GetValue(null));
            }
        }
    }

    [Fact]
    public void RelativeTimeCountsWholeUnitsThenShowsTheKstDate()
    {
        var now = new DateTime(2026, 1, 20, 20, 0, 0, DateTimeKind.Utc);
        // From 7 days on: the creation date in KST, UTC+9, so 20:00 UTC is already the next day.
        Assert.Equal("2026-01-11", RelativeTimeFormatter.Format(now.AddDays(-10), now));
        Assert.Equal("2026-01-14", RelativeTimeFormatter.Format(DateTime.SpecifyKind(now.AddDays(-7), DateTimeKind.Unspecified), now));
        // The shorter spans read the string table, which needs WPF (see above).
        if (!OperatingSystem.IsWindows()) return;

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

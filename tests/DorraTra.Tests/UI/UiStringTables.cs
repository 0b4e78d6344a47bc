using System.Globalization;
using System.Reflection;
using System.Resources;
using DorraTra.UI.Resources;

namespace DorraTra.Tests.UI;

/// <summary>
/// A ResourceManager made by the string tables themselves reads DorraTra.UI's assembly attributes,
/// and ThemeInfo names a WPF type, so off Windows it cannot be created. Each table gets a manager
/// over its own embedded .resources (the same bytes), set where the table keeps its manager; the
/// accessors then run as they are, and every key a table lacks is noted.
/// </summary>
internal static class UiStringTables
{
    public static readonly List<string> Missing = new();

    private sealed class EmbeddedTable(Type table) : ResourceManager
    {
        private readonly ResourceSet _set = new(table.Assembly.GetManifestResourceStream(table.FullName + ".resources")
            ?? throw new InvalidOperationException(table.FullName + " has no embedded table"));

        public override string? GetString(string name, CultureInfo? culture)
        {
            var value = _set.GetString(name);
            if (string.IsNullOrEmpty(value)) lock (Missing) Missing.Add(table.Name + "." + name);
            return value;
        }
    }

    public static void UseEmbedded()
    {
        foreach (var table in new[] { typeof(Strings), typeof(SettingsShellStrings), typeof(TimedConfirmStrings), typeof(SageUiStrings) })
        {
            var field = table.GetField("_rm", BindingFlags.NonPublic | BindingFlags.Static)!;
            if (field.GetValue(null) is not EmbeddedTable) field.SetValue(null, new EmbeddedTable(table));
        }
    }
}

using System.Text.RegularExpressions;

namespace DorraTra.Tests.UI;

/// <summary>
/// FlowIcons holds WPF geometries, which cannot be created on a machine without WPF, so this reads
/// the sources as text: FlowIcons' static constructor must give every declared icon a value.
/// </summary>
public class FlowIconsDataTests
{
    private static string Source(string relative)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DorraTra.sln"))) dir = dir.Parent;
        return File.ReadAllText(Path.Combine(dir!.FullName, "002_DorraTraUI", "src", relative));
    }

    [Fact]
    public void StaticConstructorSetsEveryDeclaredIconOnceWithTheMatchingGlyph()
    {
        var declared = Regex.Matches(Source("FlowIcons.cs"), @"public static readonly Geometry (\w+);")
            .Select(m => m.Groups[1].Value).ToList();
        var ids = Regex.Matches(Source("FlowIcons.2.cs"), @"\[""([\w-]+)""\] = (\w+),")
            .ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value);
        var glyphs = Regex.Matches(Source("DorraTra/Icons/Icons.cs"), @"MirerioIconData (\w+) = new\(\s*Id: ""([\w-]+)""")
            .ToDictionary(m => m.Groups[2].Value, m => m.Groups[1].Value);
        var set = Regex.Matches(Source("FlowIcons.Data.cs"), @"^\s+(\w+) = Ink\((.*)\);", RegexOptions.Multiline)
            .GroupBy(m => m.Groups[1].Value).ToDictionary(g => g.Key, g => g.Select(m => m.Groups[2].Value).ToList());

        Assert.Equal(765, declared.Count);
        foreach (var icon in declared)
        {
            Assert.True(set.TryGetValue(icon, out var values) && values.Count == 1, icon);
            var expected = glyphs.TryGetValue(ids[icon], out var glyph) ? "MirerioIcons." + glyph : "null";
            Assert.Equal(expected, values![0]);
        }
        Assert.Equal(declared.Count, set.Count);
    }
}

using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DorraTra.Tests.UI;

/// <summary>
/// The theme dictionaries read as XML (no WPF at run time): every resource key that the code and the
/// XAML look up by name is defined in Generic.xaml (with the dictionaries it merges) or in the colour
/// and density dictionaries, and the palettes agree on their keys.
/// </summary>
public class ThemeDictionaryTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string Root = FindRoot();
    private static readonly string Themes = Path.Combine(Root, "002_DorraTraUI", "src", "Themes");

    [Fact]
    public void Every_key_looked_up_by_name_is_defined()
    {
        var defined = DefinedWithMerged(Path.Combine(Themes, "Generic.xaml"));
        defined.UnionWith(KeysOf(Path.Combine(Themes, "Colors.Light.xaml")));
        defined.UnionWith(KeysOf(Path.Combine(Themes, "Density.Compact.xaml")));

        var missing = LookedUp().Where(use => !defined.Contains(use.Key))
            .Select(use => $"{use.Key} ({use.Where})").Distinct().Order().ToList();
        Assert.True(missing.Count == 0, "Undefined resource keys: " + string.Join(", ", missing));
    }

    [Fact]
    public void Palettes_define_the_same_keys_and_compact_only_overrides_base_metrics()
    {
        var light = KeysOf(Path.Combine(Themes, "Colors.Light.xaml")).Order().ToList();
        Assert.Equal(light, KeysOf(Path.Combine(Themes, "Colors.Dark.xaml")).Order().ToList());
        Assert.Equal(light, KeysOf(Path.Combine(Themes, "Colors.HighContrast.xaml")).Order().ToList());
        // A compact key missing from the base would keep its compact value after Comfortable is restored.
        Assert.Subset(KeysOf(Path.Combine(Themes, "Default.xaml")), KeysOf(Path.Combine(Themes, "Density.Compact.xaml")));
    }

    [Fact]
    public void Every_themed_control_has_a_template_with_the_parts_it_looks_up()
    {
        var styles = Directory.EnumerateFiles(Themes, "Generic.*.xaml").SelectMany(f => XDocument.Load(f).Root!.Elements())
            .Where(e => e.Name.LocalName == "Style" && ((string?)e.Attribute("TargetType") ?? "").StartsWith("{x:Type c:", StringComparison.Ordinal))
            .ToDictionary(e => ((string)e.Attribute("TargetType")!)[10..^1],
                e => e.Descendants().Select(d => (string?)d.Attribute(X + "Name")).OfType<string>().ToHashSet());
        var faults = new List<string>();
        foreach (var file in SourceFiles("*.cs"))
        {
            var code = File.ReadAllText(file);
            foreach (Match themed in Regex.Matches(code, @"DefaultStyleKeyProperty\.OverrideMetadata\(\s*typeof\(\s*(\w+)\s*\)"))
            {
                var type = themed.Groups[1].Value;
                if (!styles.TryGetValue(type, out var names)) { faults.Add(type + ": no default style"); continue; }
                // The class from its attributes to its closing brace.
                var at = Regex.Match(code, @"\bclass " + type + @"\b").Index;
                var body = code[(code.LastIndexOfAny([';', '}'], at) + 1)..];
                var open = body.IndexOf('{');
                body = body[..(open + Arguments(body.Replace('{', '(').Replace('}', ')'), open + 1).Length + 1)];
                var consts = Regex.Matches(body, @"const string (\w+) = ""([^""]*)""").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                var parts = Regex.Matches(body, @"GetTemplateChild\(\s*([^)]+?)\s*\)|TemplatePart\(Name = ([^,]+?),|(?<![.\w])Template\??\.FindName\(([^,]+?),")
                    .Select(m => m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value.Trim())
                    .Select(p => consts.TryGetValue(p, out var v) ? v : p.Trim('"'));
                faults.AddRange(parts.Where(p => !names.Contains(p)).Distinct().Select(p => type + ": " + p));
            }
        }
        Assert.True(faults.Count == 0, "Template faults: " + string.Join(", ", faults));
    }

    /// <summary>Every lookup by name: XAML resource references and code lookups, with the key families the code builds.</summary>
    private static IEnumerable<(string Key, string Where)> LookedUp()
    {
        foreach (var file in SourceFiles("*.xaml"))
        {
            var text = File.ReadAllText(file);
            var local = KeysOf(file);
            var used = Regex.Matches(text, @"\{(?:Dynamic|Static)Resource\s+([\w.]+)\s*\}").Select(m => m.Groups[1].Value)
                // EnumToBrushConverter maps: "Value=BrushKey|...".
                .Concat(Regex.Matches(text, "Map=\"([^\"]+)\"").SelectMany(m => m.Groups[1].Value.Split('|').Select(p => p.Split('=')[1])));
            foreach (var key in used.Where(k => !local.Contains(k)))
                yield return (key, Path.GetFileName(file));
        }

        foreach (var file in SourceFiles("*.cs").Where(f => !f.EndsWith(".Designer.cs", StringComparison.Ordinal)))
        {
            var code = Regex.Replace(File.ReadAllText(file), "(\"(?:\\\\.|[^\"\\\\\n])*\")|//[^\n]*", m => m.Groups[1].Value);
            var literals = new List<string>();
            var consts = Regex.Matches(code, @"const string (\w+) = ""([^""]*)""").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            // Literal and constant arguments of the lookup calls, e.g. SetResourceReference(p, ok ? "A" : "B").
            foreach (Match call in Regex.Matches(code, @"\b(?:Try)?FindResource\(|\bSetResourceReference\("))
            {
                var args = Arguments(code, call.Index + call.Length);
                literals.AddRange(Literals(args));
                literals.AddRange(Regex.Matches(args, @"\b\w+\b").Select(m => m.Value).Where(consts.ContainsKey).Select(c => consts[c]));
            }
            // Brush and colour keys handed to lookups through variables, switch arms and helpers.
            literals.AddRange(Literals(Regex.Replace(code, @"\b(?:Register\w*|nameof)\(\s*""[^""]*""", ""))
                .Where(s => Regex.IsMatch(s, @"^[A-Z]\w*(?:Brush|Color)$")));
            foreach (var key in literals.Distinct())
                yield return (key, Path.GetFileName(file));
        }

        // FlowArea.BrushKey: "Area" + hue + role + "Brush" for every hue but None and every role FlowArea applies.
        var ui = Path.Combine(Root, "002_DorraTraUI", "src", "Controls");
        var hues = EnumMembers(File.ReadAllText(Path.Combine(ui, "FlowControlEnums.cs")), "FlowAreaHue").Where(h => h != "None");
        var roles = Regex.Matches(File.ReadAllText(Path.Combine(ui, "FlowArea.cs")), @"Apply\(d, \w+, hue, ""(\w*)""\)").Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(roles);
        foreach (var hue in hues)
            foreach (var role in roles)
                yield return ("Area" + hue + role + "Brush", "FlowArea.BrushKey");

        // FlowAppIdentity: "App" + token id + part + "Brush".
        var identity = File.ReadAllText(Path.Combine(ui, "FlowAppIdentity.cs"));
        var parts = Regex.Matches(identity, @"""App"" \+ id \+ ""(\w+)Brush""").Select(m => m.Groups[1].Value).ToList();
        Assert.NotEmpty(parts);
        foreach (var id in Regex.Matches(identity, @"\[""\w+""\] = ""(\w+)""").Select(m => m.Groups[1].Value).Distinct())
            foreach (var part in parts)
                yield return ("App" + id + part + "Brush", "FlowAppIdentity");

        // FlowAvatar: Avatar1Brush .. Avatar{PaletteSize}Brush.
        var size = int.Parse(Regex.Match(File.ReadAllText(Path.Combine(ui, "FlowAvatar.cs")), @"PaletteSize = (\d+);").Groups[1].Value);
        for (var i = 1; i <= size; i++)
            yield return ($"Avatar{i}Brush", "FlowAvatar");
    }

    /// <summary>The text of a call's arguments, from just after its open parenthesis to the matching close.</summary>
    private static string Arguments(string code, int start)
    {
        var depth = 1;
        for (var i = start; i < code.Length; i++)
        {
            if (code[i] == '(') depth++;
            else if (code[i] == ')' && --depth == 0) return code[start..i];
        }
        return code[start..];
    }

    /// <summary>Whole string literals, leaving out pieces joined with + into a key built at run time.</summary>
    private static IEnumerable<string> Literals(string code) =>
        Regex.Matches(code, @"(?<!\+\s*)(?<![$@])""([A-Za-z][\w.]*)""(?!\s*\+)").Select(m => m.Groups[1].Value);

    private static IEnumerable<string> EnumMembers(string code, string name) =>
        Regex.Match(code, @"enum " + name + @"\s*\{([^}]*)\}").Groups[1].Value.Split(',').Select(m => m.Split('=')[0].Trim()).Where(m => m.Length > 0);

    private static HashSet<string> KeysOf(string file) =>
        XDocument.Load(file).Descendants().Select(e => (string?)e.Attribute(X + "Key")).OfType<string>().ToHashSet();

    /// <summary>The keys of a dictionary and of the component dictionaries it merges by Source.</summary>
    private static HashSet<string> DefinedWithMerged(string file)
    {
        var keys = KeysOf(file);
        foreach (var source in XDocument.Load(file).Descendants().Where(e => e.Name.LocalName == "ResourceDictionary")
                     .Select(e => (string?)e.Attribute("Source")).OfType<string>())
            keys.UnionWith(DefinedWithMerged(Path.Combine(Themes, Path.GetFileName(source))));
        return keys;
    }

    private static IEnumerable<string> SourceFiles(string pattern) =>
        Directory.GetDirectories(Root, "00*").SelectMany(d => Directory.EnumerateFiles(d, pattern, SearchOption.AllDirectories))
            .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(p => p is "bin" or "obj"));

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "DorraTra.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("DorraTra.sln not found above " + AppContext.BaseDirectory);
    }
}

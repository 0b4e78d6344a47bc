using System.Collections.Generic;

namespace DorraTra.UI.Syntax;

/// <summary>
/// A string literal rule: the opening and closing delimiters, the escape character (null for
/// none, where a doubled closing quote stands for a literal quote in multiline rules), and whether
/// the literal may run across line breaks.
/// </summary>
internal sealed record StringSpec(string Open, string Close, char? Escape, bool Multiline = false);

/// <summary>
/// The rules <see cref="CodeHighlighter"/> scans one language with. Every collection defaults to
/// empty, so a spec sets only what its language has; <see cref="CodeLanguages"/> holds the
/// catalogue.
/// </summary>
internal sealed class LanguageSpec
{
    /// <summary>Canonical id, such as "csharp"; what NormalizeLanguage returns.</summary>
    public string Id { get; init; } = "";

    /// <summary>Name shown on a code block's language tab.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Other names a fence hint may use; never null, since the index walks it.</summary>
    public string[] Aliases { get; init; } = [];

    public string[] LineComments { get; init; } = [];

    public (string Open, string Close)[] BlockComments { get; init; } = [];

    /// <summary>String rules, tried in order, so longer openers come first.</summary>
    public StringSpec[] Strings { get; init; } = [];

    public HashSet<string> Keywords { get; init; } = [];

    public HashSet<string> Types { get; init; } = [];

    public HashSet<string> Constants { get; init; } = [];

    /// <summary>Words after which the next name is a type, such as "new" or "class".</summary>
    public HashSet<string> TypeFollows { get; init; } = [];

    public AttributeStyle Attributes { get; init; }

    /// <summary>'#' directives at a line start are colored to the line end.</summary>
    public bool Preprocessor { get; init; }

    /// <summary>Character that starts a variable, such as '$'.</summary>
    public char? VariablePrefix { get; init; }

    /// <summary>"-name" and "--name" after whitespace are options.</summary>
    public bool DashOptions { get; init; }

    /// <summary>A dash between letters stays inside a name.</summary>
    public bool DashInIdentifier { get; init; }

    public bool CaseInsensitive { get; init; }

    /// <summary>"target:" at a line start is a rule name.</summary>
    public bool Makefile { get; init; }

    /// <summary>Selectors, hex colors and "property:" names as in CSS.</summary>
    public bool CssRules { get; init; }

    /// <summary>"[section]" lines as in INI and TOML.</summary>
    public bool SectionHeaders { get; init; }

    /// <summary>Separator after a key at a line start, such as ':' or '='.</summary>
    public char? KeyValueSeparator { get; init; }

    public ScanMode Mode { get; init; }
}

/*
 * Enumerations for syntax scanning: attribute styles, token kinds, and scan modes for code,
 * markup, diffs and markdown.
 */
namespace DorraTra.UI.Syntax;

internal enum AttributeStyle { None, Bracket, At, HashBracket }

public enum CodeTokenKind
{
    Text,
    Keyword,
    Type,
    String,
    Number,
    Comment,
    Function,
    Operator,
    Punctuation,
    Attribute,
    Tag,
    Variable,
    Constant,
}

internal enum ScanMode { Code, Markup, Diff, Markdown }

namespace DorraTra.UI.Syntax;

/// <summary>
/// One highlighted span: an absolute index range into the source text and its kind. Tokens come
/// out of <see cref="CodeHighlighter.Tokenize"/> sorted by <see cref="Start"/>.
/// </summary>
public readonly record struct CodeToken(int Start, int Length, CodeTokenKind Kind)
{
    /// <summary>Index just past the span.</summary>
    public int End => Start + Length;
}

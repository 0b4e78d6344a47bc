namespace DorraTra.Core.Text.Markdown;

public abstract record MdBlock
{
    /// <summary>
    /// Source is empty unless the block is built with its source text.
    /// </summary>
    public string Source { get; init; } = "";
}

public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

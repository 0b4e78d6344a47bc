namespace DorraTra.Core.Text.Markdown;

public abstract record MdBlock
{
    /// <summary>
    /// Source is empty unless the block is built with its source text.
    /// </summary>
    public string Source { get; init; } = "";
}

public sealed record MdParagraph(IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>ATX or setext heading, level 1-6.</summary>
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Inlines) : MdBlock;

/// <summary>Fenced or indented code. <c>IsClosed</c> is false while a fence is still open (streaming text).</summary>
public sealed record MdCodeBlock(string? Language, string Code, bool IsClosed) : MdBlock;

/// <summary>Thematic break — <c>---</c>.</summary>
public sealed record MdRule() : MdBlock;

/// <summary>Block quote holding its own blocks.</summary>
public sealed record MdQuote(IReadOnlyList<MdBlock> Blocks) : MdBlock;

/// <summary>GFM table: header cells, body rows of cells, one alignment per column.</summary>
public sealed record MdTable(
    IReadOnlyList<IReadOnlyList<MdInline>> Header,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<MdInline>>> Rows,
    IReadOnlyList<MdAlign> Aligns) : MdBlock;

/// <summary>Raw HTML block, kept as written.</summary>
public sealed record MdHtmlBlock(string Raw) : MdBlock;

/// <summary>List item; <c>Checked</c> is null unless the item is a task (<c>[ ]</c>/<c>[x]</c>).</summary>
public sealed record MdListItem(IReadOnlyList<MdBlock> Blocks, bool? Checked);

/// <summary>Bullet or ordered list; <c>Start</c> is the first number of an ordered list.</summary>
public sealed record MdList(bool Ordered, int Start, IReadOnlyList<MdListItem> Items) : MdBlock;

/// <summary>Display math — <c>$$...$$</c> or <c>\[...\]</c>.</summary>
public sealed record MdMath(string Latex, bool Display) : MdBlock;

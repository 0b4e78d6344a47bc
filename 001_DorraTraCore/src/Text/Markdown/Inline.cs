using System.Collections.Generic;

namespace DorraTra.Core.Text.Markdown;

/// <summary>Base of the inline nodes inside a paragraph, heading or table cell.</summary>
public abstract record MdInline;

/// <summary>Plain text run.</summary>
public sealed record MdText(string Text) : MdInline;

/// <summary>Bold or italic emphasis run. Children preserved so nested emphasis renders correctly.</summary>
public sealed record MdEmphasis(IReadOnlyList<MdInline> Inlines, bool Strong) : MdInline();

/// <summary>Strikethrough — <c>~~text~~</c>.</summary>
public sealed record MdStrike(IReadOnlyList<MdInline> Inlines) : MdInline();

/// <summary>Inline code — <c>`code`</c>. The text is rendered verbatim, no markdown inside.</summary>
public sealed record MdCodeSpan(string Code) : MdInline();

/// <summary>Inline link — <c>[label](url "title")</c>.</summary>
public sealed record MdLink(IReadOnlyList<MdInline> Inlines, string Url, string? Title) : MdInline();

/// <summary>Inline image — <c>![alt](url)</c>.</summary>
public sealed record MdImage(string Alt, string Url) : MdInline();

/// <summary>Markdown hard line-break — two trailing spaces or trailing backslash.</summary>
public sealed record MdLineBreak : MdInline;

/// <summary>
/// Inline math — <c>$...$</c>.
/// </summary>
public sealed record MdMathInline(string Latex) : MdInline();

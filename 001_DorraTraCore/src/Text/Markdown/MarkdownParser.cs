/*
 * Turns a Markdown string into a tree of block nodes that hold inline nodes, and can turn that
 * tree back into readable plain text. Parse normalizes line endings and passes the line array to
 * ParseBlocks. ParseBlocks scans line by line, tries each block form in a fixed order, and
 * recurses into quotes and list items (through ParseList) with a growing depth. Block text is
 * joined and handed to ParseInlines, whose worker walks the characters once and recurses for
 * emphasis, strikethrough and link labels; Merge then coalesces adjacent text nodes. Hard breaks
 * travel from the block level to the inline level as the private U+2028 marker. ToPlainText and
 * InlinesToText walk the finished tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DorraTra.Core.Text.Markdown;

/// <summary>
/// A dependency-free Markdown parser for assistant messages. CommonMark-style,
/// tuned for LLM output: block structure (headings, paragraphs, fenced code,
/// lists, quotes, tables, rules) and inline structure (emphasis, strikethrough,
/// code spans, links, images, bare URLs, line breaks). Raw HTML blocks are
/// carried through verbatim. Never executes content or follows URLs.
/// </summary>
public static class MarkdownParser
{
    // Marker threaded through paragraph lines: HardBreak (U+2028, from a trailing
    // double space or backslash).
    private const char HardBreak = '\u2028';

    /// <summary>
    /// Group 1 is up to three spaces of indent, group 2 a run of at least three backticks or
    /// tildes, and group 3 the first info word. For example, "  ```csharp" gives indent 2, marker
    /// "```" and info "csharp".
    /// </summary>
    private static readonly Regex FenceOpen = new(@"^( {0,3})(`{3,}|~{3,})[ \t]*([^`\s]*)", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds one to six hashes and sets the level. Group 2 is the text without closing
    /// hashes, so "## Title ##" gives level 2 and "Title". "#Title" does not match, because text
    /// must follow a space or tab.
    /// </summary>
    private static readonly Regex AtxHeading = new(@"^ {0,3}(#{1,6})(?:[ \t]+(.*?))?[ \t]*#*[ \t]*$", RegexOptions.Compiled);
    /// <summary>
    /// Needs three or more of the same character among '-', '*' and '_', with optional spaces
    /// between them. "- - -" matches; "-*-" does not.
    /// </summary>
    private static readonly Regex ThematicBreak = new(@"^ {0,3}([-*_])[ \t]*(?:\1[ \t]*){2,}$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the marker indent, group 2 a bullet or a one-to-nine-digit number ending in '.'
    /// or ')', group 3 the one-to-four spaces or tab after it (or only spaces at line end for an
    /// empty item), and group 4 the item content.
    /// </summary>
    private static readonly Regex ListItemStart = new(@"^( {0,3})([-*+]|\d{1,9}[.)])( {1,4}|\t| *$)(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Matches a row of dash cells, each with optional edge colons, separated by pipes, with
    /// optional outer pipes; "|:--|--:|" matches.
    /// </summary>
    private static readonly Regex TableDelimiter = new(@"^[ \t]*\|?[ \t]*:?-+:?[ \t]*(\|[ \t]*:?-+:?[ \t]*)*\|?[ \t]*$", RegexOptions.Compiled);
    /// <summary>
    /// The underline must be all '=' or all '-'; ParseBlocks maps '=' to level 1 and '-' to level
    /// 2.
    /// </summary>
    private static readonly Regex SetextUnderline = new(@"^ {0,3}(=+|-+)[ \t]*$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts an opening or closing tag name followed by whitespace, '/', '&gt;' or line end, plus
    /// comment, processing-instruction and CDATA openers, so "&lt;div&gt;" starts a block and
    /// "&lt;3" does not.
    /// </summary>
    private static readonly Regex HtmlBlockStart = new(@"^ {0,3}<(?:/?[A-Za-z][A-Za-z0-9-]*(?:[\s/>]|$)|!--|\?|!\[CDATA\[)", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the box content, and at least one space or tab must follow the closing bracket.
    /// </summary>
    private static readonly Regex TaskMarker = new(@"^\[( |x|X)\][ \t]+", RegexOptions.Compiled);

    /// <summary>Parses a Markdown source string into block nodes.</summary>
    public static IReadOnlyList<MdBlock> Parse(string markdown)
    {
        // Whitespace-only input still reaches ParseBlocks, which skips every blank line and
        // returns an empty list.
        if (string.IsNullOrEmpty(markdown)) return System.Array.Empty<MdBlock>();
        // CRLF is replaced first so that it becomes one newline rather than two; any remaining
        // lone CR is then treated as a line end.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        return ParseBlocks(lines, 0, lines.Length, 0);
    }

    // ------------------------------------------------------------------
    // Block level
    // ------------------------------------------------------------------
    internal const int MaxBlockDepth = 32;

    /// <summary>
    /// Parses lines in the half-open range [start, end) into blocks. The checks run in a fixed
    /// order: fence, display math, ATX heading, rule, quote, list, table, indented code, HTML, and
    /// finally paragraph. Because the rule check comes before lists, "* * *" becomes a rule and not
    /// a list.
    /// </summary>
    private static List<MdBlock> ParseBlocks(string[] lines, int start, int end, int depth)
    {
        var blocks = new List<MdBlock>();
        // Past MaxBlockDepth, the rest of the range becomes one unparsed text paragraph, which
        // bounds recursion from input such as many stacked '>' markers.
        if (depth > MaxBlockDepth)
        {
            var raw = Join(lines, start, end);
            if (!IsBlank(raw)) blocks.Add(new MdParagraph(new[] { (MdInline)new MdText(raw) }) { Source = raw });
            return blocks;
        }
        int i = start;
        while (i < end)
        {
            var line = lines[i];
            // Blank lines only separate blocks and produce no node.
            if (IsBlank(line)) { i++; continue; }
            // startI marks the block's first line, so each block's Source can hold its exact raw
            // lines.
            int startI = i;

            var fence = FenceOpen.Match(line);
            if (fence.Success)
            {
                // The opener's indent is later removed from each content line, up to that many
                // leading spaces.
                int indent = fence.Groups[1].Length;
                string marker = fence.Groups[2].Value;
                string info = fence.Groups[3].Value;
                var code = new StringBuilder();
                bool closed = false;
                i++;
                for (; i < end; i++)
                {
                    var cur = lines[i];
                    var trimmed = cur.TrimStart(' ');
                    int curIndent = cur.Length - trimmed.Length;
                    // A closer may be indented at most three spaces, must start with the opening
                    // marker (same character, at least as long), and may contain only that
                    // character. So "````" closes "```", but "```" does not close "````", and
                    // "~~~" never closes "```".
                    if (curIndent <= 3 && trimmed.StartsWith(marker, System.StringComparison.Ordinal) &&
                        trimmed.TrimEnd().All(c => c == marker[0]))
                    { closed = true; i++; break; }
                    // strip counts how many of the opener's indent spaces this line actually has,
                    // so lines with less indent lose only what they have.
                    int strip = 0;
                    while (strip < indent && strip < cur.Length && cur[strip] == ' ') strip++;
                    // Newlines go only between lines, so the code carries no trailing newline.
                    if (code.Length > 0) code.Append('\n');
                    code.Append(cur, strip, cur.Length - strip);
                }
                // An unclosed fence consumes the range to its end and is marked closed = false. An
                // empty info string becomes a null language.
                blocks.Add(new MdCodeBlock(string.IsNullOrEmpty(info) ? null : info, code.ToString(), closed) { Source = Join(lines, startI, i) });
                continue;
            }

            // Display math is tried after fences, so "$$" inside a fenced block stays code.
            if (TryParseDisplayMath(lines, i, end, out var displayMath, out int mathNext)) { blocks.Add(displayMath!); i = mathNext; continue; }

            var heading = AtxHeading.Match(line);
            if (heading.Success)
            {
                // The level equals the number of hashes. A bare "#" yields empty text and an empty
                // inline list.
                int level = heading.Groups[1].Length;
                var text = heading.Groups[2].Value.Trim();
                blocks.Add(new MdHeading(level, ParseInlines(text)) { Source = line });
                i++;
                continue;
            }

            if (ThematicBreak.IsMatch(line)) { blocks.Add(new MdRule() { Source = line }); i++; continue; }

            // A quote gathers its marker lines with markers stripped, plus lazy continuation
            // lines, then parses them again as blocks.
            if (IsQuoteLine(line))
            {
                var sub = new List<string>();
                while (i < end)
                {
                    if (IsQuoteLine(lines[i]))
                    {
                        sub.Add(StripQuoteMarker(lines[i]));
                        i++;
                        continue;
                    }
                    // Lazy continuation: plain text following a quote paragraph.
                    if (IsBlank(lines[i]) || sub.Count == 0 || IsBlank(sub[sub.Count - 1]) ||
                        StartsBlock(lines[i]))
                        break;
                    // This point is reached only when the last collected line is non-blank and the
                    // new line starts no other block. So "> a" followed by "b" yields a quote
                    // whose paragraph is "a\nb".
                    sub.Add(lines[i]);
                    i++;
                }
                var quoteLines = sub.ToArray();
                // Each quote level adds one depth, so deeply nested quotes end up in the
                // MaxBlockDepth fallback.
                blocks.Add(new MdQuote(ParseBlocks(quoteLines, 0, quoteLines.Length, depth + 1)) { Source = Join(lines, startI, i) });
                continue;
            }

            var bullet = ListItemStart.Match(line);
            if (bullet.Success && IsListStartAllowed(bullet))
            {
                // ParseList appends the MdList itself and returns the index of the first line
                // after the list.
                i = ParseList(lines, i, end, blocks, depth);
                continue;
            }

            // GitHub table: a header line with a pipe followed by a delimiter line.
            if (line.Contains('|') && i + 1 < end && TableDelimiter.IsMatch(lines[i + 1]) && lines[i + 1].Contains('-'))
            {
                // Splits the header row into cells.
                var header = SplitTableRow(line);
                // Each delimiter cell is turned into an alignment.
                var aligns = SplitTableRow(lines[i + 1]).Select(ParseAlign).ToList();
                // The delimiter must have exactly as many cells as the header. Otherwise the lines
                // fall through to the later forms; for example, "a | b" over "---" yields one
                // alignment against two headers.
                if (header.Count > 0 && aligns.Count == header.Count)
                {
                    var rows = new List<IReadOnlyList<IReadOnlyList<MdInline>>>();
                    // Skips the header and delimiter lines.
                    i += 2;
                    // Body rows continue until a blank line or a line with no pipe.
                    while (i < end && !IsBlank(lines[i]) && lines[i].Contains('|'))
                    {
                        var cells = SplitTableRow(lines[i]);
                        var row = new List<IReadOnlyList<MdInline>>(header.Count);
                        // Each row is fitted to the header width: missing cells become empty and
                        // extra cells are dropped.
                        for (int c = 0; c < header.Count; c++)
                            row.Add(ParseInlines(c < cells.Count ? cells[c] : ""));
                        rows.Add(row);
                        i++;
                    }
                    blocks.Add(new MdTable(
                        header.Select(ParseInlines).ToList(),
                        rows,
                        aligns) { Source = Join(lines, startI, i) });
                    continue;
                }
            }

            // Four spaces or a tab starts indented code only when a block starts here. StartsBlock
            // does not check for it, so an indented line inside a paragraph just continues the
            // paragraph.
            if (IsIndentedCode(line))
            {
                var code = new StringBuilder();
                int last = i;
                // Blank lines are taken in while scanning, but last tracks the final non-blank
                // line so that trailing blanks stay outside the block.
                while (i < end && (IsIndentedCode(lines[i]) || IsBlank(lines[i])))
                {
                    if (!IsBlank(lines[i])) last = i;
                    i++;
                }
                for (int j = startI; j <= last; j++)
                {
                    if (j > startI) code.Append('\n');
                    code.Append(StripIndent(lines[j], 4));
                }
                // Rewinds to just after the last code line, so trailing blank lines are skipped as
                // ordinary separators.
                i = last + 1;
                blocks.Add(new MdCodeBlock(null, code.ToString(), true) { Source = Join(lines, startI, i) });
                continue;
            }

            // An HTML block runs to the first blank line and is stored verbatim, with no inline
            // parsing.
            if (HtmlBlockStart.IsMatch(line))
            {
                while (i < end && !IsBlank(lines[i])) i++;
                var html = Join(lines, startI, i);
                blocks.Add(new MdHtmlBlock(html) { Source = html });
                continue;
            }

            // Paragraph: consume lines until a blank line or another block start.
            var para = new List<string>();
            // The first line is always accepted, because the checks below need a non-empty para.
            // This is how an unclosed "$$" opener, rejected by TryParseDisplayMath, ends up shown
            // as paragraph text.
            while (i < end)
            {
                var cur = lines[i];
                if (IsBlank(cur)) break;
                if (para.Count > 0)
                {
                    // The underline is tested before StartsBlock, so "---" under a text line makes
                    // a level-2 heading and not a rule.
                    var setext = SetextUnderline.Match(cur);
                    if (setext.Success)
                    {
                        i++;
                        var raw = JoinParagraph(para);
                        blocks.Add(new MdHeading(setext.Groups[1].Value[0] == '=' ? 1 : 2,
                            ParseInlines(raw.Replace(HardBreak, ' ').Replace('\n', ' ').Trim())) { Source = Join(lines, startI, i) });
                        // Clearing para stops the check below from also adding a paragraph.
                        para.Clear();
                        break;
                    }
                    // A line that starts another block ends the paragraph, and the outer loop
                    // reparses that line.
                    if (StartsBlock(cur)) break;
                }
                para.Add(cur);
                i++;
            }
            if (para.Count > 0)
            {
                blocks.Add(new MdParagraph(ParseInlines(JoinParagraph(para))) { Source = Join(lines, startI, i) });
            }
        }
        return blocks;
    }

    /// <summary>
    /// Consumes a bullet/ordered list starting at <paramref name="i"/>. Each
    /// item's content is parsed as sub-blocks (nested lists included).
    /// </summary>
    private static int ParseList(string[] lines, int i, int end, List<MdBlock> blocks, int depth)
    {
        int startI = i;
        var first = ListItemStart.Match(lines[i]);
        // The list is ordered when the first marker starts with a digit; it stays of that kind to
        // its end.
        bool ordered = char.IsDigit(first.Groups[2].Value[0]);
        // Sibling items must share this exact marker indent. Nested lists reach ParseBlocks as
        // indented item content instead.
        int markerIndent = first.Groups[1].Length;
        // Takes the number without its trailing '.' or ')', so "3." starts at 3. Nine digits at
        // most always fit an int, and bullet lists use 1.
        int start = ordered ? int.Parse(first.Groups[2].Value[..^1], CultureInfo.InvariantCulture) : 1;
        var items = new List<MdListItem>();

        while (i < end)
        {
            var m = ListItemStart.Match(lines[i]);
            // The list ends at a non-item line, at a different marker indent, or when ordered and
            // bullet markers switch. A change between '-', '*' and '+', or a jump in numbering,
            // does not end it.
            if (!m.Success || m.Groups[1].Length != markerIndent ||
                char.IsDigit(m.Groups[2].Value[0]) != ordered || !IsListStartAllowed(m)) break;

            // The content column is marker indent plus marker width plus the gap, clamped to 1..4.
            // "- a" gives 0+1+1 = 2, and "10.  x" gives 0+3+2 = 5.
            int contentIndent = markerIndent +
                                m.Groups[2].Length +
                                Math.Max(1, Math.Min(m.Groups[3].Length, 4));
            var sub = new List<string> { m.Groups[4].Value };
            i++;
            while (i < end)
            {
                var cur = lines[i];
                if (IsBlank(cur))
                {
                    // A blank line continues the item only if more item content
                    // follows; otherwise the list ends.
                    int j = i + 1;
                    // Looks one line ahead: the item continues only if that line is indented to
                    // the content column.
                    if (j < end && LeadingSpaces(lines[j]) >= contentIndent)
                    {
                        // The empty string is kept so the nested parse still sees a paragraph
                        // break.
                        sub.Add("");
                        i++;
                        continue;
                    }
                    break;
                }
                // Lines indented to the content column lose exactly that indent, so a nested
                // marker lands at column 0 of the item and parses as a sub-list.
                if (LeadingSpaces(cur) >= contentIndent)
                {
                    sub.Add(StripIndent(cur, contentIndent));
                    i++;
                    continue;
                }
                // Lazy continuation: unindented text continues the paragraph.
                if (!ListItemStart.IsMatch(cur) && !StartsBlock(cur) &&
                    sub.Count > 0 && !IsBlank(sub[sub.Count - 1]))
                { sub.Add(cur); i++; continue; }
                // Otherwise the item ends; the outer loop then checks whether this line is a
                // sibling item.
                break;
            }

            // GFM task list marker: "[ ]" / "[x]" at the start of the item.
            bool? isChecked = null;
            if (sub.Count > 0)
            {
                var tm = TaskMarker.Match(sub[0]);
                if (tm.Success)
                {
                    // "x" or "X" means checked and a space means unchecked; items without the
                    // marker keep null.
                    isChecked = tm.Groups[1].Value != " ";
                    // Removes the box and the whitespace after it from the first content line.
                    sub[0] = sub[0].Substring(tm.Length);
                }
            }

            var subArr = sub.ToArray();
            // Item content is parsed again as blocks one level deeper.
            items.Add(new MdListItem(ParseBlocks(subArr, 0, subArr.Length, depth + 1), isChecked));
        }

        blocks.Add(new MdList(ordered, start, items) { Source = Join(lines, startI, i) });
        return i;
    }

    private static bool IsListStartAllowed(Match m)
    {
        if (!char.IsDigit(m.Groups[2].Value[0])) return true;
        return true;
    }

    /// <summary>
    /// Matches a display-math opener with `$$` or `\[`, either closed on the
    /// same line (`$$x^2$$`, `\[x^2\]`) or closed on a later line.
    /// </summary>
    private static bool TryParseDisplayMath(string[] lines, int i, int end, out MdMath? block, out int next)
    {
        // On failure, block stays null and next stays i, so the caller moves on unchanged.
        block = null;
        next = i;
        var line = lines[i];
        var trimmed = line.TrimStart(' ');
        // Openers indented more than three spaces are rejected.
        if (line.Length - trimmed.Length > 3) return false;
        string open, close;
        if (trimmed.StartsWith("$$", System.StringComparison.Ordinal)) { open = "$$"; close = "$$"; }
        else if (trimmed.StartsWith(@"\[", System.StringComparison.Ordinal)) { open = @"\["; close = @"\]"; }
        else return false;

        var rest = trimmed.Substring(open.Length);
        int closeAt = rest.IndexOf(close, System.StringComparison.Ordinal);
        // The closer is on the opener's line.
        if (closeAt >= 0) // single-line $$latex$$
        {
            // Text after the closer rejects the whole line; "$$a$$ b" becomes a paragraph, and the
            // inline parser handles its "$$".
            if (!IsBlank(rest.Substring(closeAt + close.Length))) return false;
            var single = rest.Substring(0, closeAt).Trim();
            // "$$$$" with no body is rejected.
            if (single.Length == 0) return false;
            block = new MdMath(single, true) { Source = line };
            next = i + 1;
            return true;
        }

        // Any text after the opener on its own line starts the body.
        var body = new StringBuilder(rest.TrimStart());
        for (int j = i + 1; j < end; j++)
        {
            var cur = lines[j];
            // Only the first later line containing the closer ends the block. Text after that
            // closer rejects the opener outright, with no further search.
            int cut = cur.IndexOf(close, System.StringComparison.Ordinal);
            if (cut >= 0)
            {
                if (!IsBlank(cur.Substring(cut + close.Length))) return false;
                if (body.Length > 0) body.Append('\n');
                body.Append(cur.Substring(0, cut));
                var latex = body.ToString().Trim();
                if (latex.Length == 0) return false;
                block = new MdMath(latex, true) { Source = Join(lines, i, j + 1) };
                next = j + 1;
                return true;
            }
            if (body.Length > 0) body.Append('\n');
            body.Append(cur);
        }
        return false; // unclosed opener: let the paragraph path show it as text
    }

    /// <summary>
    /// Tests only for an opener, not for a closer. An unclosed "$$" line therefore still interrupts
    /// a paragraph, and the outer loop then reparses it as a new paragraph's first line.
    /// </summary>
    private static bool IsDisplayMathStart(string line)
    {
        var trimmed = line.TrimStart(' ');
        return line.Length - trimmed.Length <= 3 &&
               (trimmed.StartsWith("$$", System.StringComparison.Ordinal) || trimmed.StartsWith(@"\[", System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Decides whether a line interrupts a paragraph or ends a lazy continuation in a quote or list
    /// item. Tables, indented code and setext underlines are not checked here.
    /// </summary>
    private static bool StartsBlock(string line)
    {
        if (FenceOpen.IsMatch(line)) return true;
        if (IsDisplayMathStart(line)) return true;
        if (AtxHeading.IsMatch(line)) return true;
        if (ThematicBreak.IsMatch(line)) return true;
        if (IsQuoteLine(line)) return true;
        if (HtmlBlockStart.IsMatch(line)) return true;
        var m = ListItemStart.Match(line);
        if (m.Success)
        {
            var marker = m.Groups[2].Value;
            // An empty item cannot interrupt a paragraph.
            if (m.Groups[4].Value.Length == 0) return false; // empty bullet item
            // Only an ordered marker numbered 1 interrupts, so "2. x" after paragraph text stays
            // in the paragraph.
            if (char.IsDigit(marker[0]) && marker[..^1] != "1") return false; // CommonMark interruption rule
            return true;
        }
        return false;
    }

    private static bool IsBlank(string s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Up to three spaces, then '&gt;'.
    /// </summary>
    private static bool IsQuoteLine(string s)
    {
        int i = 0;
        while (i < s.Length && i < 3 && s[i] == ' ') i++;
        return i < s.Length && s[i] == '>';
    }

    /// <summary>
    /// Removes the indent, the '&gt;' and one optional space. "  &gt; a" gives "a", and "&gt;&gt;b"
    /// gives "&gt;b", which is again a quote line when the quote is parsed again.
    /// </summary>
    private static string StripQuoteMarker(string s)
    {
        int i = 0;
        while (i < s.Length && i < 3 && s[i] == ' ') i++;
        i++; // '>'
        if (i < s.Length && s[i] == ' ') i++;
        return s.Substring(i);
    }

    private static bool IsIndentedCode(string s)
        => s.StartsWith("    ", System.StringComparison.Ordinal) || s.StartsWith('\t');

    /// <summary>
    /// Each tab counts as four columns whatever its position, so "\t  x" gives 6.
    /// </summary>
    private static int LeadingSpaces(string s)
    {
        int n = 0;
        foreach (var c in s) { if (c == ' ') n++; else if (c == '\t') n += 4; else break; }
        return n;
    }

    /// <summary>
    /// Removes up to count columns of leading spaces and tabs. A whole tab is removed even if it
    /// overshoots, so stripping 2 from "\tx" gives "x".
    /// </summary>
    private static string StripIndent(string s, int count)
    {
        int i = 0, removed = 0;
        while (i < s.Length && removed < count)
        {
            if (s[i] == ' ') { removed++; i++; }
            else if (s[i] == '\t') { removed += 4; i++; }
            else break;
        }
        return s.Substring(i);
    }

    /// <summary>
    /// The count is clamped to zero, so an empty range joins to "".
    /// </summary>
    private static string Join(string[] lines, int start, int end)
        => string.Join('\n', lines, start, Math.Max(0, end - start));

    /// <summary>
    /// Joins lines of one block, turning CommonMark hard-break markers
    /// (trailing two spaces or backslash) into a soft marker that survives
    /// inline merging.
    /// </summary>
    private static string JoinParagraph(List<string> para)
    {
        var sb = new StringBuilder();
        for (int k = 0; k < para.Count; k++)
        {
            var cur = para[k].TrimStart();
            if (k < para.Count - 1)
            {
                if (cur.EndsWith("  ", System.StringComparison.Ordinal)) sb.Append(cur.TrimEnd()).Append(HardBreak);
                else if (cur.EndsWith('\\') && !cur.EndsWith(@"\\", System.StringComparison.Ordinal))
                    sb.Append(cur, 0, cur.Length - 1).Append(HardBreak);
                else sb.Append(cur.TrimEnd()).Append('\n');
            }
            else sb.Append(cur.TrimEnd());
        }
        return sb.ToString();
    }

    /// <summary>Splits a table row on unescaped pipes, honoring code spans.</summary>
    private static List<string> SplitTableRow(string line)
    {
        // One outer pipe is removed at each end, unless the trailing one is escaped.
        var s = line.Trim();
        if (s.StartsWith('|')) s = s.Substring(1);
        if (s.EndsWith('|') && !s.EndsWith(@"\|", System.StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool inCode = false;
        for (int k = 0; k < s.Length; k++)
        {
            char c = s[k];
            // "\|" turns into a literal pipe with the backslash dropped, even inside a code span.
            if (c == '\\' && k + 1 < s.Length && s[k + 1] == '|') { cur.Append('|'); k++; continue; }
            // Each backtick toggles code state regardless of run length, so pipes inside `a|b` do
            // not split cells.
            if (c == '`') inCode = !inCode;
            if (c == '|' && !inCode) { cells.Add(cur.ToString().Trim()); cur.Clear(); continue; }
            cur.Append(c);
        }
        // The last cell is always added, so "a|b" gives two cells and an empty string gives one
        // empty cell.
        cells.Add(cur.ToString().Trim());
        return cells;
    }

    /// <summary>
    /// ":--" gives Left, "--:" gives Right, ":-:" gives Center, and plain dashes give None.
    /// </summary>
    private static MdAlign ParseAlign(string cell)
    {
        var t = cell.Trim();
        bool left = t.StartsWith(':'), right = t.EndsWith(':');
        if (left && right) return MdAlign.Center;
        if (left) return MdAlign.Left;
        if (right) return MdAlign.Right;
        return MdAlign.None;
    }

    // ------------------------------------------------------------------
    // Inline level
    // ------------------------------------------------------------------
    /// <summary>Parses inline content of a block's text.</summary>
    public static IReadOnlyList<MdInline> ParseInlines(string text)
    {
        var output = new List<MdInline>();
        if (string.IsNullOrEmpty(text)) return output;
        ParseInlinesInto(text, 0, text.Length, output);
        // Adjacent text pieces from flushes and escapes are joined into single nodes.
        return Merge(output);
    }

    internal const int MaxInlineDepth = 32;

    /// <summary>
    /// Walks s over [start, end) and appends nodes to output. Plain characters collect in a buffer
    /// that is flushed before each structured node, which keeps document order.
    /// </summary>
    private static void ParseInlinesInto(string s, int start, int end, List<MdInline> output, int depth = 0)
    {
        // Past MaxInlineDepth, the span becomes raw text, which bounds recursion from deeply
        // nested emphasis or link labels.
        if (depth > MaxInlineDepth)
        {
            if (end > start) output.Add(new MdText(s.Substring(start, end - start)));
            return;
        }
        var text = new StringBuilder();
        void Flush() { if (text.Length > 0) { output.Add(new MdText(text.ToString())); text.Clear(); } }

        int i = start;
        while (i < end)
        {
            char c = s[i];
            switch (c)
            {
                case '\\':
                    // "\(...\)" and "\[...\]" become inline math when the body is non-empty after
                    // normalizing. Otherwise control falls through to escape handling.
                    if (i + 1 < end && (s[i + 1] == '(' || s[i + 1] == '['))
                    {
                        var close = s[i + 1] == '(' ? @"\)" : @"\]";
                        int cut = s.IndexOf(close, i + 2, end - (i + 2), System.StringComparison.Ordinal);
                        if (cut > i + 2)
                        {
                            var mathText = NormalizeMath(s.Substring(i + 2, cut - (i + 2)));
                            if (mathText.Length > 0)
                            {
                                Flush();
                                output.Add(new MdMathInline(mathText));
                                i = cut + 2;
                                break;
                            }
                        }
                    }
                    // An escaped ASCII punctuation character is kept without its backslash, so
                    // "\*" gives "*"; any other backslash stays literal.
                    if (i + 1 < end && IsAsciiPunct(s[i + 1])) { text.Append(s[i + 1]); i += 2; }
                    else { text.Append(c); i++; }
                    break;

                case '$':
                    if (TryParseInlineMath(s, i, end, out var latex, out int mathEnd))
                    {
                        Flush();
                        output.Add(new MdMathInline(latex));
                        i = mathEnd;
                        break;
                    }
                    text.Append(c); i++;
                    break;

                // A soft line break inside a paragraph is shown as a space.
                case '\n':
                    text.Append(' ');
                    i++;
                    break;

                case HardBreak:
                    Flush();
                    output.Add(new MdLineBreak());
                    i++;
                    break;

                case '`':
                {
                    // A code span closes only at a backtick run of exactly the opening length, so
                    // "``a`b``" gives code "a`b". Without a closer, the ticks stay literal.
                    int ticks = CountRun(s, i, end, '`');
                    int close = FindBacktickRun(s, i + ticks, end, ticks);
                    if (close < 0) { text.Append('`', ticks); i += ticks; break; }
                    var raw = s.Substring(i + ticks, close - (i + ticks)).Replace('\n', ' ');
                    // One space is trimmed from each side when both ends have one and the content
                    // is not all spaces, so "`` `x` ``" gives "`x`".
                    if (raw.Length >= 2 && raw[0] == ' ' && raw[^1] == ' ' && raw.Trim().Length > 0)
                        raw = raw.Substring(1, raw.Length - 2);
                    Flush();
                    output.Add(new MdCodeSpan(raw));
                    i = close + ticks;
                    break;
                }

                case '*':
                case '_':
                {
                    // Tries the longest form first: three delimiters give strong around emphasis,
                    // two give strong, and one gives emphasis. Each failed form falls back to the
                    // next shorter one.
                    int run = CountRun(s, i, end, c);
                    if (run >= 3)
                    {
                        int close = FindClosing(s, i + 3, end, new string(c, 3), c == '_');
                        if (close > i + 3)
                        {
                            var inner = new List<MdInline>();
                            ParseInlinesInto(s, i + 3, close, inner, depth + 1);
                            Flush();
                            // "***x***" becomes strong wrapping emphasis wrapping x.
                            output.Add(new MdEmphasis(new[] { new MdEmphasis(Merge(inner), false) }, true));
                            i = close + 3;
                            break;
                        }
                    }
                    if (run >= 2)
                    {
                        int close = FindClosing(s, i + 2, end, new string(c, 2), c == '_');
                        if (close > i + 2)
                        {
                            var inner = new List<MdInline>();
                            ParseInlinesInto(s, i + 2, close, inner, depth + 1);
                            Flush();
                            output.Add(new MdEmphasis(Merge(inner), true));
                            i = close + 2;
                            break;
                        }
                    }
                    // A single delimiter opens only before a non-space. An underscore also must
                    // not follow a letter or digit, so snake_case_name stays text.
                    bool canOpen = i + 1 < end && !char.IsWhiteSpace(s[i + 1]) &&
                                   (c != '_' || i == start || !char.IsLetterOrDigit(s[i - 1]));
                    if (canOpen)
                    {
                        int close = FindClosing(s, i + 1, end, c.ToString(), c == '_');
                        if (close > i + 1)
                        {
                            var inner = new List<MdInline>();
                            ParseInlinesInto(s, i + 1, close, inner, depth + 1);
                            Flush();
                            output.Add(new MdEmphasis(Merge(inner), false));
                            i = close + 1;
                            break;
                        }
                    }
                    // An unmatched run is emitted whole and skipped, so "**" is not retried as two
                    // single delimiters.
                    text.Append(c, run);
                    i += run;
                    break;
                }

                // Only "~~" strikes through; a single tilde stays literal.
                case '~':
                    if (i + 1 < end && s[i + 1] == '~')
                    {
                        int close = FindClosing(s, i + 2, end, "~~", false);
                        if (close > i + 2)
                        {
                            var inner = new List<MdInline>();
                            ParseInlinesInto(s, i + 2, close, inner, depth + 1);
                            Flush();
                            output.Add(new MdStrike(Merge(inner)));
                            i = close + 2;
                            break;
                        }
                    }
                    text.Append(c); i++;
                    break;

                case '!':
                    // The title is discarded, and alt is the raw label text with no inline
                    // parsing.
                    if (i + 1 < end && s[i + 1] == '[' && TryParseLink(s, i + 1, end, out var imageEnd, out var alt, out var imageUrl, out _))
                    {
                        Flush();
                        output.Add(new MdImage(alt, imageUrl));
                        i = imageEnd;
                        break;
                    }
                    text.Append(c); i++;
                    break;

                case '[':
                    if (TryParseLink(s, i, end, out var linkEnd, out var label, out var url, out var title))
                    {
                        var inner = new List<MdInline>();
                        // The label is parsed as its own string from index 0, one depth deeper.
                        ParseInlinesInto(label, 0, label.Length, inner, depth + 1);
                        Flush();
                        output.Add(new MdLink(Merge(inner), url, title));
                        i = linkEnd;
                        break;
                    }
                    text.Append(c); i++;
                    break;

                case '<':
                {
                    // Autolinks need no whitespace inside the angle brackets and an http, https or
                    // mailto scheme in any case. Anything else, such as "<b>", keeps '<' as text.
                    int gt = s.IndexOf('>', i + 1, end - i - 1);
                    if (gt > i + 1)
                    {
                        var inside = s.Substring(i + 1, gt - i - 1);
                        if (!inside.Any(char.IsWhiteSpace) &&
                            (inside.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase) ||
                             inside.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) ||
                             inside.StartsWith("mailto:", System.StringComparison.OrdinalIgnoreCase)))
                        {
                            Flush();
                            output.Add(new MdLink(new[] { (MdInline)new MdText(inside) }, inside, null));
                            i = gt + 1;
                            break;
                        }
                    }
                    text.Append(c); i++;
                    break;
                }

                case 'h':
                case 'H':
                    // A bare URL runs until whitespace, '<' or a hard break.
                    if (IsBareUrlStart(s, i, end, start))
                    {
                        int url_end = i;
                        while (url_end < end && !char.IsWhiteSpace(s[url_end]) && s[url_end] != '<' && s[url_end] != HardBreak)
                            url_end++;
                        // Trim trailing sentence punctuation, but keep balanced parens.
                        while (url_end > i && ".,;:!?'\"".Contains(s[url_end - 1])) url_end--;
                        // Trailing ')' is dropped only while closers outnumber openers. So "(see
                        // a_(b)))" style endings keep the URL's own balanced pair and lose the
                        // extra one.
                        while (url_end > i && s[url_end - 1] == ')')
                        {
                            int opens = 0, closes = 0;
                            for (int k = i; k < url_end; k++) { if (s[k] == '(') opens++; else if (s[k] == ')') closes++; }
                            if (closes <= opens) break;
                            url_end--;
                        }
                        var bareUrl = s.Substring(i, url_end - i);
                        Flush();
                        output.Add(new MdLink(new[] { (MdInline)new MdText(bareUrl) }, bareUrl, null));
                        i = url_end;
                        break;
                    }
                    // An 'h' that does not start a URL is plain text.
                    text.Append(c); i++;
                    break;

                default:
                    text.Append(c); i++;
                    break;
            }
        }
        Flush();
    }

    private static bool TryParseInlineMath(string s, int i, int end, out string latex, out int next)
    {
        latex = "";
        next = i;
        // "$$...$$" inside a line closes at the next "$$" and may span soft line breaks.
        if (i + 1 < end && s[i + 1] == '$')
        {
            int close = s.IndexOf("$$", i + 2, end - (i + 2), System.StringComparison.Ordinal);
            if (close < 0) return false;
            latex = NormalizeMath(s.Substring(i + 2, close - (i + 2)));
            if (latex.Length == 0) return false;
            next = close + 2;
            return true;
        }

        // A single '$' at the end or before a hard break is literal.
        if (i + 1 >= end || s[i + 1] == HardBreak) return false;
        // Whitespace right after the opener calls for the stricter LaTeX test below.
        bool spaceAfterOpen = char.IsWhiteSpace(s[i + 1]);

        int j = i + 1;
        while (j < end)
        {
            char c = s[j];
            // Single-dollar math cannot cross a line break.
            if (c == '\n' || c == HardBreak) return false;
            // Escaped characters are skipped, so "\$" never closes.
            if (c == '\\' && j + 1 < end) { j += 2; continue; }
            if (c != '$') { j++; continue; }

            bool spaceBeforeClose = char.IsWhiteSpace(s[j - 1]);
            // Only the first unescaped '$' is tried as closer. A digit after it rejects the whole
            // match, so "$5 and $6" stays text.
            if (j + 1 < end && char.IsDigit(s[j + 1])) return false;
            var body = s.Substring(i + 1, j - (i + 1));
            // "$x$" passes because it contains a letter. "$ x $" fails because, with the
            // surrounding spaces, it needs a character such as '\\', '^', '_', '=', '<' or '>'.
            if (spaceAfterOpen || spaceBeforeClose ? !LooksStronglyLikeLatex(body) : !LooksLikeLatex(body)) return false;
            latex = NormalizeMath(body);
            next = j + 1;
            return true;
        }
        return false;
    }

    private static bool LooksLikeLatex(string body)
    {
        foreach (var c in body)
        {
            if (c is '\\' or '^' or '_' or '+' or '-' or '*' or '/' or '=' or '{') return true;
            if (char.IsLetter(c)) return true;
        }
        return false;
    }

    private static bool LooksStronglyLikeLatex(string body)
        => !string.IsNullOrWhiteSpace(body) && body.Any(c => c is '\\' or '^' or '_' or '=' or '<' or '>');

    /// <summary>
    /// Hard breaks and newlines become spaces, then the ends are trimmed.
    /// </summary>
    private static string NormalizeMath(string latex) => latex.Replace(HardBreak, ' ').Replace('\n', ' ').Trim();

    private static bool IsBareUrlStart(string s, int i, int end, int start)
    {
        // A URL cannot start right after a letter, digit, '/' or ':'. The scheme must also be
        // followed by a non-space character.
        if (i > start && (char.IsLetterOrDigit(s[i - 1]) || s[i - 1] == '/' || s[i - 1] == ':')) return false;
        return string.CompareOrdinal(s, i, "http://", 0, 7) == 0 && i + 7 < end && !char.IsWhiteSpace(s[i + 7]) ||
               string.CompareOrdinal(s, i, "https://", 0, 8) == 0 && i + 8 < end && !char.IsWhiteSpace(s[i + 8]);
    }

    /// <summary>
    /// Parses <c>[label](url "title")</c> starting at the opening bracket.
    /// Paren counting is escape-aware so URLs with internal parentheses
    /// (e.g. Wikipedia) are kept intact.
    /// </summary>
    private static bool TryParseLink(string s, int i, int end, out int next, out string label, out string url, out string? title)
    {
        // Brackets are matched with nesting, and a backslash skips the next character, so "[a [b]
        // c]" yields the label "a [b] c".
        next = i; label = ""; url = ""; title = null;
        int depth = 0, j = i;
        for (; j < end; j++)
        {
            if (s[j] == '\\') { j++; continue; }
            if (s[j] == '[') depth++;
            else if (s[j] == ']') { depth--; if (depth == 0) break; }
        }
        if (j >= end || s[j] != ']') return false;
        label = s.Substring(i + 1, j - i - 1);
        // Only inline form is accepted: '(' must follow ']' immediately.
        if (j + 1 >= end || s[j + 1] != '(') return false;

        int k = j + 2;
        while (k < end && char.IsWhiteSpace(s[k])) k++;
        // An angle-bracketed destination may contain spaces and ends at the first '>'.
        if (k < end && s[k] == '<')
        {
            int gt = s.IndexOf('>', k + 1, end - k - 1);
            if (gt < 0) return false;
            url = s.Substring(k + 1, gt - k - 1);
            k = gt + 1;
        }
        else
        {
            // A bare destination ends at whitespace or at a ')' with no open '(' to match;
            // "[w](a_(b))" gives url "a_(b)".
            int parens = 0, urlStart = k;
            while (k < end)
            {
                char c = s[k];
                if (char.IsWhiteSpace(c)) break;
                if (c == '\\') { k += 2; continue; }
                if (c == '(') parens++;
                else if (c == ')')
                {
                    if (parens == 0) break;
                    parens--;
                }
                k++;
            }
            // An escape at the very end steps k past end, which rejects the link.
            if (k > end) return false;
            url = s.Substring(urlStart, Math.Min(k, end) - urlStart);
        }
        while (k < end && char.IsWhiteSpace(k < end ? s[k] : ' ')) k++;
        // An optional title must close with the same quote character it opened with.
        if (k < end && (s[k] == '"' || s[k] == '\''))
        {
            char quote = s[k];
            int close = s.IndexOf(quote, k + 1, end - k - 1);
            if (close < 0) return false;
            title = s.Substring(k + 1, close - k - 1);
            k = close + 1;
            while (k < end && char.IsWhiteSpace(s[k])) k++;
        }
        // The link needs a final ')', and next points just past it.
        if (k >= end || s[k] != ')') return false;
        next = k + 1;
        return true;
    }

    private static int CountRun(string s, int i, int end, char c)
    {
        int n = 0;
        while (i + n < end && s[i + n] == c) n++;
        return n;
    }

    /// <summary>Finds the start of a backtick run of exactly <paramref name="n"/> ticks.</summary>
    private static int FindBacktickRun(string s, int from, int end, int n)
    {
        // Whole runs are skipped, so when looking for one tick, "```" is passed over entirely.
        int i = from;
        while (i < end)
        {
            if (s[i] != '`') { i++; continue; }
            int run = CountRun(s, i, end, '`');
            if (run == n) return i;
            i += run;
        }
        return -1;
    }

    /// <summary>
    /// Finds a closing delimiter: not escaped, not preceded by whitespace, not
    /// part of a longer run, and (for underscores) not followed by a word char.
    /// </summary>
    private static int FindClosing(string s, int from, int end, string delim, bool intraword)
    {
        // at > from means the delimiter cannot sit directly against the opener, so "****" yields
        // no empty strong. After each rejected candidate, the search resumes one character later.
        int i = from;
        while (i < end)
        {
            int at = s.IndexOf(delim, i, end - i, System.StringComparison.Ordinal);
            if (at < 0) return -1;
            // A match at the start of the string counts as preceded by whitespace.
            bool spaceBefore = at == 0 || char.IsWhiteSpace(s[at - 1]);
            bool escaped = at > 0 && s[at - 1] == '\\';
            bool wordAfter = at + delim.Length < end && char.IsLetterOrDigit(s[at + delim.Length]);
            // A candidate touching another delimiter character on either side is rejected, so "**"
            // inside "***" does not close.
            bool partOfRun = at > 0 && s[at - 1] == delim[0] || at + delim.Length < end && s[at + delim.Length] == delim[0];
            if (!spaceBefore && !escaped && !partOfRun && !(intraword && wordAfter) && at > from) return at;
            i = at + 1;
        }
        return -1;
    }

    /// <summary>
    /// char.IsPunctuation excludes symbol characters such as '$', '+', '&lt;' and '|', so they are
    /// listed explicitly to make them escapable.
    /// </summary>
    private static bool IsAsciiPunct(char c)
        => c < 128 && (char.IsPunctuation(c) || c == '`' || c == '~' || c == '|' || c == '<' || c == '>' || c == '$' || c == '^' || c == '+' || c == '=');

    /// <summary>Coalesces adjacent <see cref="MdText"/> runs.</summary>
    private static List<MdInline> Merge(List<MdInline> inlines)
    {
        // Only adjacent top-level text nodes are joined; nested lists were already merged when
        // their nodes were built.
        var merged = new List<MdInline>(inlines.Count);
        foreach (var inline in inlines)
        {
            if (inline is MdText t && merged.Count > 0 && merged[merged.Count - 1] is MdText prev)
                merged[merged.Count - 1] = new MdText(prev.Text + t.Text);
            else
                merged.Add(inline);
        }
        return merged;
    }

    // ------------------------------------------------------------------
    // Plain-text fallback ("Raw" toggle and copy)
    // ------------------------------------------------------------------
    /// <summary>Renders a block list back to readable plain text.</summary>
    public static string ToPlainText(IReadOnlyList<MdBlock> blocks)
    {
        var sb = new StringBuilder();
        WriteBlocks(blocks, sb, "");
        // Trailing newlines left by the last block's separator are trimmed.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// indent prefixes every written line, which is how quotes add their marker and how list item
    /// bodies are aligned.
    /// </summary>
    private static void WriteBlocks(IReadOnlyList<MdBlock> blocks, StringBuilder sb, string indent)
    {
        foreach (var block in blocks)
        {
            switch (block)
            {
                case MdHeading h: sb.Append(indent).Append(InlinesToText(h.Inlines)).Append("\n\n"); break;
                // Hard breaks come out as '\n', so paragraph continuation lines get the indent
                // too.
                case MdParagraph p: sb.Append(indent).Append(InlinesToText(p.Inlines).Replace("\n", "\n" + indent)).Append("\n\n"); break;
                case MdCodeBlock c:
                    // A null language appends nothing after the fence.
                    sb.Append(indent).Append("```").Append(c.Language).Append('\n');
                    foreach (var line in c.Code.Split('\n')) sb.Append(indent).Append(line).Append('\n');
                    sb.Append(indent).Append("```\n\n");
                    break;
                case MdList l:
                    for (int k = 0; k < l.Items.Count; k++)
                    {
                        var item = l.Items[k];
                        // Ordered items count up from Start, and bullets use "• ".
                        string marker = l.Ordered ? $"{l.Start + k}. " : "• ";
                        if (item.Checked is { } done) marker += done ? "☑ " : "☐ ";
                        var itemText = new StringBuilder();
                        WriteBlocks(item.Blocks, itemText, "");
                        // Each item body is rendered on its own, then its later lines are aligned
                        // under the text past the marker.
                        var body = itemText.ToString().TrimEnd('\n').Replace("\n", "\n" + indent + new string(' ', marker.Length));
                        sb.Append(indent).Append(marker).Append(body).Append('\n');
                    }
                    sb.Append('\n');
                    break;
                // Quotes prepend "> " to indent, so nested quotes accumulate "> > ".
                case MdQuote q: WriteBlocks(q.Blocks, sb, indent + "> "); break;
                case MdTable t:
                    // Header and rows are joined with " | "; no delimiter row is written and
                    // alignment is not shown.
                    sb.Append(indent).Append(string.Join(" | ", t.Header.Select(InlinesToText))).Append('\n');
                    foreach (var row in t.Rows) sb.Append(indent).Append(string.Join(" | ", row.Select(InlinesToText))).Append('\n');
                    sb.Append('\n');
                    break;
                case MdRule: sb.Append(indent).Append("───\n\n"); break;
                case MdHtmlBlock h: sb.Append(indent).Append(h.Raw).Append("\n\n"); break;
                case MdMath m: sb.Append(indent).Append("$$").Append(m.Latex).Append("$$\n\n"); break;
            }
        }
    }

    /// <summary>Renders inline nodes to plain text (keeps link targets).</summary>
    public static string InlinesToText(IReadOnlyList<MdInline> inlines)
    {
        var sb = new StringBuilder();
        foreach (var inline in inlines)
        {
            // Emphasis and strikethrough are unwrapped to their text.
            switch (inline)
            {
                case MdText t: sb.Append(t.Text); break;
                case MdEmphasis e: sb.Append(InlinesToText(e.Inlines)); break;
                case MdStrike s: sb.Append(InlinesToText(s.Inlines)); break;
                case MdCodeSpan c: sb.Append(c.Code); break;
                case MdLink l:
                    var label = InlinesToText(l.Inlines);
                    // The target is shown only when it differs from the label, so bare URLs and
                    // autolinks appear once.
                    sb.Append(label == l.Url ? label : $"{label} ({l.Url})");
                    break;
                case MdImage i: sb.Append($"[{i.Alt}] {i.Url}"); break;
                case MdLineBreak: sb.Append('\n'); break;
                // Inline math is wrapped in single dollars, regardless of the delimiters it was
                // parsed from.
                case MdMathInline m: sb.Append('$').Append(m.Latex).Append('$'); break;
            }
        }
        return sb.ToString();
    }
}

/*
 * Covers the pure text helpers: the Markdown block parser, the Bm25Index search index,
 * ExpressionEvaluator and TextEncodingDetector. Each test passes literal input and checks the
 * parsed structure or value, with no files or processes involved.
 */
using System.Text;
using DorraTra.Core.Text;
using DorraTra.Core.Text.Markdown;
using DorraTra.Core.Text.Search;

namespace DorraTra.Tests.Core;

public class TextTests
{
    [Fact]
    public void Markdown_parses_heading_list_table_and_math()
    {
        // Four blocks are expected, separated by blank lines: a heading, a task list, a table and
        // a $$ math block.
        var blocks = MarkdownParser.Parse("# Title\n\n- [x] done\n- open\n\n| a | b |\n|:--|--:|\n| 1 | 2 |\n\n$$\nx^2\n$$\n");

        var heading = Assert.IsType<MdHeading>(blocks[0]);
        Assert.Equal(1, heading.Level);
        Assert.Equal("Title", MarkdownParser.InlinesToText(heading.Inlines));
        var list = Assert.IsType<MdList>(blocks[1]);
        Assert.False(list.Ordered);
        // "[x]" gives Checked true, and an item with no box gives null rather than false.
        Assert.Equal(new bool?[] { true, null }, list.Items.Select(i => i.Checked));
        var table = Assert.IsType<MdTable>(blocks[2]);
        // ":--" aligns left and "--:" aligns right. Rows excludes the header, so Rows[0] is the "1
        // | 2" row.
        Assert.Equal(new[] { MdAlign.Left, MdAlign.Right }, table.Aligns);
        Assert.Equal("2", MarkdownParser.InlinesToText(table.Rows[0][1]));
        var math = Assert.IsType<MdMath>(blocks[3]);
        Assert.Equal("x^2", math.Latex.Trim());
    }

    [Fact]
    public void Markdown_keeps_an_unclosed_fence_open()
    {
        // The input ends without a closing fence; the parser still returns a code block, flagged
        // IsClosed false.
        var code = Assert.IsType<MdCodeBlock>(Assert.Single(MarkdownParser.Parse("```cs\nvar x = 1;")));
        Assert.Equal("cs", code.Language);
        Assert.False(code.IsClosed);
    }

    [Fact]
    public void Bm25_finds_korean_by_bigram_and_latin_by_word_and_survives_json()
    {
        var index = new Bm25Index();
        index.Add("doc1", "c1", "월말 정산서를 결제 시스템으로 보낸다");
        index.Add("doc2", "c2", "The invoice export runs every night");
        index.Add("doc3", "c3", "날씨가 맑다");

        // The query is found inside the longer word "정산서를", which shows that Korean is matched by
        // bigrams rather than by whole words.
        Assert.Equal("c1", index.Search("정산서")[0].ChunkId);
        var restored = Bm25Index.FromJson(index.ToJson());
        // The upper-case query still finds "invoice", and the index rebuilt from ToJson keeps its
        // postings.
        Assert.Equal("c2", Assert.Single(restored.Search("INVOICE")).ChunkId);

        // RemoveDocument takes the document id, not the chunk id.
        restored.RemoveDocument("doc1");
        Assert.Empty(restored.Search("정산서"));
    }

    [Fact]
    public void Expression_evaluates_thousands_powers_and_functions()
    {
        // The thousands comma is dropped, so this is 1234 + 8 = 1242.
        Assert.Equal(1242, ExpressionEvaluator.Evaluate("1,234 + 2^3"));
        Assert.Equal(3, ExpressionEvaluator.Evaluate("max(1, sqrt(9), -2)"));
        Assert.Equal("0.5", ExpressionEvaluator.Format(ExpressionEvaluator.Evaluate("1/2")));
    }

    [Fact]
    public void Expression_errors_throw_or_return_false()
    {
        // Syntax errors throw FormatException, while TryEvaluate returns false for a domain error
        // such as sqrt(-1) and for an unknown function name.
        Assert.Throws<FormatException>(() => ExpressionEvaluator.Evaluate("2 +"));
        Assert.Throws<FormatException>(() => ExpressionEvaluator.Evaluate("(1"));
        Assert.False(ExpressionEvaluator.TryEvaluate("sqrt(-1)", out _));
        Assert.False(ExpressionEvaluator.TryEvaluate("nope(1)", out _));
    }

    [Fact]
    public void Encoding_detector_reads_utf8_then_a_bom_then_cp949()
    {
        // Valid UTF-8 without a BOM is read as code page 65001, a UTF-16 LE BOM gives 1200, and
        // bytes that are not valid UTF-8 fall back to 949.
        Assert.Equal("가나", TextEncodingDetector.Decode(Encoding.UTF8.GetBytes("가나"), out var utf8));
        Assert.Equal(65001, utf8.CodePage);
        Assert.Equal("hi", TextEncodingDetector.Decode([0xFF, 0xFE, (byte)'h', 0, (byte)'i', 0], out var utf16));
        Assert.Equal(1200, utf16.CodePage);
        Assert.Equal("한글", TextEncodingDetector.Decode([0xC7, 0xD1, 0xB1, 0xDB], out var cp949));
        Assert.Equal(949, cp949.CodePage);
    }
}

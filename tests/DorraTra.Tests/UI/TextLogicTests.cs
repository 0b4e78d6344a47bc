/*
 * Unit tests for text helpers that need no window: syntax tokenizing and language guessing,
 * decoding file previews, composing assistant prompts, filtering dropped files, and parsing theme
 * preferences. Each test calls static methods on fixed inputs. The only shared state is the string
 * tables that UseEmbedded installs.
 */
using System.Text;
using DorraTra.UI.Ai;
using DorraTra.UI.Behaviors;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;
using DorraTra.UI.Syntax;

namespace DorraTra.Tests.UI;

public class TextLogicTests
{
    [Fact]
    public void CodeHighlighter_tokenizes_by_kind_and_leaves_unknown_languages_plain()
    {
        // Holds an escaped quote inside a string literal, which must stay inside one String token,
        // and a line comment that ends at the newline.
        const string code = "if (x) return \"a\\\"b\"; // c\nvar n = 42;";
        // The "language-" prefix, the upper case and the trailing attribute block are all dropped,
        // which gives "csharp".
        var lang = CodeHighlighter.NormalizeLanguage("language-CS {title=x}");

        // Tokens carry Start and End offsets into code. Slicing turns each one into a (text, kind)
        // pair. The expected list has no pairs for x, n or punctuation, so those get no token.
        var spans = CodeHighlighter.Tokenize(code, lang).Select(t => (code[t.Start..t.End], t.Kind));

        Assert.Equal("csharp", lang);
        Assert.Equal(new[]
        {
            ("if", CodeTokenKind.Keyword), ("return", CodeTokenKind.Keyword), ("\"a\\\"b\"", CodeTokenKind.String),
            ("// c", CodeTokenKind.Comment), ("var", CodeTokenKind.Keyword), ("=", CodeTokenKind.Operator), ("42", CodeTokenKind.Number),
        }, spans);
        // An unknown language gives no tokens at all, which leaves the text plain.
        Assert.Empty(CodeHighlighter.Tokenize(code, "no-such-language"));
    }

    [Fact]
    public void CodeHighlighter_guesses_the_language_of_unfenced_text()
    {
        Assert.Equal("json", CodeHighlighter.GuessLanguage("{\"name\": \"a\", \"n\": 1}"));
        Assert.Equal("python", CodeHighlighter.GuessLanguage("def add(a, b):\n    return a + b\n"));
        Assert.Equal("xaml", CodeHighlighter.GuessLanguage("<Window xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" />"));
        Assert.Equal("yaml", CodeHighlighter.GuessLanguage("name: app\nversion: 2\nitems:\n  - one: 1\n"));
        // Text that matches no language gives null rather than a guess.
        Assert.Null(CodeHighlighter.GuessLanguage("just a sentence of prose."));
    }

    [Fact]
    public void PreviewTextDecoder_picks_the_encoding_and_drops_a_cut_character()
    {
        // Each of the two characters takes three bytes in UTF-8. Passing Length - 1 with truncated
        // true cuts the second character, which is dropped rather than shown broken.
        var utf8 = Encoding.UTF8.GetBytes("가나");
        var cut = PreviewTextDecoder.Decode(utf8, utf8.Length - 1, truncated: true);
        Assert.Equal(("가", "UTF-8"), (cut.Text, cut.EncodingName));

        // Encoding.Unicode.GetBytes writes no byte order mark, so the decoder must name UTF-16 LE
        // from the bytes alone.
        var utf16 = Encoding.Unicode.GetBytes("plain ascii text");
        var noBom = PreviewTextDecoder.Decode(utf16, utf16.Length, false);
        Assert.Equal(("plain ascii text", "UTF-16 LE"), (noBom.Text, noBom.EncodingName));

        byte[] cp949 = [0xC7, 0xD1, 0xB1, 0xDB];
        var korean = PreviewTextDecoder.Decode(cp949, cp949.Length, false);
        Assert.Equal(("한글", "CP949"), (korean.Text, korean.EncodingName));

        // "\r\n", a lone "\r" and "\n" each end a line. The lines a, b and c plus the empty tail
        // after the last "\n" make 4.
        Assert.Equal(4, PreviewTextDecoder.CountLines("a\r\nb\rc\n"));
    }

    [Fact]
    public void SagePromptComposer_masks_secrets_and_clips_context_blocks()
    {
        UiStringTables.UseEmbedded();
        // The Log text is 414 characters long but gets 250, so it is clipped.
        var contexts = new List<(string Label, string Text, int Chars)> { ("Log", "token: abc123\n" + new string('x', 400), 250) };
        var history = new[] { new SagePromptComposer.Turn("what is password=hunter2", "a secret") };

        // The arguments are the template, the selection text, the context blocks, the earlier
        // turns, and a limit of 1000. The call returns the prompt and a count of the values it
        // masked.
        var (text, redacted) = SagePromptComposer.Compose("Explain {selection}", "api_key=k-42", contexts, history, 1000);

        Assert.DoesNotContain("k-42", text);
        Assert.DoesNotContain("abc123", text);
        Assert.DoesNotContain("hunter2", text);
        Assert.Equal(2, redacted);
        // The earlier turns come first in the prompt.
        Assert.StartsWith("Earlier in this conversation:", text);
        Assert.Contains("### Log", text);
        Assert.Contains(SageUiStrings.ContextLabel, text);
        // The prompt must end with a clip marker: a newline, an ellipsis, and the number of
        // characters left out in parentheses.
        Assert.Matches(@"\n…\(\+\d+\)$", text);
    }

    [Fact]
    public void FlowFileDrop_accept_list_normalizes_extensions_and_filters_drops()
    {
        // Entries are split on ';', ',', '|' and spaces. A leading "*" or "." is optional, case is
        // lowered, and a bare "." is dropped.
        var accept = FlowFileDrop.ParseAccept("*.TXT; png,.md|  .");
        Assert.True(accept.SetEquals([".txt", ".png", ".md"]));
        Assert.Equal(3, accept.Count);
        Assert.Empty(FlowFileDrop.ParseAccept("  "));

        // The accept list "txt" has no dot. Only "a.txt" is kept: "b.exe" has another extension,
        // "dir" is a folder while folders are not allowed, the empty path is dropped, and "A.TXT"
        // does not appear.
        var kept = FlowFileDrop.FilterPaths(["a.txt", "b.exe", "A.TXT", "dir", ""], "txt", allowFolders: false, isDirectory: p => p == "dir");
        Assert.Equal(new[] { "a.txt" }, kept);
        // When folders are allowed, "dir" passes without any extension. The isDirectory delegate
        // means the test never touches the file system.
        Assert.Equal(new[] { "a.txt", "dir" }, FlowFileDrop.FilterPaths(["a.txt", "dir"], "txt", true, p => p == "dir"));
    }

    [Fact]
    public void ThemeManager_parses_preferences_with_aliases_and_fallback()
    {
        // The input is trimmed and case is ignored, and "auto" stands for System.
        Assert.Equal(AppTheme.System, ThemeManager.ParsePreference(" auto "));
        Assert.Equal(AppTheme.Light, ThemeManager.ParsePreference("LIGHT"));
        // An unknown name gives the fallback that is passed in. With no fallback given, null gives
        // Dark.
        Assert.Equal(AppTheme.Light, ThemeManager.ParsePreference("sepia", AppTheme.Light));
        Assert.Equal(AppTheme.Dark, ThemeManager.ParsePreference(null));
        // TryParse reports an unknown name as a failure, where ParsePreference returns a fallback
        // instead.
        Assert.False(ThemePreferenceStore.TryParse("sepia", out _));
        Assert.Equal("System", ThemeManager.ToPreferenceString(ThemeManager.ParsePreference("system")));
    }
}

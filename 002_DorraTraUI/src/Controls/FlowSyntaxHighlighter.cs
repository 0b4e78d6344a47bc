using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using DorraTra.UI.Syntax;

namespace DorraTra.UI.Controls;

/// <summary>
/// Maps tokenizer spans onto colored <see cref="Run"/> segments. Every
/// character of the input is covered (highlighted or plain) and colors
/// reference the design-system tokens through dynamic resources.
/// </summary>
internal static class FlowSyntaxHighlighter
{
    /// <summary>Resolves a non-plaintext language id to a tokenizer id.</summary>
    public static string? IdOf(FlowCodeLanguage language) => language switch
    {
        FlowCodeLanguage.CSharp => "csharp",
        FlowCodeLanguage.Json => "json",
        FlowCodeLanguage.Xml => "xml",
        _ => null,
    };

    /// <summary>
    /// Produces runs for a snippet. Plaintext falls back to a single run; any
    /// other text becomes colored runs interleaved with plain ones.
    /// </summary>
    public static IReadOnlyList<Run> Highlight(string text, FlowCodeLanguage language)
        => Highlight(text, IdOf(language));

    public static IReadOnlyList<Run> Highlight(string text, string? languageId)
    {
        var runs = new List<Run>();
        if (string.IsNullOrEmpty(text))
        {
            return runs;
        }

        var normalized = CodeHighlighter.NormalizeLanguage(languageId);
        // A null or empty id short-circuits here; otherwise unknown or "text" languages yield a
        // single uncolored run.
        if (string.IsNullOrEmpty(languageId) || !CodeHighlighter.IsSupported(normalized) || normalized == "text")
        {
            runs.Add(new Run(text));
            return runs;
        }

        var tokens = CodeHighlighter.Tokenize(text, normalized);
        var cursor = 0;
        foreach (var token in tokens)
        {
            // cursor only moves forward, so a token starting inside text already emitted is
            // dropped instead of being printed twice.
            if (token.Start < cursor)
            {
                continue; // Skip spans that overlap text already emitted.
            }

            if (token.Start > cursor)
            {
                // Text between tokens becomes plain runs, so no character is lost.
                runs.Add(new Run(text.Substring(cursor, token.Start - cursor)));
            }

            // The length is capped at the end of the text; a token at 8 with length 5 in 10
            // characters yields 2 characters.
            var run = new Run(text.Substring(token.Start, System.Math.Min(token.Length, text.Length - token.Start)));
            var key = BrushKey(token.Kind);
            if (key != null)
            {
                // A resource reference keeps the color in step with theme changes at run time.
                run.SetResourceReference(TextElement.ForegroundProperty, key);
            }

            if (token.Kind == CodeTokenKind.Comment)
            {
                run.FontStyle = FontStyles.Italic;
            }

            runs.Add(run);
            // cursor follows token.End, not the capped length, so a token that overruns the text
            // stops the trailing plain run.
            cursor = token.End;
        }

        if (cursor < text.Length)
        {
            runs.Add(new Run(text.Substring(cursor)));
        }

        return runs;
    }

    /// <summary>Syntax brush resource keys keyed by token kind.</summary>
    public static string? BrushKey(CodeTokenKind kind) => kind switch
    {
        CodeTokenKind.Keyword => "SyntaxKeywordBrush",
        CodeTokenKind.Type => "SyntaxTypeBrush",
        CodeTokenKind.String => "SyntaxStringBrush",
        CodeTokenKind.Number => "SyntaxNumberBrush",
        CodeTokenKind.Comment => "SyntaxCommentBrush",
        CodeTokenKind.Function => "SyntaxFunctionBrush",
        CodeTokenKind.Operator => "SyntaxOperatorBrush",
        CodeTokenKind.Attribute => "SyntaxTypeBrush",
        CodeTokenKind.Tag => "SyntaxKeywordBrush",
        CodeTokenKind.Variable => "SyntaxFunctionBrush",
        CodeTokenKind.Constant => "SyntaxNumberBrush",
        _ => null,
    };
}

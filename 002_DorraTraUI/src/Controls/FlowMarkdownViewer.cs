/*
 * Renders a Markdown string as a read-only WPF FlowDocument inside a RichTextBox subclass. Each
 * time the Markdown property changes, OnMarkdownChanged replaces the whole Document with one built
 * by the nested renderer. The renderer reads the lines once and gives each line a block kind in a
 * fixed order: blank, fence, rule, heading, quote, list, then paragraph. The builders pass their
 * text through AppendInline, which handles code spans, bold, italic and links. Colours are bound
 * to dynamic resource keys, and every hyperlink uses one static navigation handler.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WpfHost = System.Windows.Controls.RichTextBox;

namespace DorraTra.UI.Controls;

public class FlowMarkdownViewer : WpfHost
{
    /// <summary>
    /// The default is an empty string. Any change, whether from code or a binding, rebuilds the
    /// document from scratch and does not patch the existing one.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(
            nameof(Markdown),
            typeof(string),
            typeof(FlowMarkdownViewer),
            new PropertyMetadata(string.Empty, OnMarkdownChanged));

    static FlowMarkdownViewer()
    {
        // Default style lookup uses this type as its key, so the control's template comes from a
        // style keyed to FlowMarkdownViewer and not RichTextBox.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowMarkdownViewer),
            new FrameworkPropertyMetadata(typeof(FlowMarkdownViewer)));
    }

    public FlowMarkdownViewer()
    {
        IsReadOnly = true;
        // In a read-only RichTextBox, hyperlinks only react to clicks when IsDocumentEnabled is
        // true. Without it, links are drawn but never raise RequestNavigate.
        IsDocumentEnabled = true;
    }

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    private static void OnMarkdownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowMarkdownViewer viewer)
            return;

        // A null new value is treated as empty, which yields a document that holds only its font
        // and padding settings.
        viewer.Document = MarkdownRenderer.Render(e.NewValue as string ?? string.Empty);
    }

    private static class MarkdownRenderer
    {
        /// <summary>
        /// Unnamed groups are numbered before the named ones: group 1 is the code text, 2 the bold
        /// text, 3 the italic text, 4 the link label and 5 the URL. For example, "`x`" gives
        /// Groups[1] = "x". Content cannot contain its own delimiter, so markup cannot be nested.
        /// </summary>
        private static readonly Regex InlineRegex = new(
            @"(?<code>`([^`]+)`)|(?<bold>\*\*([^*]+)\*\*)|(?<italic>\*([^*]+)\*)|(?<link>\[([^\]]+)\]\(([^)]+)\))",
            RegexOptions.Compiled);

        public static FlowDocument Render(string md)
        {
            FlowDocument doc = new()
            {
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Apple SD Gothic Neo, sans-serif"),
                PagePadding = new Thickness(0)
            };

            if (string.IsNullOrEmpty(md))
                return doc;

            // After CRLF is normalised, a lone CR stays inside the line text.
            string[] lines = md.Replace("\r\n", "\n").Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                string line = lines[i];

                if (string.IsNullOrWhiteSpace(line))
                {
                    i++;
                    continue;
                }

                // Any text after the opening backticks, such as a language tag, is ignored. If the
                // fence is never closed, the block runs to the end of the input.
                if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
                {
                    StringBuilder code = new();
                    i++;
                    while (i < lines.Length && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal))
                    {
                        code.AppendLine(lines[i]);
                        i++;
                    }

                    // The closing fence line is skipped only if one was found.
                    if (i < lines.Length) i++;
                    // TrimEnd removes the newline that AppendLine adds after the last line. An
                    // empty fence gives an empty code paragraph.
                    doc.Blocks.Add(BuildCodeBlock(code.ToString().TrimEnd('\r', '\n')));
                    continue;
                }

                // A rule is three of the same character from -, * or _, with optional spaces
                // between them, such as "---" or "* * *". This test runs before the list test, so
                // "* * *" is not read as a bullet whose content is "* *".
                if (Regex.IsMatch(line, @"^\s*([-*_])\s*\1\s*\1[-*_\s]*$"))
                {
                    doc.Blocks.Add(BuildHr());
                    i++;
                    continue;
                }

                // A heading needs 1 to 6 hashes followed by whitespace, and any closing hashes are
                // removed. For example, "## Title ##" gives level 2 and "Title". "#Title" and
                // seven hashes both fall through to the paragraph case.
                Match headingMatch = Regex.Match(line, @"^(#{1,6})\s+(.+?)\s*#*\s*$");
                if (headingMatch.Success)
                {
                    int level = headingMatch.Groups[1].Value.Length;
                    doc.Blocks.Add(BuildHeading(level, headingMatch.Groups[2].Value));
                    i++;
                    continue;
                }

                if (line.TrimStart().StartsWith('>'))
                {
                    List<string> quoteLines = new();
                    // Only consecutive '>' lines join one quote. The first line without '>' ends
                    // it.
                    while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
                    {
                        // The marker and one optional space are removed, so ">> x" keeps its
                        // second '>' as text.
                        string cleaned = Regex.Replace(lines[i], @"^\s*>\s?", "");
                        quoteLines.Add(cleaned);
                        i++;
                    }

                    doc.Blocks.Add(BuildQuote(string.Join("\n", quoteLines)));
                    continue;
                }

                // This call is only a test; its outputs are thrown away.
                if (IsListItem(line, out bool _, out string _))
                {
                    List<string> listLines = new();
                    // Consecutive bullet and numbered lines merge into one list.
                    while (i < lines.Length && IsListItem(lines[i], out bool _, out string _))
                    {
                        listLines.Add(lines[i]);
                        i++;
                    }

                    doc.Blocks.Add(BuildList(listLines));
                    continue;
                }

                // The paragraph keeps taking lines until it meets a blank, a fence, a heading, a
                // quote or a list item. The lines are joined with spaces, so single line breaks
                // turn into spaces.
                List<string> paragraphLines = new() { line };
                i++;
                while (i < lines.Length
                    && !string.IsNullOrWhiteSpace(lines[i])
                    && !lines[i].TrimStart().StartsWith("```", StringComparison.Ordinal)
                    && !Regex.IsMatch(lines[i], @"^(#{1,6})\s+")
                    && !lines[i].TrimStart().StartsWith('>')
                    && !IsListItem(lines[i], out _, out _))
                {
                    paragraphLines.Add(lines[i]);
                    i++;
                }

                doc.Blocks.Add(BuildParagraph(string.Join(" ", paragraphLines)));
            }

            return doc;
        }

        /// <summary>
        /// A list item is a -, * or + bullet, or digits followed by a dot, then whitespace and at
        /// least one character. Leading indentation is accepted and then dropped, so nested items
        /// end up flat. For example, "  12. foo" gives ordered = true and content "foo". The number
        /// itself is discarded.
        /// </summary>
        private static bool IsListItem(string line, out bool ordered, out string content)
        {
            ordered = false;
            content = string.Empty;

            Match match = Regex.Match(line, @"^\s*([-*+])\s+(.+)$");
            if (match.Success)
            {
                content = match.Groups[2].Value;
                return true;
            }

            match = Regex.Match(line, @"^\s*(\d+)\.\s+(.+)$");
            if (match.Success)
            {
                ordered = true;
                content = match.Groups[2].Value;
                return true;
            }

            return false;
        }

        private static Paragraph BuildHeading(int level, string text)
        {
            Paragraph p = new()
            {
                FontWeight = FontWeights.SemiBold,
                Margin = level <= 2 ? new Thickness(0, 12, 0, 6) : new Thickness(0, 8, 0, 4)
            };

            // Sizes step down by level. Level 6, the highest the heading regex allows, falls to
            // the default of 13.
            p.FontSize = level switch
            {
                1 => 26,
                2 => 22,
                3 => 18,
                4 => 16,
                5 => 14,
                _ => 13
            };

            AppendInline(p.Inlines, text);
            return p;
        }

        private static Paragraph BuildParagraph(string text)
        {
            Paragraph p = new() { Margin = new Thickness(0, 0, 0, 8) };
            AppendInline(p.Inlines, text);
            return p;
        }

        /// <summary>
        /// The code text goes in as one Run with no inline parsing, so Markdown characters inside
        /// it show as written.
        /// </summary>
        private static Paragraph BuildCodeBlock(string code)
        {
            Paragraph p = new()
            {
                FontFamily = new System.Windows.Media.FontFamily("Cascadia Code, Consolas, D2Coding, monospace"),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 8),
                Padding = new Thickness(10, 8, 10, 8),
                TextAlignment = TextAlignment.Left
            };

            // Resource references are resolved through the element tree and update when the
            // resource changes.
            p.SetResourceReference(TextElement.BackgroundProperty, "SurfaceHoverBrush");
            p.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");

            p.Inlines.Add(new Run(code));
            return p;
        }

        /// <summary>
        /// The outer Section adds the vertical spacing, and the inner Paragraph holds the left
        /// indent and the secondary colour.
        /// </summary>
        private static Section BuildQuote(string text)
        {
            Paragraph p = new() { Margin = new Thickness(12, 4, 0, 4) };
            AppendInline(p.Inlines, text);
            p.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");

            Section s = new() { Margin = new Thickness(0, 4, 0, 8) };
            s.Blocks.Add(p);
            return s;
        }

        private static System.Windows.Documents.List BuildList(List<string> lines)
        {
            System.Windows.Documents.List list = new()
            {
                MarkerStyle = TextMarkerStyle.Disc,
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(20, 0, 0, 0)
            };

            // Only the first line decides the marker. A list that starts with "-" stays a disc
            // list even if numbered lines follow.
            if (IsListItem(lines[0], out bool ordered, out _) && ordered)
                list.MarkerStyle = TextMarkerStyle.Decimal;

            foreach (string raw in lines)
            {
                // The line is parsed again here to get its content.
                if (!IsListItem(raw, out bool _, out string content))
                    continue;

                ListItem item = new();
                Paragraph p = new() { Margin = new Thickness(0, 1, 0, 1) };
                AppendInline(p.Inlines, content);
                item.Blocks.Add(p);
                list.ListItems.Add(item);
            }

            return list;
        }

        /// <summary>
        /// The rule is a 1-pixel Border hosted in a BlockUIContainer, so its colour can come from a
        /// resource brush.
        /// </summary>
        private static BlockUIContainer BuildHr()
        {
            Border border = new()
            {
                Height = 1,
                Margin = new Thickness(0, 8, 0, 8)
            };

            border.SetResourceReference(Border.BackgroundProperty, "BorderSubtleBrush");
            return new BlockUIContainer(border);
        }

        private static void AppendInline(InlineCollection target, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            // pos marks the end of the last consumed match, and any gap before the next match is
            // emitted as plain text. For example, "a **b** c" gives Run "a ", Bold "b" and Run "
            // c".
            int pos = 0;
            foreach (Match match in InlineRegex.Matches(text))
            {
                if (match.Index > pos)
                    target.Add(new Run(text[pos..match.Index]));

                if (match.Groups["code"].Success)
                {
                    Run run = new(match.Groups[1].Value)
                    {
                        FontFamily = new System.Windows.Media.FontFamily("Cascadia Code, Consolas, D2Coding, monospace")
                    };

                    run.SetResourceReference(TextElement.BackgroundProperty, "SurfaceHoverBrush");
                    target.Add(run);
                }
                else if (match.Groups["bold"].Success)
                {
                    target.Add(new Bold(new Run(match.Groups[2].Value)));
                }
                else if (match.Groups["italic"].Success)
                {
                    target.Add(new Italic(new Run(match.Groups[3].Value)));
                }
                else if (match.Groups["link"].Success)
                {
                    string label = match.Groups[4].Value;
                    string url = match.Groups[5].Value;
                    // Only absolute URIs become hyperlinks. A relative target such as "docs/x.md"
                    // is shown as its label text.
                    if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                    {
                        Hyperlink link = new(new Run(label)) { NavigateUri = uri };
                        link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextBrush");
                        // The handler is static, so subscribing does not hold a reference to any
                        // viewer instance.
                        link.RequestNavigate += OnLinkNavigate;
                        target.Add(link);
                    }
                    else
                    {
                        target.Add(new Run(label));
                    }
                }

                pos = match.Index + match.Length;
            }

            if (pos < text.Length)
                target.Add(new Run(text[pos..]));
        }

        private static void OnLinkNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // AbsoluteUri 그대로 OpenUrl 위임.
            // 비-절대 URI는 호출 측에서 '링크 없음'과 구분되도록 로깅만 하고 미처리(기존 무반응 동작 유지).
            string? url = e.Uri is { IsAbsoluteUri: true } uri ? uri.AbsoluteUri : null;
            if (url is null)
                Core.Logging.DiagLog.Info(nameof(FlowMarkdownViewer), $"상대 링크는 열지 않습니다: '{e.Uri}'");
            else
                Platform.Shell.ShellLauncher.OpenUrl(url);

            // Marking the event handled stops it from routing on to any other RequestNavigate
            // handler.
            e.Handled = true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;
using DorraTra.UI.Services;
using DorraTra.UI.Syntax;
using G = DorraTra.UI.Resources.Strings;

namespace DorraTra.UI.Markdown
{
    /// <summary>Flow-styled code block: a header strip (language label + wrap / copy / save actions)
    /// over a selectable body. The body is one <see cref="RichTextBox"/> hosting a
    /// <see cref="FlowDocument"/> with a single <see cref="Paragraph"/> — every token is a colored
    /// <see cref="Run"/>. A slim line-number <see cref="TextBlock"/> sits beside it; it uses the
    /// same line height as the document so the gutter and the text stay aligned.</summary>
    public sealed class FlowCodeBlock : Border
    {
        private const double LineHeightFactor = 1.55;
        private const int GutterMinLines = 8;

        private readonly TextBlock _langLabel;
        private readonly TextBlock _gutter;
        private readonly RichTextBox _body;
        private readonly FlowButton _copyButton;
        private readonly FlowButton _wrapButton;
        private readonly ColumnDefinition _gutterColumn;
        private readonly Border _bodyHost;
        private readonly StackPanel _actions;

        private string _languageId;
        private bool _wrap;
        private double _naturalWidth;
        private DispatcherTimer? _copiedTimer;

        private string _code = "";
        private readonly List<Segment> _segments = new List<Segment>();
        private string _segmentsCode = "";

        /// <summary>Canonical language id of the body (<see cref="CodeHighlighter"/>).</summary>
        public string LanguageId => _languageId;

        /// <summary>The code text currently shown (raw, unhighlighted).</summary>
        public string Code => _code;

        public FlowCodeBlock(string languageHint, string code, bool isClosed, bool streaming)
        {
            _languageId = CodeHighlighter.NormalizeLanguage(languageHint);
            // "text"/unknown hints get their language guessed from content — a shell snippet fenced
            // without a tag still highlights. An explicitly tagged block is never second-guessed.
            if (!CodeHighlighter.IsSupported(_languageId) || _languageId == "text")
            {
                var guessed = CodeHighlighter.GuessLanguage(code);
                if (guessed != null && string.IsNullOrWhiteSpace(languageHint))
                    _languageId = guessed;
            }

            SetResourceReference(BackgroundProperty, "SurfaceElevatedBrush");
            SetResourceReference(BorderBrushProperty, "BorderSubtleBrush");
            BorderThickness = new Thickness(1);
            SetResourceReference(CornerRadiusProperty, "RadiusMD");
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Header strip: language label + actions.
            var header = new Border { Padding = new Thickness(10, 4, 6, 4) };
            header.SetResourceReference(BackgroundProperty, "SurfaceSubtleBrush");
            header.SetResourceReference(BorderBrushProperty, "BorderSubtleBrush");
            header.BorderThickness = new Thickness(0, 0, 0, 1);
            header.CornerRadius = new CornerRadius(3, 3, 0, 0);
            var headerRow = new Grid();
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _langLabel = new TextBlock
            {
                Text = CodeHighlighter.DisplayName(_languageId) is { Length: > 0 } name && _languageId != "text"
                    ? name
                    : (G.Code_DefaultLabel),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            };
            _langLabel.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeXS");
            _langLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            headerRow.Children.Add(_langLabel);

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            _actions = actions;
            Grid.SetColumn(actions, 1);
            _wrapButton = MakeButton(FlowIcons.AlignJustify, G.Code_WrapLines, () => ToggleWrap());
            _copyButton = MakeButton(FlowIcons.Copy, G.Code_CopyCode, () => CopyCode(), showLabel: true);
            var saveButton = MakeButton(FlowIcons.Save, G.Code_SaveAs, () => SaveCode());
            actions.Children.Add(_wrapButton);
            actions.Children.Add(saveButton);
            actions.Children.Add(_copyButton);
            headerRow.Children.Add(actions);

            header.Child = headerRow;
            grid.Children.Add(header);

            // Body: line-number gutter + selectable code (hosted in _bodyHost for the bottom radius).
            var body = new Grid();
            _gutterColumn = new ColumnDefinition { Width = GridLength.Auto };
            body.ColumnDefinitions.Add(_gutterColumn);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _gutter = new TextBlock
            {
                TextAlignment = TextAlignment.Right,
                Padding = new Thickness(10, 8, 6, 8),
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false
            };
            // Same stacking strategy as the code paragraph so both use the exact line height.
            _gutter.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            _gutter.SetResourceReference(TextBlock.FontFamilyProperty, "FontFamilyMono");
            _gutter.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSM");
            _gutter.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            body.Children.Add(_gutter);

            _body = new RichTextBox
            {
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                IsDocumentEnabled = false,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(6, 8, 10, 8),
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                AcceptsReturn = false,
                AcceptsTab = false,
                MinHeight = 0,
                IsUndoEnabled = false
            };
            _body.SetResourceReference(Control.FontFamilyProperty, "FontFamilyMono");
            _body.SetResourceReference(Control.FontSizeProperty, "FontSizeSM");
            _body.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            // Re-fit the document width whenever the viewport changes.
            _body.SizeChanged += (_, e) => ApplyPageWidth(e.NewSize.Width);
            Grid.SetColumn(_body, 1);
            body.Children.Add(_body);

            _bodyHost = new Border { Child = body, CornerRadius = new CornerRadius(0, 0, 7, 7) };
            Grid.SetRow(_bodyHost, 1);
            grid.Children.Add(_bodyHost);

            Child = grid;
            Update(code, isClosed, streaming);
        }

        /// <summary>Adds a header action (consumer-specific, e.g. the pipeline block's Retry)
        /// in front of the built-in ones.</summary>
        public void AddAction(Geometry icon, string label, Action<FlowCodeBlock> onClick,
            bool showLabel = false)
        {
            // Inserting at index 0 places custom actions before wrap, save and copy, in reverse
            // order of the calls.
            _actions.Children.Insert(0,
                MakeButton(icon, label, () => onClick(this), showLabel: showLabel));
        }

        private static FlowButton MakeButton(Geometry icon, string label, Action onClick,
            bool showLabel = false)
        {
            var b = new FlowButton
            {
                Variant = FlowButtonVariant.Ghost,
                Size = FlowControlSize.Small,
                Icon = icon,
                ToolTip = label,
                Margin = new Thickness(2, 0, 0, 0),
                Content = showLabel ? label : null,
                Focusable = false
            };
            // Exceptions from an action are logged and swallowed so a failed copy, save or custom
            // action cannot escape the click handler.
            b.Click += (_, _) =>
            {
                try { onClick(); }
                catch (Exception ex) { DiagLog.Warn("CodeBlock", label + ": " + ex.Message); }
            };
            return b;
        }

        /// <summary>Updates the code shown in place. The body is rebuilt only when the text changed,
        /// and then only from the first segment that differs.</summary>
        public void Update(string code, bool isClosed, bool streaming)
        {
            code ??= "";
            // A null paragraph forces the first build even when the code is empty and so equal to
            // the initial _code.
            bool changed = _paragraph is null || !string.Equals(code, _code, StringComparison.Ordinal);
            _code = code;
            if (changed)
                RebuildBody();
            // The cursor only shows while streaming and the block is not yet closed.
            SetStreaming(streaming && !isClosed);
        }

        /// <summary>Toggles the trailing streaming cursor Run inside the open code Paragraph. The
        /// Run lives in the same Paragraph as the code so it flows on the last code line — never a
        /// detached block, which would strand it on its own line.</summary>
        public void SetStreaming(bool streaming)
        {
            var p = _paragraph;
            if (p is null) return;
            if (streaming)
            {
                // One caret Run is reused for the life of the block and moved between paragraphs
                // rather than created again.
                if (_caretRun is null)
                {
                    _caretRun = new Run("▍");
                    _caretRun.SetResourceReference(TextElement.ForegroundProperty, "AccentTextBrush");
                }
                // Idempotent: already the last inline of THIS paragraph.
                if (ReferenceEquals(p.Inlines.LastInline, _caretRun))
                    return;
                // A Run can belong to only one inline collection, so it is removed from its old
                // parent before being added here.
                if (_caretRun.Parent is Paragraph oldP)
                    oldP.Inlines.Remove(_caretRun);
                p.Inlines.Add(_caretRun);
            }
            else if (_caretRun?.Parent is Paragraph p2)
            {
                p2.Inlines.Remove(_caretRun);
            }
        }

        /// <summary>The single code paragraph — tokens become colored Runs within it.</summary>
        private Paragraph? _paragraph;
        /// <summary>Streaming cursor Run; always the last inline of the paragraph when shown.</summary>
        private Run? _caretRun;

        /// <summary>Rewrites the code body as colored Runs. Lines are newline-joined Runs in one
        /// Paragraph (not Paragraph-per-line): one element per token keeps the flow document's
        /// layout tree small.</summary>
        private void RebuildBody()
        {
            string code = _code;
            double fs = ResolveDouble("FontSizeSM", 13.0);
            // The paragraph and the gutter share this one rounded height so line numbers stay
            // level with code lines. Example: 13 × 1.55 = 20.15, rounded to 20.
            double lineH = Math.Round(fs * LineHeightFactor);

            // Line-number gutter — only for blocks long enough for it to matter.
            int lineCount = 1;
            foreach (char c in code)
                if (c == '\n') lineCount++;
            // Lines are counted as newlines plus one, so a trailing newline adds an empty numbered
            // line. Blocks under GutterMinLines lines get no gutter.
            bool showGutter = lineCount >= GutterMinLines;
            _gutter.Visibility = showGutter ? Visibility.Visible : Visibility.Collapsed;
            _gutterColumn.Width = showGutter ? GridLength.Auto : new GridLength(0);
            // The gutter text is rebuilt only when the line count or line height changed, so
            // streaming text that stays on the same line leaves it alone.
            if (showGutter && (lineCount != _gutterLineCount || lineH != _gutterLineHeight))
            {
                _gutter.LineHeight = lineH;
                _gutter.Text = string.Join('\n', Enumerable.Range(1, lineCount));
                _gutterLineCount = lineCount;
                _gutterLineHeight = lineH;
            }

            // Establish the one paragraph on first build.
            if (_paragraph is null)
            {
                var doc = new FlowDocument
                {
                    PagePadding = new Thickness(0),
                    TextAlignment = TextAlignment.Left,
                    IsOptimalParagraphEnabled = false,
                    IsHyphenationEnabled = false
                };
                _paragraph = new Paragraph { Margin = new Thickness(0), LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
                doc.Blocks.Add(_paragraph);
                _body.Document = doc;
                _segments.Clear();
                _segmentsCode = "";
            }

            var p = _paragraph;
            if (p.LineHeight != lineH) p.LineHeight = lineH;
            // Temporarily detach caret so token diff is simple.
            if (_caretRun?.Parent is Paragraph oldP)
                oldP.Inlines.Remove(_caretRun);

            var tokens = CodeHighlighter.Tokenize(code, _languageId);
            var segments = BuildSegments(code, tokens);
            // Reuse an unchanged leading run of identical segments; rebuild the tail.
            int keep = 0;
            int maxKeep = Math.Min(segments.Count, _segments.Count);
            // A kept segment must match in offset, length and kind and also in text, since an edit
            // inside a token can leave its bounds unchanged. Example: "x = 1" becoming "x = 2"
            // keeps the first segments and rebuilds only from the number on.
            while (keep < maxKeep && _segments[keep] == segments[keep] &&
                   string.CompareOrdinal(_segmentsCode, _segments[keep].Start, code, segments[keep].Start, segments[keep].Length) == 0)
                keep++;
            // Inlines map one-to-one to old segments at this point because the caret Run was
            // detached above, so dropping the last removeTail inlines leaves exactly the kept
            // prefix.
            int removeTail = _segments.Count - keep;
            for (int i = 0; i < removeTail; i++)
            {
                // Remove trailing inlines until we've dropped enough.
                var last = p.Inlines.LastInline;
                // Guards against the paragraph holding fewer inlines than recorded segments; the
                // loop stops instead of throwing.
                if (last is null) break;
                p.Inlines.Remove(last);
            }
            for (int i = keep; i < segments.Count; i++)
            {
                var s = segments[i];
                var run = new Run(code.Substring(s.Start, s.Length));
                if (s.Kind is { } kind)
                {
                    var brushKey = BrushKey(kind);
                    if (brushKey != null) run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
                    if (kind == CodeTokenKind.Comment) run.FontStyle = FontStyles.Italic;
                }
                p.Inlines.Add(run);
            }
            _segments.Clear();
            _segments.AddRange(segments);
            _segmentsCode = code;

            // Adds the body's horizontal padding plus 8 so the widest line fits inside the page
            // without folding.
            _naturalWidth = MeasureNaturalWidth(code, fs) +
                            _body.Padding.Left + _body.Padding.Right + 8;
            ApplyPageWidth(_body.ActualWidth);
        }

        /// <summary>Splits the code into alternating token segments (<see cref="Kind"/> non-null)
        /// and plain-gap segments (<see cref="Kind"/> null) covering the whole string.</summary>
        private static List<Segment> BuildSegments(string code, IReadOnlyList<CodeToken> tokens)
        {
            var result = new List<Segment>(tokens.Count * 2 + 1);
            int cursor = 0;
            foreach (var token in tokens)
            {
                if (token.Start < cursor) continue; // overlapping token — skip rather than duplicate text
                // Tokens at or past the end of the text are dropped; the trailing gap below covers
                // whatever remains.
                if (token.Start >= code.Length) break;
                if (token.Start > cursor)
                    result.Add(new Segment(cursor, token.Start - cursor, null));
                // Clamps a token that runs past the end of the text so Substring in RebuildBody
                // stays in range.
                int len = Math.Min(token.Length, code.Length - token.Start);
                if (len > 0) result.Add(new Segment(token.Start, len, token.Kind));
                // Advances past both the clamped length and the token's End, so a token that
                // reports an End beyond Start + Length still hides any later token starting inside
                // it.
                cursor = Math.Max(token.Start + len, token.End);
            }
            if (cursor < code.Length)
                result.Add(new Segment(cursor, code.Length - cursor, null));
            return result;
        }

        private string _measuredCode = "";
        private double _measuredFontSize = -1;
        private int _gutterLineCount = -1;
        private double _gutterLineHeight = -1;
        private double _measuredMax;

        /// <summary>Widest line's ink width. When the code only grew, the widest width measured so
        /// far is kept and only the text from the last previously measured line on is measured.</summary>
        private double MeasureNaturalWidth(string code, double fontSize)
        {
            double max;
            string tail;
            // The cached width applies only when the font size is the same and the new text
            // extends the old one; any other edit measures every line again.
            if (_measuredFontSize == fontSize && _measuredCode.Length > 0 &&
                code.Length >= _measuredCode.Length && code.StartsWith(_measuredCode, StringComparison.Ordinal))
            {
                // Re-measures from the start of the last line seen before, because that line may
                // have grown. Example: "ab\ncd" growing to "ab\ncdef" measures only "cdef" and
                // keeps the stored width of "ab".
                int cut = _measuredCode.LastIndexOf('\n') + 1;
                tail = code.Substring(cut);
                max = _measuredMax;
            }
            else
            {
                tail = code;
                max = 0;
            }
            max = Math.Max(max, MeasureLongestLines(tail.Split('\n'), fontSize));
            _measuredCode = code;
            _measuredFontSize = fontSize;
            _measuredMax = max;
            return max;
        }

        /// <summary>Widest ink width among the given raw lines.</summary>
        private double MeasureLongestLines(string[] lines, double fontSize)
        {
            var typeface = new Typeface(
                Application.Current?.TryFindResource("FontFamilyMono") as FontFamily ?? new FontFamily("Consolas"),
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double max = 0;
            // Measure only the few longest lines by character count.
            foreach (var line in lines.OrderByDescending(l => l.Length).Take(8))
            {
                // Tabs are counted as four spaces for measuring only; the shown Runs keep the real
                // tab characters.
                var ft = new FormattedText(line.Replace("\t", "    "), CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, dpi);
                if (ft.WidthIncludingTrailingWhitespace > max) max = ft.WidthIncludingTrailingWhitespace;
            }
            return max;
        }

        /// <summary>Document width = viewport when wrapping is on (lines fold); otherwise automatic
        /// when the code fits, and the natural width when it doesn't (horizontal scroll).</summary>
        private void ApplyPageWidth(double viewportWidth)
        {
            if (_body.Document is null) return;
            if (_wrap)
            {
                _body.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                // NaN lets the document take the viewport width so long lines fold.
                _body.Document.PageWidth = double.NaN; // auto → fold at the viewport
                return;
            }
            double viewport = viewportWidth - _body.Padding.Left - _body.Padding.Right;
            // A zero or negative width means the body has not been laid out yet; automatic width
            // is used until SizeChanged brings a real size.
            if (viewportWidth <= 0 || _naturalWidth <= viewport)
            {
                _body.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                _body.Document.PageWidth = double.NaN;
                return;
            }
            _body.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Skips writes within half a pixel, which avoids a re-layout that would raise
            // SizeChanged and call this again with nearly the same width.
            if (Math.Abs(_body.Document.PageWidth - _naturalWidth) > 0.5 || double.IsNaN(_body.Document.PageWidth))
                _body.Document.PageWidth = _naturalWidth;
        }

        private void ToggleWrap()
        {
            _wrap = !_wrap;
            _wrapButton.Variant = _wrap ? FlowButtonVariant.Primary : FlowButtonVariant.Ghost;
            ApplyPageWidth(_body.ActualWidth);
        }

        private void CopyCode()
        {
            // The icon is left unchanged when the clipboard copy fails.
            if (!FlowClipboard.CopyWithToast(_code, G.Common_Copied)) return;
            // Flip the icon to a checkmark briefly so there's immediate confirmation.
            _copyButton.Icon = FlowIcons.Check;
            _copiedTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            // Removing the handler before adding it keeps exactly one handler however often copy
            // is clicked.
            _copiedTimer.Tick -= OnCopiedTick;
            _copiedTimer.Tick += OnCopiedTick;
            // Stop then Start restarts the interval, so repeated copies keep the checkmark for 1.5
            // s after the last click.
            _copiedTimer.Stop();
            _copiedTimer.Start();
        }

        private void OnCopiedTick(object? sender, EventArgs e)
        {
            _copiedTimer?.Stop();
            _copyButton.Icon = FlowIcons.Copy;
        }

        private void SaveCode()
        {
            string ext = DefaultExtension(_languageId);
            string typeName = CodeHighlighter.DisplayName(_languageId);
            string filter = $"{typeName} (*{ext})|*{ext}|All files (*.*)|*.*";
            string path = FlowFilePicker.PickSaveFile(G.Code_SaveAs, filter, null, "code" + ext, ext);
            // A blank path means the dialog was cancelled; nothing is written.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                AtomicFile.WriteAllText(path, _code);
                FlowToastHost.Show(G.Code_Saved, FlowToastType.Success, 2.0);
            }
            catch (Exception ex)
            {
                // Write failures are shown to the user as a toast rather than thrown out of the
                // click handler.
                FlowToastHost.Show(FriendlyExceptionMessage.Describe(ex), FlowToastType.Error, 4.0);
            }
        }

        /// <summary>Default file extension for a language id (used by the Save As dialog).</summary>
        public static string DefaultExtension(string languageId) => languageId switch
        {
            "csharp" => ".cs",
            "python" => ".py",
            "javascript" => ".js",
            "typescript" => ".ts",
            "powershell" => ".ps1",
            "bash" => ".sh",
            "json" => ".json",
            "html" => ".html",
            "xml" => ".xml",
            "xaml" => ".xaml",
            "css" => ".css",
            "scss" => ".scss",
            "sql" => ".sql",
            "c" => ".c",
            "cpp" => ".cpp",
            "java" => ".java",
            "kotlin" => ".kt",
            "go" => ".go",
            "rust" => ".rs",
            "swift" => ".swift",
            "php" => ".php",
            "ruby" => ".rb",
            "yaml" => ".yml",
            "toml" => ".toml",
            "ini" => ".ini",
            "markdown" => ".md",
            "lua" => ".lua",
            "dart" => ".dart",
            "r" => ".r",
            "dockerfile" => "Dockerfile",
            "makefile" => "Makefile",
            "diff" => ".diff",
            "matlab" => ".m",
            "http" => ".http",
            _ => ".txt"
        };

        /// <summary>Syntax-palette brush key for a token kind (null = keep the default code color).</summary>
        private static string? BrushKey(CodeTokenKind kind) => kind switch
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
            _ => null
        };

        private double ResolveDouble(string key, double fallback)
        {
            var r = TryFindResource(key) ?? Application.Current?.TryFindResource(key);
            // Non-double and non-positive resources fall back to the given value, so a missing
            // font size still yields a usable line height.
            return r is double d && d > 0 ? d : fallback;
        }

        private readonly record struct Segment(int Start, int Length, CodeTokenKind? Kind);
    }
}

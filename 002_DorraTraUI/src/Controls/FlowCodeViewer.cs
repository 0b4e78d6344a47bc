/*
 * A read-only-by-default RichTextBox shows the Text property as one paragraph with a fixed line
 * height, optionally split into runs by FlowSyntaxHighlighter, and keeps a line-number gutter in
 * step with it. Changes to Text, language or the gutter flag flow into RebuildDocument or
 * RebuildLineNumbers. When the box is editable, user edits flow back through
 * OnTextChangedInternal, which writes Text with SetCurrentValue and schedules a debounced
 * re-highlight. _suppressDocumentSync breaks the loop that replacing Document would otherwise
 * start. Template parts are looked up on both template apply and Loaded, and the gutter follows
 * vertical scrolling through a translate transform.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls;

[TemplatePart(Name = "PART_LineNumbers", Type = typeof(ItemsControl))]
[TemplatePart(Name = "PART_GutterTransform", Type = typeof(TranslateTransform))]
[TemplatePart(Name = "PART_ContentHost", Type = typeof(ScrollViewer))]
public class FlowCodeViewer : RichTextBox
{
    private const double LineHeightPx = 18;
    private bool _suppressDocumentSync;
    private DispatcherTimer? _highlightDebounce;
    private ItemsControl? _lineNumbers;
    private TranslateTransform? _gutterTransform;
    private ScrollViewer? _contentScroll;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(FlowCodeViewer),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextChanged));

    public static readonly DependencyProperty LanguageProperty =
        DependencyProperty.Register(
            nameof(Language),
            typeof(FlowCodeLanguage),
            typeof(FlowCodeViewer),
            new PropertyMetadata(FlowCodeLanguage.None, OnLanguageChanged));

    /// <summary>
    /// Syntax id passed to <see cref="FlowSyntaxHighlighter"/>.
    /// When not blank, takes precedence over <see cref="Language"/>.
    /// </summary>
    public static readonly DependencyProperty LanguageIdProperty =
        DependencyProperty.Register(
            nameof(LanguageId),
            typeof(string),
            typeof(FlowCodeViewer),
            new PropertyMetadata(null, OnLanguageChanged));

    /// <summary>When true, a line-number gutter (1..n of the current document) renders beside the text.</summary>
    public static readonly DependencyProperty ShowLineNumbersProperty =
        DependencyProperty.Register(
            nameof(ShowLineNumbers),
            typeof(bool),
            typeof(FlowCodeViewer),
            new PropertyMetadata(false, OnShowLineNumbersChanged));

    static FlowCodeViewer()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowCodeViewer),
            new FrameworkPropertyMetadata(typeof(FlowCodeViewer)));
    }

    /// <summary>
    /// IsReadOnly starts true, so the edit-and-rehighlight path in OnTextChangedInternal runs only
    /// after a consumer sets IsReadOnly to false.
    /// </summary>
    public FlowCodeViewer()
    {
        IsReadOnly = true;
        IsDocumentEnabled = true;
        TextChanged += OnTextChangedInternal;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        HookTemplateParts();
    }

    /// <summary>
    /// A pending debounce is flushed with a final rebuild rather than dropped, so the last edit
    /// still gets highlighted. The scroll handler and part references are released here; OnLoaded
    /// re-hooks them if the control is loaded again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_highlightDebounce is not null)
        {
            bool wasPending = _highlightDebounce.IsEnabled;
            _highlightDebounce.Stop();
            if (wasPending)
                RebuildDocument(preserveCaret: true);

            _highlightDebounce.Tick -= OnHighlightTick;
            _highlightDebounce = null;
        }

        if (_contentScroll is not null)
        {
            _contentScroll.ScrollChanged -= OnContentScrollChanged;
            _contentScroll = null;
        }

        _lineNumbers = null;
        _gutterTransform = null;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public FlowCodeLanguage Language
    {
        get => (FlowCodeLanguage)GetValue(LanguageProperty);
        set => SetValue(LanguageProperty, value);
    }

    public string? LanguageId
    {
        get => (string?)GetValue(LanguageIdProperty);
        set => SetValue(LanguageIdProperty, value);
    }

    /// <summary>Effective syntax id: explicit <see cref="LanguageId"/> when set, else derived from <see cref="Language"/>.</summary>
    private string? EffectiveLanguageId =>
        string.IsNullOrWhiteSpace(LanguageId) ? FlowSyntaxHighlighter.IdOf(Language) : LanguageId;

    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    private static void OnShowLineNumbersChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowCodeViewer viewer) viewer.RebuildLineNumbers();
    }

    private static void OnLanguageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowCodeViewer viewer)
            viewer.RebuildDocument(preserveCaret: false);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowCodeViewer viewer)
            return;

        string newText = e.NewValue as string ?? string.Empty;
        string current = ExtractPlainText(viewer);
        // Text written back by OnTextChangedInternal equals the extracted document text, so this
        // check skips a rebuild in that case. Trailing CR/LF are trimmed on both sides because the
        // extracted text can end with a line break that the bound value lacks.
        if (current.TrimEnd('\r', '\n') == newText.TrimEnd('\r', '\n'))
            return;

        viewer.RebuildDocument(preserveCaret: false);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        HookTemplateParts();
    }

    /// <summary>
    /// The old ScrollViewer is unhooked first, because this runs on both OnApplyTemplate and Loaded
    /// and would otherwise subscribe twice.
    /// </summary>
    private void HookTemplateParts()
    {
        if (_contentScroll is not null)
            _contentScroll.ScrollChanged -= OnContentScrollChanged;

        _lineNumbers = GetTemplateChild("PART_LineNumbers") as ItemsControl;
        _gutterTransform = GetTemplateChild("PART_GutterTransform") as TranslateTransform;
        _contentScroll = GetTemplateChild("PART_ContentHost") as ScrollViewer;

        if (_contentScroll is not null)
        {
            _contentScroll.ScrollChanged += OnContentScrollChanged;
            // Sync the gutter to the current offset right away, since no ScrollChanged may arrive
            // until the user scrolls.
            if (_gutterTransform is not null)
                _gutterTransform.Y = -_contentScroll.VerticalOffset;
        }

        RebuildLineNumbers();
    }

    private void OnContentScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The gutter moves up by the content's vertical offset, so scrolling down 36 px shifts the
        // numbers up 36 px.
        if (_gutterTransform is not null)
            _gutterTransform.Y = -e.VerticalOffset;
    }

    private void OnTextChangedInternal(object sender, TextChangedEventArgs e)
    {
        if (_suppressDocumentSync)
            return;

        string plain = ExtractPlainText(this);
        SetCurrentValue(TextProperty, plain);
        RebuildLineNumbers();

        // Stop then Start restarts the 180 ms interval, so a burst of keystrokes causes one
        // rebuild 180 ms after the last key. Removing the handler before adding it keeps exactly
        // one subscription on the reused timer.
        if (!IsReadOnly && EffectiveLanguageId is not null)
        {
            _highlightDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            _highlightDebounce.Tick -= OnHighlightTick;
            _highlightDebounce.Tick += OnHighlightTick;
            _highlightDebounce.Stop();
            _highlightDebounce.Start();
        }
    }

    private void OnHighlightTick(object? sender, EventArgs e)
    {
        _highlightDebounce?.Stop();
        RebuildDocument(preserveCaret: true);
    }

    private static string ExtractPlainText(RichTextBox rtb)
        => new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd).Text;

    /// <summary>
    /// Walks context positions and counts only text-run characters, skipping element boundaries.
    /// With runs "int " (4) and "x" (1) and chars = 5, the first run leaves chars = 1, and the
    /// second returns the position 1 into "x". It returns null when chars exceeds the total text
    /// length.
    /// </summary>
    private static TextPointer? PositionAtCharOffset(FlowDocument doc, int chars)
    {
        TextPointer? p = doc.ContentStart;
        while (p is not null)
        {
            if (p.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                int len = p.GetTextRunLength(LogicalDirection.Forward);
                if (chars <= len)
                    return p.GetPositionAtOffset(chars);
                chars -= len;
            }
            p = p.GetNextContextPosition(LogicalDirection.Forward);
        }
        return null;
    }

    /// <summary>Gutter shows 1..line count of the source text (not rendered-wrap lines).</summary>
    private void RebuildLineNumbers()
    {
        if (_lineNumbers is null)
            return;

        if (!ShowLineNumbers)
        {
            _lineNumbers.ItemsSource = null;
            return;
        }

        string text = (Text ?? string.Empty).Replace("\r\n", "\n").TrimEnd('\n');
        int count = string.IsNullOrEmpty(text) ? 1 : text.Split('\n').Length;
        var numbers = new List<int>(count);
        for (int i = 1; i <= count; i++)
            numbers.Add(i);
        _lineNumbers.ItemsSource = numbers;
    }

    private void RebuildDocument(bool preserveCaret)
    {
        // Skips rebuilding while this method is itself replacing Document.
        if (_suppressDocumentSync)
            return;

        // -1 marks "no caret to restore" and is set when preserveCaret is false or measuring
        // fails.
        int caretOffset = -1;
        if (preserveCaret)
        {
            try
            {
                // This is a character offset into the old document's text. It is mapped back onto
                // the new document's runs, and may not be found if the new one is shorter.
                caretOffset = new TextRange(Document.ContentStart, CaretPosition).Text.Length;
            }
            catch (Exception ex)
            {
                // Best effort only: if the caret cannot be measured we simply skip caret restore. Log so the catch isn't silent.
                DiagLog.Warn("FlowCodeViewer.CaretOffset", $"{ex.GetType().Name}: {ex.Message}");
                caretOffset = -1;
            }
        }

        string plain = Text ?? string.Empty;
        var doc = new FlowDocument();
        // Bind the document font to the control's font properties.
        doc.SetBinding(FlowDocument.FontFamilyProperty, new System.Windows.Data.Binding(nameof(FontFamily)) { Source = this });
        doc.SetBinding(FlowDocument.FontSizeProperty, new System.Windows.Data.Binding(nameof(FontSize)) { Source = this });
        // One fixed-height Paragraph holds the whole text.
        Paragraph para;
        string? lang = EffectiveLanguageId;
        // With no effective language, or with empty text, the paragraph gets at most one plain Run
        // and skips the highlighter.
        if (lang is null || string.IsNullOrEmpty(plain))
        {
            para = new Paragraph();
            if (plain.Length > 0)
                para.Inlines.Add(new Run(plain));
        }
        else
        {
            para = new Paragraph();
            foreach (Run run in FlowSyntaxHighlighter.Highlight(plain, lang))
                para.Inlines.Add(run);
        }

        // BlockLineHeight makes every line exactly LineHeightPx tall, regardless of the font's own
        // metrics.
        para.LineHeight = LineHeightPx;
        para.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        para.Margin = new Thickness(0);
        doc.Blocks.Add(para);

        // Assigning Document raises TextChanged. The flag keeps that event from writing Text back
        // or restarting the debounce. finally clears it even if the assignment or the caret
        // restore throws.
        _suppressDocumentSync = true;
        try
        {
            Document = doc;
            if (preserveCaret && caretOffset >= 0)
            {
                TextPointer? restored = PositionAtCharOffset(Document, caretOffset);
                if (restored is not null)
                    CaretPosition = restored;
            }
        }
        finally
        {
            _suppressDocumentSync = false;
        }

        // Runs after the flag is cleared. In this method the gutter is recounted even when the
        // document came from a language change.
        RebuildLineNumbers();
    }
}

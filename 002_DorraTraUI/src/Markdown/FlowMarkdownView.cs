/*
 * Renders a Markdown string as a WPF FlowDocument inside a read-only RichTextBox, with math drawn
 * as geometry from a shared static renderer and cached per instance. Each render parses the whole
 * text and keeps the leading blocks whose source and kind are unchanged. It updates a changed code
 * block in place when its language matches, and rebuilds everything after that. While IsStreaming
 * is set, a one-shot timer batches changes. The tail then shows either a pulsing caret or a
 * streaming code block. Wheel events go up to the parent, and the host gets a context menu and a
 * Ctrl+A handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.Core.Text.Markdown;
using DorraTra.Platform.Shell;
using DorraTra.UI.Controls;
using _Strings = DorraTra.UI.Resources.Strings;

namespace DorraTra.UI.Markdown;

public sealed class FlowMarkdownView : Control
{
    /// <summary>
    /// Multiplier from font size to paragraph line height: at 14 this gives Math.Round(21.7) = 22.
    /// </summary>
    private const double LineHeightFactor = 1.55;

    /// <summary>
    /// Template part found in OnApplyTemplate; every render path returns early while it is null.
    /// </summary>
    private RichTextBox? _host;
    /// <summary>
    /// Document currently shown by the host. Null means the next RenderCore creates a fresh one and
    /// clears both block lists.
    /// </summary>
    private FlowDocument? _doc;
    /// <summary>
    /// Parsed blocks from the last render, index-aligned with _docBlocks; the prefix comparison in
    /// RenderCore reads them.
    /// </summary>
    private readonly List<MdBlock> _lastBlocks = new();
    /// <summary>
    /// Document blocks built for _lastBlocks, in the same order as they sit in _doc.Blocks, so
    /// index i in both lists names the same block.
    /// </summary>
    private readonly List<Block> _docBlocks = new();
    /// <summary>
    /// Created lazily on the first streaming change and reused; it runs as a one-shot because
    /// OnTick stops it.
    /// </summary>
    private DispatcherTimer? _timer;
    /// <summary>
    /// Set when streaming text changed but has not been rendered yet; Render clears it.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Font size resolved at the start of each RenderCore; every size and spacing derived while
    /// building blocks scales from it.
    /// </summary>
    private double _fontSize = 14;
    /// <summary>
    /// Single caret inline, created once and moved between paragraphs instead of recreated.
    /// </summary>
    private InlineUIContainer? _caret;

    // 캐럿은 스트리밍 꼬리에 붙는 인라인 요소 하나다 — Opacity 에 반복 펄스를 걸어 깜빡이게 한다.
    private Border? _caretBar;       // Opacity 를 애니메이션할 대상 — 캐럿의 그림
    private bool _caretAnimating;    // 애니메이션이 돌고 있나(불필요한 재시작 방지)
    /// <summary>
    /// Code block presenter that was last told it is streaming, so it can be switched off once
    /// another block becomes the tail or streaming ends.
    /// </summary>
    private FlowCodeBlock? _streamingPresenter;

    /// <summary>
    /// Maps a key of display mode, scale and LaTeX to the rendered geometry or error text. Failures
    /// are stored too, so a failing formula is not sent to the renderer again until the cache is
    /// cleared.
    /// </summary>
    private readonly Dictionary<string, (Geometry? Geometry, string? Error)> _formulaCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Every change goes through OnMarkdownChanged, which renders at once or defers to the timer
    /// depending on IsStreaming.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(FlowMarkdownView),
            new PropertyMetadata(string.Empty, static (d, _) => ((FlowMarkdownView)d).OnMarkdownChanged()));

    /// <summary>
    /// Toggling this renders at once, so the caret and the streaming state of a code block follow
    /// the new value without waiting for the timer.
    /// </summary>
    public static readonly DependencyProperty IsStreamingProperty =
        DependencyProperty.Register(nameof(IsStreaming), typeof(bool), typeof(FlowMarkdownView),
            new PropertyMetadata(false, static (d, _) => ((FlowMarkdownView)d).OnStreamingChanged()));

    /// <summary>
    /// A value of 0 means the font size comes from the FontSizeBase resource. Any change forces a
    /// full rebuild, because sizes are baked into the built blocks.
    /// </summary>
    public static readonly DependencyProperty BaseFontSizeProperty =
        DependencyProperty.Register(nameof(BaseFontSize), typeof(double), typeof(FlowMarkdownView),
            new PropertyMetadata(0d, static (d, _) => ((FlowMarkdownView)d).FullRebuild()));

    public static readonly DependencyProperty IsSelectableProperty =
        DependencyProperty.Register(nameof(IsSelectable), typeof(bool), typeof(FlowMarkdownView),
            new PropertyMetadata(true, static (d, _) => ((FlowMarkdownView)d).ApplySelectable()));

    /// <summary>
    /// Builds the control template in code: a single RichTextBox named PART_Host, read-only with no
    /// visible caret, borders, padding or scrollbars, so its height follows the content.
    /// IsDocumentEnabled lets hyperlinks and embedded UI elements in the document take input. The
    /// view itself is not focusable; the host's focusability is set by ApplySelectable.
    /// </summary>
    static FlowMarkdownView()
    {
        var host = new FrameworkElementFactory(typeof(RichTextBox), "PART_Host");
        host.SetValue(TextBoxBase.IsReadOnlyProperty, true);
        host.SetValue(RichTextBox.IsDocumentEnabledProperty, true);
        host.SetValue(TextBoxBase.IsReadOnlyCaretVisibleProperty, false);
        host.SetValue(BorderThicknessProperty, new Thickness(0));
        host.SetValue(BackgroundProperty, Brushes.Transparent);
        host.SetValue(PaddingProperty, new Thickness(0));
        host.SetValue(TextBoxBase.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        host.SetValue(TextBoxBase.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        host.SetValue(MinHeightProperty, 0d);
        host.SetValue(TextBoxBase.IsUndoEnabledProperty, false);
        var template = new ControlTemplate(typeof(FlowMarkdownView)) { VisualTree = host };
        TemplateProperty.OverrideMetadata(typeof(FlowMarkdownView), new FrameworkPropertyMetadata(template));
        FocusableProperty.OverrideMetadata(typeof(FlowMarkdownView), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Starts or stops the caret pulse when the control enters or leaves the visual tree. Unload
    /// forces a stop even if the caret is still attached.
    /// </summary>
    public FlowMarkdownView()
    {
        Loaded += (_, _) => UpdateCaretAnimation();
        Unloaded += (_, _) => UpdateCaretAnimation(true);
    }

    public string Markdown { get => (string)GetValue(MarkdownProperty); set => SetValue(MarkdownProperty, value); }
    public bool IsStreaming { get => (bool)GetValue(IsStreamingProperty); set => SetValue(IsStreamingProperty, value); }
    public double BaseFontSize { get => (double)GetValue(BaseFontSizeProperty); set => SetValue(BaseFontSizeProperty, value); }
    public bool IsSelectable { get => (bool)GetValue(IsSelectableProperty); set => SetValue(IsSelectableProperty, value); }

    /// <summary>
    /// When it has subscribers, link clicks go only to them; otherwise OnLinkClicked opens the URL
    /// through the shell.
    /// </summary>
    public event EventHandler<string>? LinkClicked;

    /// <summary>현재 문서의 평문 — CopyMessage 버튼이 TextBlock 과 같은 규격으로 쓴다.</summary>
    public string PlainText => MarkdownParser.ToPlainText(_lastBlocks);

    // ── 컨텍스트 메뉴 ────────────────────────────────────────────────
    // 호스트 RichTextBox 의 우클릭에 "복사 / 전체 선택" 을 제공하고, 호출부가 ContextMenuItems 로 자기 항목을 보탠다.
    public System.Action<FlowContextMenuBuilder>? ContextMenuItems { get; set; }

    /// <summary>코드 블록이 만들어질 때마다 그 블록을 꾸미는 처리기.</summary>
    public System.Action<FlowCodeBlock>? CodeBlockDecorator { get; set; }

    /// <summary>호스트 선택 영역의 텍스트(없으면 빈 문자열) — 호출부가 항목 문구를 만들 때 쓴다.</summary>
    public string SelectedText => _host?.Selection is { IsEmpty: false } s ? s.Text : string.Empty;

    /// <summary>
    /// Adds Copy, which is always shown but enabled only with a selection and then copies that
    /// selection. Select All is added only when selection is allowed. Caller items come last. An
    /// exception from the caller's builder is logged and swallowed, so the built-in items still
    /// show.
    /// </summary>
    private void BuildTextMenu(FlowContextMenuBuilder b, object? _)
    {
        if (_host is null) return;
        var textHost = _host;
        var hasSel = !textHost.Selection.IsEmpty;
        // 선택이 없을 때도 복사 행을 흐리게 보여 준다 — 없는 쪽이 안 보이면 되는지 몰라 헤맨다.
        b.Item(FlowMenuGroup.Edit, _Strings.Copy,
            hasSel ? () => FlowClipboard.TrySetText(textHost.Selection.Text, 9) : null, "Ctrl+C",
            FlowCommandIcons.Copy, hasSel);
        // 선택이 꺼진 보기에서는 만들지 않는다.
        if (IsSelectable)
            b.Item(FlowMenuGroup.List, _Strings.SelectAll, () => { textHost.Focus(); textHost.SelectAll(); }, "Ctrl+A", null, true);
        // Runs after the built-in items, so caller items are added after Copy and Select All.
        try { ContextMenuItems?.Invoke(b); }
        catch (Exception ex) { Core.Logging.DiagLog.Warn(nameof(FlowMarkdownView), "ContextMenuItems 처리기 예외: " + ex); }
    }

    /// <summary>
    /// Runs on each template application: it hooks the key handler and menu to the new host,
    /// applies the selectable state, then rebuilds from scratch against that host.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _host = GetTemplateChild("PART_Host") as RichTextBox;
        if (_host != null)
        {
            // 선택창에서 Ctrl+A 는 "컨트롤 안의 모든 내용" — Windows·Slack·VSCode 의 약속대로 입력 위치의
            // 전체 선택이다. 선행 키다운에서 처리해 기본 처리를 끊고 호스트 전체 선택으로 바꾼다.
            _host.PreviewKeyDown += OnHostPreviewKeyDown;
            // 우클릭 메뉴는 호스트에만 — 뷰 자체에 걸면 자식 RichTextBox 와 둘이 그려진다.
            FlowContextMenuService.Attach(_host, BuildTextMenu);
            ApplySelectable();   // 렌더보다 먼저 놓인 값을 호스트에 반영(렌더는 문서·캐럿을 건드릴 뿐)
        }
        // 템플릿이 (재)적용되면 호스트가 새로 생겼을 수 있으니 반드시 풀 리빌드한다.
        FullRebuild();
    }

    /// <summary>읽기 전용으로 쓰는 곳(대화 히스토리)은 끈다 — 선택이 리스트 스크롤과 경합했고, 끄면 클릭 포커스도 사라진다.</summary>
    private void ApplySelectable()
    {
        if (_host is null) return;
        // With selection off, the host cannot take focus and shows an arrow cursor, so a click
        // does not start a selection.
        _host.Focusable = IsSelectable;
        _host.Cursor = IsSelectable ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Arrow;
        // 선택 끔 = "이 보기에는 선택이 없다"는 불변식까지 데이터에서 강제한다 — 남은 선택 범위를 비운다.
        if (!IsSelectable)
            _host.Selection.Select(_host.Document.ContentStart, _host.Document.ContentStart);
    }

    /// <summary>
    /// Only Ctrl with no other modifier counts; Ctrl+Shift+A falls through to the default handling.
    /// </summary>
    private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control && _host != null)
        {
            _host.SelectAll();   // 호스트의 전체 선택(ContentStart~ContentEnd) — 컨트롤 전체 선택이 아니다
            e.Handled = true;
        }
    }

    // 떠다니는 뷰어가 휠을 삼키지 않도록 부모(윈도 스크롤)로 넘긴다 — Shift+휠만 기본 처리에 맡긴다.
    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        // Shift+wheel keeps the default handling, so the host can still use it.
        if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
            base.OnPreviewMouseWheel(e);
            return;
        }
        // Marking the preview handled also stops the bubbling wheel event inside this view. A
        // fresh MouseWheelEvent is then raised on the visual parent, or the logical parent if
        // there is none, so an enclosing scroller still scrolls.
        e.Handled = true;
        var parent = VisualTreeHelper.GetParent(this) as UIElement ?? Parent as UIElement;
        parent?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = this,
        });
    }

    // 스트리밍 중 렌더를 묶는 간격.
    private const int CoalesceMs = 40;
    /// <summary>
    /// Once this many formulas are cached, the whole cache is emptied before the next new entry; no
    /// single entry is evicted.
    /// </summary>
    private const int FormulaCacheLimit = 256;

    /// <summary>
    /// Before the template is applied there is no host, so changes are dropped; OnApplyTemplate's
    /// full rebuild picks up the current text later.
    /// </summary>
    private void OnMarkdownChanged()
    {
        if (_host is null) return;
        if (!IsStreaming)
        {
            Render();
            return;
        }
        _dirty = true;
        // Runs at Render dispatcher priority with a 40 ms interval. Removing and re-adding Tick
        // keeps exactly one subscription however often this runs.
        _timer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(CoalesceMs) };
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        // The timer is not restarted while running. For a burst of changes, the render happens 40
        // ms after the first change, not after the last, so text keeps appearing during a long
        // stream.
        if (!_timer.IsEnabled) _timer.Start();
    }

    /// <summary>
    /// Stops first, making the timer one-shot; the next change starts it again.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        _timer?.Stop();
        if (_dirty) Render();
    }

    /// <summary>
    /// Any pending timer render is dropped and replaced by an immediate one, so the final text and
    /// the end of the caret appear together.
    /// </summary>
    private void OnStreamingChanged()
    {
        if (_host is null) return;
        _timer?.Stop();
        Render();
    }

    /// <summary>
    /// Clears all diff state and the caret so that the next RenderCore creates a new document and
    /// builds every block again.
    /// </summary>
    private void FullRebuild()
    {
        _lastBlocks.Clear();
        _docBlocks.Clear();
        _doc = null;
        DetachCaret();
        _streamingPresenter = null;
        if (_host != null) Render();
    }

    /// <summary>
    /// Clears the dirty flag before rendering, so a change arriving during the render schedules
    /// another pass.
    /// </summary>
    private void Render()
    {
        _dirty = false;
        if (_host is null) return;
        try
        {
            RenderCore();
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowMarkdownView), "render failed: " + ex.GetType().Name + ": " + ex.Message);
            try
            {
                // 렌더 실패 시 원문을 그대로 보여 준다.
                var fallback = NewDocument();
                // Shows the raw Markdown as one unformatted paragraph. The diff state is then
                // cleared so the next render starts from a new document, not from the fallback.
                fallback.Blocks.Add(new Paragraph(new Run(Markdown ?? string.Empty)));
                _host.Document = fallback;
                _lastBlocks.Clear();
                _docBlocks.Clear();
                _doc = null;
                DetachCaret();
                _streamingPresenter = null;
            }
            catch (Exception inner)
            {
                DiagLog.Warn(nameof(FlowMarkdownView), "fallback failed: " + inner.Message);
            }
        }
    }

    private void RenderCore()
    {
        // A positive BaseFontSize wins; otherwise the FontSizeBase resource is used, and 14 if
        // that is missing or not a positive double.
        _fontSize = BaseFontSize > 0 ? BaseFontSize : ResolveDouble("FontSizeBase", 14);
        if (_doc is null)
        {
            _doc = NewDocument();
            _host!.Document = _doc;
            _lastBlocks.Clear();
            _docBlocks.Clear();
        }
        // The caret lives inside a kept paragraph, so it is taken out before diffing; it is added
        // back to whatever block is last at the end.
        RemoveCaret();

        var parsed = MarkdownParser.Parse(Markdown ?? string.Empty);
        var streaming = IsStreaming;

        // 앞에서부터 원문·종류가 같은 블록은 그대로 둔다.
        var keep = 0;
        // Counts the leading blocks with identical source text and block type. Example: old
        // [Paragraph "a", Code "x"], new [Paragraph "a", Code "xy"] gives keep = 1.
        var common = Math.Min(_lastBlocks.Count, parsed.Count);
        while (keep < common
               && _lastBlocks[keep].Source == parsed[keep].Source
               && _lastBlocks[keep].GetType() == parsed[keep].GetType())
            keep++;

        // 처음 달라진 블록이 같은 언어의 코드 블록이면 제자리에서 갱신한다.
        if (keep < common
            && parsed[keep] is MdCodeBlock code
            && _lastBlocks[keep] is MdCodeBlock previous
            && string.Equals(code.Language, previous.Language, StringComparison.Ordinal)
            && _docBlocks[keep] is BlockUIContainer { Child: FlowCodeBlock presenter })
        {
            // Continuing the example, index 1 is a code block with the same language, so the
            // existing presenter gets the new code and keep becomes 2. Nothing is then removed or
            // rebuilt. The streaming flag is passed only when this block is the last one.
            presenter.Update(code.Code, code.IsClosed, streaming && keep == parsed.Count - 1);
            _lastBlocks[keep] = code;
            keep++;
        }

        // Removes from the end down to keep so the three collections shrink together and stay
        // index-aligned.
        for (var i = _docBlocks.Count - 1; i >= keep; i--)
        {
            _doc.Blocks.Remove(_docBlocks[i]);
            _docBlocks.RemoveAt(i);
            _lastBlocks.RemoveAt(i);
        }

        // Builds each new block; only the final block can be marked as streaming.
        for (var i = keep; i < parsed.Count; i++)
        {
            var isLast = i == parsed.Count - 1;
            var block = BuildBlock(parsed[i], isLast, true, streaming & isLast);
            _doc.Blocks.Add(block);
            _docBlocks.Add(block);
            _lastBlocks.Add(parsed[i]);
        }

        // Every block except the last gets the standard gap below it, and the last gets none, so
        // the document has no trailing space. This overwrites the bottom margins set in
        // BuildBlock.
        for (var i = 0; i < _docBlocks.Count; i++)
            SetBottomMargin(_docBlocks[i], i == _docBlocks.Count - 1 ? 0 : BlockGap);

        // When streaming and the last block is a code block, that presenter shows the streaming
        // state instead of the caret.
        var streamingCode = streaming && _docBlocks.Count > 0 && _docBlocks[^1] is BlockUIContainer { Child: FlowCodeBlock last }
            ? last
            : null;
        // A presenter that is no longer the streaming tail is told to stop, whether it was
        // replaced by another block or streaming ended.
        if (_streamingPresenter != null && _streamingPresenter != streamingCode)
            _streamingPresenter.SetStreaming(false);
        _streamingPresenter = streamingCode;

        if (streamingCode != null)
        {
            streamingCode.SetStreaming(true);
        }
        else if (streaming && _docBlocks.Count > 0)
        {
            // The caret goes into the deepest last paragraph of the last block. If the block has
            // no such paragraph, such as a table or a math block, no caret is shown.
            AddCaret(_docBlocks[^1]);
        }
        else if (streaming)
        {
            // 아직 내용이 없으면 캐럿만 담을 빈 문단을 둔다.
            var caretParagraph = new Paragraph { Margin = new Thickness(0) };
            _doc.Blocks.Add(caretParagraph);
            _docBlocks.Add(caretParagraph);
            // The placeholder entry keeps _lastBlocks the same length as _docBlocks, which the
            // index-based removal loop relies on.
            _lastBlocks.Add(new MdParagraph(Array.Empty<MdInline>()) { Source = "\0caret" });
            AddCaret(caretParagraph);
        }
        UpdateCaretAnimation();
    }

    /// <summary>
    /// Spacing between blocks: at font size 14 this gives Math.Round(9.8) = 10.
    /// </summary>
    private double BlockGap => Math.Round(_fontSize * 0.7);

    /// <summary>
    /// A single unbounded column with no page padding, hyphenation or optimal paragraph layout, so
    /// text fills the host width. The font family and color follow resource references, and the
    /// size does too unless BaseFontSize is set.
    /// </summary>
    private FlowDocument NewDocument()
    {
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            TextAlignment = TextAlignment.Left,
            IsOptimalParagraphEnabled = false,
            IsHyphenationEnabled = false,
            IsColumnWidthFlexible = false,
            ColumnWidth = double.PositiveInfinity,
        };
        doc.SetResourceReference(TextElement.FontFamilyProperty, "FontFamilyBase");
        doc.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");
        if (BaseFontSize > 0)
            doc.FontSize = BaseFontSize;
        else
            doc.SetResourceReference(TextElement.FontSizeProperty, "FontSizeBase");
        return doc;
    }

    /// <summary>
    /// Creates the caret on first use: a 2-wide bar with the accent background, sitting on the text
    /// baseline. It is then moved from any previous paragraph to the end of the target paragraph.
    /// </summary>
    private void AddCaret(Block last)
    {
        var paragraph = FindLastParagraph(last);
        if (paragraph is null) return;
        if (_caret is null || _caretBar is null)
        {
            _caretBar = new Border
            {
                Width = 2,
                Margin = new Thickness(2, 0, 0, -2),
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            _caretBar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            _caret = new InlineUIContainer(_caretBar) { BaselineAlignment = BaselineAlignment.Baseline };
        }
        // Matches the caret to the text size: at 14, Math.Round(14.7) = 15. It is set only when
        // the value differs.
        var height = Math.Round(_fontSize * 1.05);
        if (_caretBar.Height != height) _caretBar.Height = height;
        if (_caret.Parent is Paragraph previous) previous.Inlines.Remove(_caret);
        paragraph.Inlines.Add(_caret);
    }

    private void RemoveCaret()
    {
        if (_caret?.Parent is Paragraph paragraph)
            paragraph.Inlines.Remove(_caret);
    }

    /// <summary>
    /// Pulses only when the caret is attached to a paragraph, the control is loaded and no stop is
    /// forced. The flag comparison keeps an already running pulse going across renders.
    /// </summary>
    private void UpdateCaretAnimation(bool forceStop = false)
    {
        if (_caretBar is null) return;
        var animate = !forceStop && _caret?.Parent is Paragraph && IsLoaded;
        if (animate == _caretAnimating) return;
        _caretAnimating = animate;
        if (animate)
        {
            // Fades opacity from 1 to 0.15 over 600 ms and back, giving a 1.2 s blink that repeats
            // until the animation is cleared.
            var pulse = new DoubleAnimation(1, 0.15, TimeSpan.FromMilliseconds(600))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            _caretBar.BeginAnimation(OpacityProperty, pulse);
            return;
        }
        // Passing null removes the animation, so opacity returns to its base value.
        _caretBar.BeginAnimation(OpacityProperty, null);
    }

    /// <summary>
    /// After the caret is removed it has no parent, so UpdateCaretAnimation stops the pulse.
    /// </summary>
    private void DetachCaret()
    {
        RemoveCaret();
        UpdateCaretAnimation();
    }

    /// <summary>
    /// Follows the last child of sections and the last block of the last list item, so the caret
    /// ends up after the final text of a quote or list. Any other block type yields null.
    /// </summary>
    private static Paragraph? FindLastParagraph(Block block)
    {
        switch (block)
        {
            case Paragraph paragraph:
                return paragraph;
            case Section section:
                return section.Blocks.LastBlock is { } lastInSection ? FindLastParagraph(lastInSection) : null;
            case List list:
                return list.ListItems.LastListItem?.Blocks.LastBlock is { } lastInList ? FindLastParagraph(lastInList) : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Writes a new margin only when the bottom differs by more than 0.1, keeping left, top and
    /// right unchanged.
    /// </summary>
    private static void SetBottomMargin(Block b, double bottom)
    {
        var margin = b.Margin;
        if (Math.Abs(margin.Bottom - bottom) > 0.1)
            b.Margin = new Thickness(margin.Left, margin.Top, margin.Right, bottom);
    }

    /// <summary>
    /// Turns one parsed block into a document block, calling itself for list items and quote
    /// children. isTopLevel and streamingLast are only true for blocks built directly by
    /// RenderCore.
    /// </summary>
    private Block BuildBlock(MdBlock block, bool isLast, bool isTopLevel, bool streamingLast)
    {
        var gap = BlockGap;
        switch (block)
        {
            case MdParagraph paragraph:
            {
                var p = new Paragraph
                {
                    Margin = new Thickness(0, 0, 0, gap),
                    LineHeight = Math.Round(_fontSize * LineHeightFactor),
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                AddInlines(p.Inlines, paragraph.Inlines);
                return p;
            }
            case MdHeading heading:
            {
                // Levels 1 to 4 get larger scales, and level 5 and deeper use body size. At 14,
                // level 1 is FontSize 21 with LineHeight Math.Round(28.35) = 28.
                var scale = heading.Level switch
                {
                    1 => 1.5,
                    2 => 1.3,
                    3 => 1.15,
                    4 => 1.05,
                    _ => 1.0,
                };
                var p = new Paragraph
                {
                    FontSize = Math.Round(_fontSize * scale),
                    FontWeight = heading.Level <= 2 ? FontWeights.Bold : FontWeights.SemiBold,
                    Margin = new Thickness(0, isTopLevel && _docBlocks.Count == 0 ? 0 : Math.Round(_fontSize * 0.6), 0, Math.Round(gap * 0.7)),
                    LineHeight = Math.Round(_fontSize * scale * 1.35),
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                // Levels 1 and 2 get a thin bottom rule, with a little padding between the text
                // and the line.
                if (heading.Level <= 2)
                {
                    p.BorderThickness = new Thickness(0, 0, 0, 1);
                    p.SetResourceReference(Block.BorderBrushProperty, "BorderSubtleBrush");
                    p.Padding = new Thickness(0, 0, 0, Math.Round(_fontSize * 0.25));
                }
                AddInlines(p.Inlines, heading.Inlines);
                return p;
            }
            case MdCodeBlock code:
            {
                // Each new code block is passed to the decorator. A decorator exception is logged,
                // and the block is used undecorated.
                var presenter = new FlowCodeBlock(code.Language, code.Code, code.IsClosed, streamingLast);
                var decorator = CodeBlockDecorator;
                if (decorator != null)
                {
                    try { decorator(presenter); }
                    catch (Exception ex) { DiagLog.Warn(nameof(FlowMarkdownView), "CodeBlockDecorator 실패: " + ex.Message); }
                }
                return new BlockUIContainer(presenter) { Margin = new Thickness(0, Math.Round(gap * 0.3), 0, gap) };
            }
            case MdList mdList:
            {
                // One item with a checkbox state makes the whole list a task list: list markers
                // are dropped and the left padding shrinks from 22 to 6 at font size 14.
                var isTaskList = mdList.Items.Any(it => it.Checked.HasValue);
                var list = new List
                {
                    MarkerStyle = isTaskList ? TextMarkerStyle.None : mdList.Ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    StartIndex = Math.Max(1, mdList.Start),
                    Margin = new Thickness(0, 0, 0, gap),
                    Padding = new Thickness(Math.Round(_fontSize * (isTaskList ? 0.4 : 1.6)), 0, 0, 0),
                    MarkerOffset = Math.Round(_fontSize * 0.6),
                };
                foreach (var item in mdList.Items)
                {
                    var listItem = new ListItem { Margin = new Thickness(0, 0, 0, Math.Round(gap * 0.25)) };
                    var first = true;
                    foreach (var child in item.Blocks)
                    {
                        // Nested blocks are built as not top-level and not streaming; nested
                        // paragraphs get a tighter bottom margin.
                        var built = BuildBlock(child, false, false, false);
                        if (built is Paragraph p)
                        {
                            p.Margin = new Thickness(0, 0, 0, Math.Round(gap * 0.3));
                            // The checkbox is added only to the item's first child, and only when
                            // that child is a paragraph. `first` is cleared after the first child
                            // whatever its type.
                            if (first && item.Checked is bool isChecked)
                            {
                                var box = new InlineUIContainer(new FlowIcon
                                {
                                    Data = isChecked ? FlowIcons.CheckboxChecked : FlowIcons.Checkbox,
                                    Size = 14,
                                    Margin = new Thickness(0, 0, 5, 0),
                                    Tone = isChecked ? FlowIconTone.Blue : FlowIconTone.Auto,
                                })
                                {
                                    BaselineAlignment = BaselineAlignment.Center,
                                };
                                var inlines = p.Inlines;
                                // An empty paragraph gets an empty Run, so InsertBefore has an
                                // anchor for the checkbox.
                                var firstInline = p.Inlines.FirstInline ?? AddPlaceholder(p);
                                inlines.InsertBefore(firstInline, box);
                            }
                        }
                        listItem.Blocks.Add(built);
                        first = false;
                    }
                    // An item with no blocks still gets an empty paragraph, so it shows a marker
                    // line.
                    if (listItem.Blocks.Count == 0)
                        listItem.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
                    list.ListItems.Add(listItem);
                }
                return list;
            }
            case MdQuote quote:
            {
                var section = new Section
                {
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(Math.Round(_fontSize * 0.9), Math.Round(_fontSize * 0.2), 0, Math.Round(_fontSize * 0.2)),
                    Margin = new Thickness(0, 0, 0, gap),
                };
                section.SetResourceReference(Block.BorderBrushProperty, "AccentBrush");
                section.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
                var children = quote.Blocks;
                for (var i = 0; i < children.Count; i++)
                {
                    // The last child of the quote ends with a zero bottom margin, so the padding
                    // alone sets the space before the closing edge.
                    var built = BuildBlock(children[i], i == children.Count - 1, false, false);
                    if (i == children.Count - 1) SetBottomMargin(built, 0);
                    section.Blocks.Add(built);
                }
                if (section.Blocks.Count == 0)
                    section.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
                return section;
            }
            case MdTable table:
                return BuildTable(table, gap);
            case MdRule:
            {
                var rule = new Section
                {
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 0, 0, Math.Round(gap * 0.4)),
                    Margin = new Thickness(0, 0, 0, gap),
                };
                rule.SetResourceReference(Block.BorderBrushProperty, "BorderDefaultBrush");
                // A 1-unit paragraph gives the section content, so the border draws as a
                // horizontal rule.
                rule.Blocks.Add(new Paragraph
                {
                    Margin = new Thickness(0),
                    FontSize = 1,
                    LineHeight = 1,
                    LineStackingStrategy = LineStackingStrategy.MaxHeight,
                });
                return rule;
            }
            case MdHtmlBlock html:
            {
                // The raw HTML is shown as monospace secondary text and is not interpreted.
                var p = new Paragraph(new Run(html.Raw))
                {
                    Margin = new Thickness(0, 0, 0, gap),
                    LineHeight = Math.Round(_fontSize * LineHeightFactor),
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                };
                p.SetResourceReference(TextElement.FontFamilyProperty, "FontFamilyMono");
                p.SetResourceReference(TextElement.ForegroundProperty, "TextSecondaryBrush");
                return p;
            }
            case MdMath math:
                return BuildMathBlock(math, gap);
            default:
                // Unknown block types show their source text as a plain paragraph.
                return new Paragraph(new Run(block.Source)) { Margin = new Thickness(0, 0, 0, gap) };
        }
    }

    /// <summary>
    /// Static, so one renderer serves every instance, while each instance keeps its own formula
    /// cache. When it is null, formulas render as their source text.
    /// </summary>
    public static IMathRenderer? MathRenderer { get; set; }

    private Block BuildMathBlock(MdMath math, double gap)
    {
        // Display math is drawn at 1.2 times the font size: at 14, Math.Round(16.8) = 17.
        var scale = Math.Round(_fontSize * 1.2);
        var (geometry, error) = GetFormulaGeometry(math.Latex, true, scale);
        if (geometry is null)
        {
            // If rendering fails, the formula is shown as source text between $$ delimiters, with
            // the error as its tooltip.
            return new Paragraph(MakeMathFallback("$$" + math.Latex + "$$", error))
            {
                Margin = new Thickness(0, 0, 0, gap),
                LineHeight = Math.Round(_fontSize * LineHeightFactor),
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
        }
        var path = MakeFormulaPath(geometry, 2);
        // Wide formulas scroll horizontally inside the block instead of widening the document.
        var scroller = new ScrollViewer
        {
            Content = path,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Focusable = false,
        };
        path.HorizontalAlignment = HorizontalAlignment.Center;
        return new BlockUIContainer(scroller) { Margin = new Thickness(0, Math.Round(gap * 0.3), 0, gap) };
    }

    private Inline BuildMathInline(MdMathInline math)
    {
        // Inline math uses the body font size as its scale and is vertically centered on the line.
        var (geometry, error) = GetFormulaGeometry(math.Latex, false, _fontSize);
        if (geometry is null)
            return MakeMathFallback("$" + math.Latex + "$", error);
        var path = MakeFormulaPath(geometry, 1);
        path.Margin = new Thickness(1, 0, 1, 0);
        return new InlineUIContainer(path) { BaselineAlignment = BaselineAlignment.Center };
    }

    private (Geometry? Geometry, string? Error) GetFormulaGeometry(string latex, bool display, double scale)
    {
        // Example key for display math at scale 17: "D|17|" followed by the LaTeX. The scale is
        // formatted with the invariant culture, so the key does not depend on the locale's decimal
        // separator.
        var key = (display ? "D|" : "I|") + scale.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + latex;
        if (_formulaCache.TryGetValue(key, out var cached))
            return cached;
        if (_formulaCache.Count >= FormulaCacheLimit)
            _formulaCache.Clear();

        (Geometry? Geometry, string? Error) result;
        var renderer = MathRenderer;
        if (renderer is null)
        {
            result = (null, "math renderer not set");
        }
        else
        {
            try
            {
                var geometry = renderer.TryRender(latex, display, scale, this, out var error);
                // A null geometry with no error message is recorded as "failed".
                result = geometry is null ? (null, error ?? "failed") : (geometry, null);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                DiagLog.Warn(nameof(FlowMarkdownView), $"math failed: {ex.GetType().Name}: {ex.Message} — {latex}");
                result = (null, ex.Message);
            }
        }
        _formulaCache[key] = result;
        return result;
    }

    /// <summary>
    /// The path is sized to the geometry bounds plus pad on each side, rounded up. Bounds 40.3 wide
    /// with pad 2 give Width 45. The render transform then shifts the drawing by pad, so it sits
    /// inside that margin.
    /// </summary>
    private static System.Windows.Shapes.Path MakeFormulaPath(Geometry geometry, double pad)
    {
        var bounds = geometry.Bounds;
        var path = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Stretch = Stretch.None,
            Width = Math.Ceiling(bounds.Width + pad * 2),
            Height = Math.Ceiling(bounds.Height + pad * 2),
            Margin = new Thickness(0),
            SnapsToDevicePixels = false,
            UseLayoutRounding = false,
        };
        if (pad > 0)
            path.RenderTransform = new TranslateTransform(pad, pad);
        path.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextPrimaryBrush");
        return path;
    }

    /// <summary>
    /// Unrendered math is drawn in monospace with the warning brush. A tooltip is added only when
    /// there is an error text.
    /// </summary>
    private static Run MakeMathFallback(string raw, string? error)
    {
        var run = new Run(raw) { ToolTip = string.IsNullOrEmpty(error) ? null : error };
        run.SetResourceReference(TextElement.FontFamilyProperty, "FontFamilyMono");
        run.SetResourceReference(TextElement.ForegroundProperty, "StatusWarningBrush");
        return run;
    }

    private static Run AddPlaceholder(Paragraph p)
    {
        var run = new Run(string.Empty);
        p.Inlines.Add(run);
        return run;
    }

    /// <summary>
    /// The table draws only its left and top border, and each cell draws its right and bottom
    /// border, so each grid line is drawn once.
    /// </summary>
    private Table BuildTable(MdTable t, double gap)
    {
        var table = new Table
        {
            CellSpacing = 0,
            BorderThickness = new Thickness(1, 1, 0, 0),
            Margin = new Thickness(0, Math.Round(gap * 0.2), 0, gap),
        };
        table.SetResourceReference(Block.BorderBrushProperty, "BorderSubtleBrush");

        // The header decides the column count: extra cells in a body row are dropped, and short
        // rows are padded with empty cells.
        var columns = t.Header.Count;
        for (var i = 0; i < columns; i++)
            table.Columns.Add(new TableColumn { Width = GridLength.Auto });

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        headerRow.SetResourceReference(TextElement.BackgroundProperty, "SurfaceSubtleBrush");
        for (var i = 0; i < columns; i++)
            headerRow.Cells.Add(MakeCell(t.Header[i], t.Aligns.ElementAtOrDefault(i), true));
        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        foreach (var row in t.Rows)
        {
            var tableRow = new TableRow();
            for (var i = 0; i < columns; i++)
            {
                IReadOnlyList<MdInline> cell = i < row.Count ? row[i] : Array.Empty<MdInline>();
                tableRow.Cells.Add(MakeCell(cell, t.Aligns.ElementAtOrDefault(i), false));
            }
            bodyGroup.Rows.Add(tableRow);
        }
        table.RowGroups.Add(bodyGroup);
        return table;
    }

    /// <summary>
    /// Center and Right are honored; every other alignment renders left-aligned. Header cells are
    /// semibold.
    /// </summary>
    private TableCell MakeCell(IReadOnlyList<MdInline> inlines, MdAlign align, bool header)
    {
        var p = new Paragraph
        {
            Margin = new Thickness(0),
            LineHeight = Math.Round(_fontSize * 1.4),
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            TextAlignment = align switch
            {
                MdAlign.Center => TextAlignment.Center,
                MdAlign.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
        };
        AddInlines(p.Inlines, inlines);
        var cell = new TableCell(p)
        {
            Padding = new Thickness(Math.Round(_fontSize * 0.7), Math.Round(_fontSize * 0.4), Math.Round(_fontSize * 0.7), Math.Round(_fontSize * 0.4)),
            BorderThickness = new Thickness(0, 0, 1, 1),
        };
        cell.SetResourceReference(Block.BorderBrushProperty, "BorderSubtleBrush");
        if (header)
            cell.FontWeight = FontWeights.SemiBold;
        return cell;
    }

    /// <summary>
    /// Inline kinds that BuildInline does not handle return null and are skipped.
    /// </summary>
    private void AddInlines(InlineCollection target, IReadOnlyList<MdInline> inlines)
    {
        foreach (var inline in inlines)
        {
            var built = BuildInline(inline);
            if (built != null) target.Add(built);
        }
    }

    private Inline? BuildInline(MdInline inl)
    {
        switch (inl)
        {
            case MdText text:
                return new Run(text.Text);
            case MdEmphasis emphasis:
            {
                Span span = emphasis.Strong ? new Bold() : new Italic();
                AddInlines(span.Inlines, emphasis.Inlines);
                return span;
            }
            case MdStrike strike:
            {
                var span = new Span { TextDecorations = TextDecorations.Strikethrough };
                span.SetResourceReference(TextElement.ForegroundProperty, "TextTertiaryBrush");
                AddInlines(span.Inlines, strike.Inlines);
                return span;
            }
            case MdCodeSpan codeSpan:
            {
                // Thin spaces on both sides keep the code background from touching the glyphs. The
                // font is 0.92 times the body size: at 14, Math.Round(12.88) = 13.
                var run = new Run("\u2009" + codeSpan.Code + "\u2009") { FontSize = Math.Round(_fontSize * 0.92) };
                run.SetResourceReference(TextElement.FontFamilyProperty, "FontFamilyMono");
                run.SetResourceReference(TextElement.BackgroundProperty, "SurfaceSubtleBrush");
                return run;
            }
            case MdLink link:
                return MakeLink(link.Url, link.Title, inner => AddInlines(inner, link.Inlines));
            case MdImage image:
                // An image is not loaded; it becomes a link to its URL, labeled with a prefix plus
                // the alt text, or the URL when the alt text is blank.
                return MakeLink(image.Url, image.Url, inner => inner.Add(
                    new Run(_Strings.Md_ImagePrefix + (string.IsNullOrWhiteSpace(image.Alt) ? image.Url : image.Alt))));
            case MdLineBreak:
                return new LineBreak();
            case MdMathInline math:
                return BuildMathInline(math);
            default:
                return null;
        }
    }

    private Hyperlink MakeLink(string url, string? title, System.Action<InlineCollection> fill)
    {
        // Links have no underline at rest and get one on hover. The tooltip shows the title above
        // the URL when there is a title.
        var link = new Hyperlink
        {
            TextDecorations = null,
            ToolTip = string.IsNullOrEmpty(title) ? url : title + "\n" + url,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        link.SetResourceReference(TextElement.ForegroundProperty, "StatusInfoBrush");
        // NavigateUri is set only for absolute URLs; the click is sent to OnLinkClicked with the
        // original string either way.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            link.NavigateUri = uri;
        link.MouseEnter += (s, _) => ((Hyperlink)s).TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (s, _) => ((Hyperlink)s).TextDecorations = null;
        link.Click += (_, _) => OnLinkClicked(url);
        fill(link.Inlines);
        return link;
    }

    private void OnLinkClicked(string url)
    {
        // With any subscribers, the click goes only to them and the shell is not called.
        if (LinkClicked != null)
        {
            LinkClicked(this, url);
            return;
        }
        ShellLauncher.OpenUrl(url);
    }

    private double ResolveDouble(string key, double fallback)
    {
        // Looks up the control's resources first, then the application's. Only a positive double
        // is accepted; anything else returns the fallback.
        var value = TryFindResource(key) ?? Application.Current?.TryFindResource(key);
        return value is double d && d > 0 ? d : fallback;
    }
}

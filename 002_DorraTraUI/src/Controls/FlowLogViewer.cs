/*
 * Displays a log either as plain text (LogText) or as styled rows (LogLines), filtered by a
 * case-insensitive search query and an optional errors-only keyword check. Every input change,
 * LogLines collection change and theme change funnels into ApplyFilteredTextToViewer, which
 * rebuilds the FlowDocument in the templated RichTextBox and re-evaluates the Copy and Clear
 * commands. Template parts are looked up by name in WireTemplateParts, and their handlers are
 * removed again on unload. LogLines, when non-null, takes precedence over LogText. Search box and
 * errors toggle are kept in two-way sync with their dependency properties.
 */
using DorraTra.Core.Diagnostics;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace DorraTra.UI.Controls;

/// <summary>
/// One immutable styled row for the LogLines path. Its opacities scale the brush's own opacity when
/// the paragraph is built, and the default of 1.0 leaves the brush untouched.
/// </summary>
public sealed class FlowLogLine
{
    public string Text { get; init; } = string.Empty;
    public System.Windows.Media.Brush? Background { get; init; }
    public System.Windows.Media.Brush? Foreground { get; init; }
    public double BackgroundOpacity { get; init; } = 1.0;
    public double ForegroundOpacity { get; init; } = 1.0;
}

public class FlowLogViewer : Control
{
    /// <summary>
    /// Two-way by default, and any change rebuilds the document through the shared filter callback.
    /// It is only displayed while LogLines is null.
    /// </summary>
    public static readonly DependencyProperty LogTextProperty =
        DependencyProperty.Register(
            nameof(LogText),
            typeof(string),
            typeof(FlowLogViewer),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnFilterInputChanged));

    /// <summary>
    /// Replacing the collection unhooks the old one and hooks the new one when it raises
    /// CollectionChanged. A plain IEnumerable is re-read only when this property or a filter input
    /// changes.
    /// </summary>
    public static readonly DependencyProperty LogLinesProperty =
        DependencyProperty.Register(
            nameof(LogLines),
            typeof(System.Collections.IEnumerable),
            typeof(FlowLogViewer),
            new PropertyMetadata(null, OnLogLinesChanged));

    /// <summary>
    /// Two-way so text typed into the template's search box flows back to a bound source.
    /// </summary>
    public static readonly DependencyProperty SearchQueryProperty =
        DependencyProperty.Register(
            nameof(SearchQuery),
            typeof(string),
            typeof(FlowLogViewer),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnFilterInputChanged));

    public static readonly DependencyProperty ErrorsOnlyProperty =
        DependencyProperty.Register(
            nameof(ErrorsOnly),
            typeof(bool),
            typeof(FlowLogViewer),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnFilterInputChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(FlowLogViewer),
            new PropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// Has no change callback, so a new value takes effect at the next document rebuild.
    /// </summary>
    public static readonly DependencyProperty AutoScrollToEndProperty =
        DependencyProperty.Register(
            nameof(AutoScrollToEnd),
            typeof(bool),
            typeof(FlowLogViewer),
            new PropertyMetadata(true));

    /// <summary>
    /// Wrapping is fixed when the FlowDocument is built, so a change must rebuild through the
    /// filter callback.
    /// </summary>
    public static readonly DependencyProperty WrapTextProperty =
        DependencyProperty.Register(
            nameof(WrapText),
            typeof(bool),
            typeof(FlowLogViewer),
            new PropertyMetadata(true, OnFilterInputChanged));

    public static readonly DependencyProperty SearchPlaceholderProperty =
        DependencyProperty.Register(
            nameof(SearchPlaceholder),
            typeof(string),
            typeof(FlowLogViewer),
            new PropertyMetadata(Strings.SearchLogs));

    public static readonly DependencyProperty ErrorsOnlyLabelProperty =
        DependencyProperty.Register(
            nameof(ErrorsOnlyLabel),
            typeof(string),
            typeof(FlowLogViewer),
            new PropertyMetadata(Strings.ErrorsOnly));

    /// <summary>
    /// Only this class holds the key, so FilteredText can be set internally but is read-only to
    /// bindings.
    /// </summary>
    private static readonly DependencyPropertyKey FilteredTextPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(FilteredText),
            typeof(string),
            typeof(FlowLogViewer),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty FilteredTextProperty =
        FilteredTextPropertyKey.DependencyProperty;

    public static readonly DependencyProperty CopyCommandProperty =
        DependencyProperty.Register(
            nameof(CopyCommand),
            typeof(ICommand),
            typeof(FlowLogViewer),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ClearCommandProperty =
        DependencyProperty.Register(
            nameof(ClearCommand),
            typeof(ICommand),
            typeof(FlowLogViewer),
            new PropertyMetadata(null));

    /// <summary>
    /// Backing delegate for the custom RefreshRequested accessors, which keep CanRefresh in step
    /// with whether any handler is attached.
    /// </summary>
    private EventHandler? _refreshRequested;

    private static readonly DependencyPropertyKey CanRefreshPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(CanRefresh),
            typeof(bool),
            typeof(FlowLogViewer),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CanRefreshProperty =
        CanRefreshPropertyKey.DependencyProperty;

    private TextBox? _searchBox;
    private RichTextBox? _viewer;
    private ButtonBase? _refreshButton;
    private ButtonBase? _copyButton;
    private ButtonBase? _clearButton;
    private ToggleButton? _errorsOnlyToggle;
    /// <summary>
    /// The LogLines collection currently subscribed to, remembered so it can be unsubscribed on
    /// replacement or unload.
    /// </summary>
    private INotifyCollectionChanged? _hookedLines;
    /// <summary>
    /// True while a Background-priority rebuild is queued, so a burst of collection changes
    /// produces only one rebuild.
    /// </summary>
    private bool _viewerRefreshPending;
    private FlowScrollFollow? _follow;
    /// <summary>
    /// Rows that passed the filter in LogLines mode. It is null in LogText mode, which lets Copy
    /// pick its source.
    /// </summary>
    private IReadOnlyList<FlowLogLine>? _filteredLines;

    public FlowLogViewer()
    {
        // Can run while there are filtered rows or non-empty filtered text. An empty filtered list
        // in LogLines mode leaves nothing to copy, because FilteredText is cleared there.
        CopyCommand = new Core.Mvvm.RelayCommand(_ =>
        {
            CopyToClipboard();
        }, _ => (_filteredLines is { Count: > 0 }) || !string.IsNullOrEmpty(FilteredText));

        // Clears LogText only; a LogLines source is left to whoever handles ClearRequested.
        ClearCommand = new Core.Mvvm.RelayCommand(_ =>
        {
            LogText = string.Empty;
            ClearRequested?.Invoke(this, EventArgs.Empty);
        }, _ => !string.IsNullOrEmpty(LogText) || (_filteredLines is { Count: > 0 }));

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    static FlowLogViewer()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowLogViewer),
            new FrameworkPropertyMetadata(typeof(FlowLogViewer)));
    }

    /// <summary>
    /// After an unload the part fields are null, but OnApplyTemplate does not run again for the
    /// same template, so the parts are re-wired here. The LogLines collection is re-hooked for the
    /// same reason.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (_viewer == null && Template != null)
        {
            WireTemplateParts();
        }
        if (LogLines is INotifyCollectionChanged nc && _hookedLines == null)
        {
            _hookedLines = nc;
            _hookedLines.CollectionChanged += OnLogLinesCollectionChanged;
            ApplyFilteredTextToViewer();
        }
        // Removing before adding keeps a single subscription when Loaded fires more than once.
        ThemeManager.ThemeApplied -= OnThemeApplied;
        ThemeManager.ThemeApplied += OnThemeApplied;
    }

    /// <summary>
    /// Drops the static ThemeManager subscription so that event no longer references this control,
    /// then releases every template part. OnLoaded restores all of it.
    /// </summary>
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        ThemeManager.ThemeApplied -= OnThemeApplied;
        DetachTemplateHandlers();
        if (_hookedLines != null)
        {
            _hookedLines.CollectionChanged -= OnLogLinesCollectionChanged;
            _hookedLines = null;
        }
        _searchBox = null;
        _viewer = null;
        _refreshButton = null;
        _copyButton = null;
        _clearButton = null;
        _errorsOnlyToggle = null;
    }

    private void OnThemeApplied(object? sender, AppTheme e)
    {
        ApplyFilteredTextToViewer();
    }

    /// <summary>
    /// Safe to call with any subset of parts missing. Each handler removed here matches one added
    /// in WireTemplateParts.
    /// </summary>
    private void DetachTemplateHandlers()
    {
        if (_searchBox != null)
        {
            _searchBox.TextChanged -= OnSearchBoxTextChanged;
        }
        if (_refreshButton != null)
        {
            _refreshButton.Click -= OnRefreshClicked;
        }
        if (_copyButton != null)
        {
            _copyButton.Click -= OnCopyClicked;
        }
        if (_clearButton != null)
        {
            _clearButton.Click -= OnClearClicked;
        }
        if (_errorsOnlyToggle != null)
        {
            _errorsOnlyToggle.Checked -= OnErrorsOnlyChanged;
            _errorsOnlyToggle.Unchecked -= OnErrorsOnlyChanged;
        }
        _follow?.Detach();
        _follow = null;
    }

    /// <summary>
    /// Bound log text. Source of truth for what is displayed.
    /// </summary>
    public string LogText
    {
        get => (string)GetValue(LogTextProperty);
        set => SetValue(LogTextProperty, value);
    }

    /// <summary>
    /// Optional structured log rows. When set, each row is its own paragraph.
    /// </summary>
    public System.Collections.IEnumerable? LogLines
    {
        get => (System.Collections.IEnumerable?)GetValue(LogLinesProperty);
        set => SetValue(LogLinesProperty, value);
    }

    /// <summary>
    /// Current search filter text. Empty = no filter.
    /// </summary>
    public string SearchQuery
    {
        get => (string)GetValue(SearchQueryProperty);
        set => SetValue(SearchQueryProperty, value);
    }

    /// <summary>
    /// Rounded corner radius for the panel background.
    /// </summary>
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// When true, only lines containing error keywords are shown.
    /// </summary>
    public bool ErrorsOnly
    {
        get => (bool)GetValue(ErrorsOnlyProperty);
        set => SetValue(ErrorsOnlyProperty, value);
    }

    /// <summary>
    /// When true, the viewer scrolls to the end after each update.
    /// </summary>
    public bool AutoScrollToEnd
    {
        get => (bool)GetValue(AutoScrollToEndProperty);
        set => SetValue(AutoScrollToEndProperty, value);
    }

    /// <summary>
    /// When true, long lines wrap instead of a horizontal scrollbar.
    /// </summary>
    public bool WrapText
    {
        get => (bool)GetValue(WrapTextProperty);
        set => SetValue(WrapTextProperty, value);
    }

    public string SearchPlaceholder
    {
        get => (string)GetValue(SearchPlaceholderProperty);
        set => SetValue(SearchPlaceholderProperty, value);
    }

    public string ErrorsOnlyLabel
    {
        get => (string)GetValue(ErrorsOnlyLabelProperty);
        set => SetValue(ErrorsOnlyLabelProperty, value);
    }

    /// <summary>
    /// Read-only; the filtered text currently displayed.
    /// </summary>
    public string FilteredText
    {
        get => (string)GetValue(FilteredTextProperty);
        private set => SetValue(FilteredTextPropertyKey, value);
    }

    public ICommand CopyCommand
    {
        get => (ICommand)GetValue(CopyCommandProperty);
        private set => SetValue(CopyCommandProperty, value);
    }

    public ICommand ClearCommand
    {
        get => (ICommand)GetValue(ClearCommandProperty);
        private set => SetValue(ClearCommandProperty, value);
    }

    public event EventHandler RefreshRequested
    {
        add
        {
            _refreshRequested += value;
            CanRefresh = _refreshRequested is not null;
        }
        remove
        {
            _refreshRequested -= value;
            CanRefresh = _refreshRequested is not null;
        }
    }

    public bool CanRefresh
    {
        get => (bool)GetValue(CanRefreshProperty);
        private set => SetValue(CanRefreshPropertyKey, value);
    }

    public event EventHandler? ClearRequested;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        WireTemplateParts();
    }

    /// <summary>
    /// Detaches first so a template re-application does not leave handlers on old parts. Each part
    /// is optional, and a missing or wrongly typed part stays null. The search box and toggle are
    /// seeded from the current property values before their handlers are attached, so seeding does
    /// not echo back. The document is rebuilt at the end.
    /// </summary>
    private void WireTemplateParts()
    {
        DetachTemplateHandlers();
        _searchBox = GetTemplateChild("PART_SearchBox") as TextBox;
        _viewer = GetTemplateChild("PART_Viewer") as RichTextBox;
        _refreshButton = GetTemplateChild("PART_RefreshButton") as ButtonBase;
        _copyButton = GetTemplateChild("PART_CopyButton") as ButtonBase;
        _clearButton = GetTemplateChild("PART_ClearButton") as ButtonBase;
        _errorsOnlyToggle = GetTemplateChild("PART_ErrorsOnly") as ToggleButton;

        if (_searchBox != null)
        {
            _searchBox.Text = SearchQuery;
            _searchBox.TextChanged += OnSearchBoxTextChanged;
        }
        if (_errorsOnlyToggle != null)
        {
            _errorsOnlyToggle.IsChecked = ErrorsOnly;
            _errorsOnlyToggle.Checked += OnErrorsOnlyChanged;
            _errorsOnlyToggle.Unchecked += OnErrorsOnlyChanged;
        }
        if (_refreshButton != null)
        {
            _refreshButton.Click += OnRefreshClicked;
        }
        if (_copyButton != null)
        {
            _copyButton.Click += OnCopyClicked;
        }
        if (_clearButton != null)
        {
            _clearButton.Click += OnClearClicked;
        }
        if (_viewer != null)
        {
            _follow = FlowScrollFollow.Attach(_viewer);
        }
        ApplyFilteredTextToViewer();
    }

    /// <summary>
    /// Pushes typed text into SearchQuery, which triggers OnFilterInputChanged and a rebuild.
    /// </summary>
    private void OnSearchBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_searchBox != null)
        {
            SearchQuery = _searchBox.Text ?? string.Empty;
        }
    }

    private void OnErrorsOnlyChanged(object? sender, RoutedEventArgs e)
    {
        if (_errorsOnlyToggle != null)
        {
            ErrorsOnly = _errorsOnlyToggle.IsChecked == true;
        }
    }

    /// <summary>
    /// Raises through the private delegate, so a click does nothing while no handler is attached.
    /// </summary>
    private void OnRefreshClicked(object? sender, RoutedEventArgs e)
    {
        _refreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnCopyClicked(object? sender, RoutedEventArgs e)
    {
        if (CopyCommand?.CanExecute(null) == true)
        {
            CopyCommand.Execute(null);
        }
    }

    private void OnClearClicked(object? sender, RoutedEventArgs e)
    {
        if (ClearCommand?.CanExecute(null) == true)
        {
            ClearCommand.Execute(null);
        }
    }

    /// <summary>
    /// Shared by LogText, SearchQuery, ErrorsOnly and WrapText. Writing back to a template control
    /// only when it differs breaks the loop otherwise formed with OnSearchBoxTextChanged and
    /// OnErrorsOnlyChanged.
    /// </summary>
    private static void OnFilterInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowLogViewer viewer)
        {
            if (e.Property == SearchQueryProperty && viewer._searchBox != null
                && viewer._searchBox.Text != viewer.SearchQuery)
            {
                viewer._searchBox.Text = viewer.SearchQuery;
            }
            if (e.Property == ErrorsOnlyProperty && viewer._errorsOnlyToggle != null
                && viewer._errorsOnlyToggle.IsChecked != viewer.ErrorsOnly)
            {
                viewer._errorsOnlyToggle.IsChecked = viewer.ErrorsOnly;
            }
            viewer.ApplyFilteredTextToViewer();
        }
    }

    private static void OnLogLinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowLogViewer viewer)
        {
            return;
        }
        if (viewer._hookedLines != null)
        {
            viewer._hookedLines.CollectionChanged -= viewer.OnLogLinesCollectionChanged;
        }
        viewer._hookedLines = e.NewValue as INotifyCollectionChanged;
        if (viewer._hookedLines != null)
        {
            viewer._hookedLines.CollectionChanged += viewer.OnLogLinesCollectionChanged;
        }
        viewer.ApplyFilteredTextToViewer();
    }

    /// <summary>
    /// Defers the rebuild to Background priority, so appending many rows in one dispatcher pass
    /// costs one rebuild instead of one per change.
    /// </summary>
    private void OnLogLinesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_viewerRefreshPending)
        {
            return;
        }
        _viewerRefreshPending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _viewerRefreshPending = false;
            ApplyFilteredTextToViewer();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Builds in one of two modes. In LogLines mode, items that are not FlowLogLine are skipped and
    /// each kept row becomes a paragraph. In LogText mode, the filtered string becomes a single
    /// paragraph and is mirrored in FilteredText. Without a viewer part only the filter state is
    /// updated. Both commands are re-queried afterwards, because their CanExecute reads that state.
    /// </summary>
    private void ApplyFilteredTextToViewer()
    {
        if (LogLines != null)
        {
            var list = LogLines.OfType<FlowLogLine>()
                .Where(l => PassesLineFilter(l.Text))
                .ToList();
            _filteredLines = list;
            // Copy/Clear: 컨트롤 내부 문서만 기준으로 (문자열 미러는 해제하여 RAM 절감)
            FilteredText = string.Empty;
            if (_viewer != null)
            {
                ReplaceDocumentKeepingScroll(BuildDocument(list, WrapText));
            }
        }
        else
        {
            _filteredLines = null;
            var filtered = ComputeFilteredText(LogText, SearchQuery, ErrorsOnly);
            FilteredText = filtered;
            if (_viewer != null)
            {
                ReplaceDocumentKeepingScroll(BuildPlainDocument(filtered, WrapText));
            }
        }

        (CopyCommand as Core.Mvvm.RelayCommand)?.RaiseCanExecuteChanged();
        (ClearCommand as Core.Mvvm.RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The vertical offset is read before the new document is assigned so that position can be
    /// restored afterwards. With no follow helper attached, following is assumed, so
    /// AutoScrollToEnd alone decides.
    /// </summary>
    private void ReplaceDocumentKeepingScroll(FlowDocument doc)
    {
        if (_viewer == null) return;
        var scroll = _follow?.ScrollViewer;
        var offset = scroll?.VerticalOffset ?? 0;
        _viewer.Document = doc;
        if (AutoScrollToEnd && (_follow?.IsFollowing ?? true))
        {
            _viewer.ScrollToEnd();
        }
        else
        {
            scroll?.ScrollToVerticalOffset(offset);
        }
    }

    /// <summary>
    /// Per-row version of the rules in ComputeFilteredText. The query must appear as a
    /// case-insensitive substring, and with ErrorsOnly set the row must also match an error
    /// keyword. Both checks must pass.
    /// </summary>
    private bool PassesLineFilter(string lineText)
    {
        var q = SearchQuery ?? string.Empty;
        if (!string.IsNullOrEmpty(q) &&
            lineText.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }
        if (ErrorsOnly && !LineHasError(lineText))
        {
            return false;
        }
        return true;
    }

    private static FlowDocument BuildDocument(IReadOnlyList<FlowLogLine> lines, bool wrap)
    {
        var doc = NewDocument(wrap);
        foreach (var line in lines)
        {
            doc.Blocks.Add(BuildParagraph(line));
        }
        return doc;
    }

    /// <summary>
    /// Empty text yields a document with no blocks rather than one empty paragraph.
    /// </summary>
    private static FlowDocument BuildPlainDocument(string text, bool wrap)
    {
        var doc = NewDocument(wrap);
        if (!string.IsNullOrEmpty(text))
        {
            var para = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
            doc.Blocks.Add(para);
        }
        return doc;
    }

    private static FlowDocument NewDocument(bool wrap)
    {
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            Background = Brushes.Transparent
        };
        if (!wrap)
        {
            // Effectively removes wrapping: very wide page width + no wrap.
            doc.PageWidth = 99999;
        }
        return doc;
    }

    /// <summary>
    /// A null Text is shown as an empty paragraph. Brushes are applied to the Run, so the
    /// background covers only the text span. Zero margin keeps rows packed like log lines.
    /// </summary>
    private static Paragraph BuildParagraph(FlowLogLine line)
    {
        var run = new Run(line.Text ?? string.Empty);
        if (line.Foreground != null)
        {
            run.Foreground = WithOpacity(line.Foreground, line.ForegroundOpacity);
        }
        if (line.Background != null)
        {
            run.Background = WithOpacity(line.Background, line.BackgroundOpacity);
        }
        return new Paragraph(run) { Margin = new Thickness(0) };
    }

    /// <summary>
    /// An opacity of 1.0, or anything above 1.0 − 1e-6, returns the shared brush unchanged, and a
    /// negative value is clamped to 0. Otherwise a clone gets the product of both opacities: a
    /// brush at 0.8 with a line opacity of 0.5 yields 0.4. The clone is frozen when possible.
    /// </summary>
    private static Brush WithOpacity(Brush brush, double opacity)
    {
        if (opacity >= 1.0 - 1e-6)
        {
            return brush;
        }
        if (opacity < 0)
        {
            opacity = 0;
        }
        Brush result = brush.Clone();
        result.Opacity = brush.Opacity * opacity;
        if (result.CanFreeze)
        {
            result.Freeze();
        }
        return result;
    }

    /// <summary>
    /// Returns the input unchanged when no filter is active. Otherwise it splits on '\n' only, so a
    /// '\r' from CRLF text stays on its line. A newline is appended after a kept line unless it was
    /// the last source line. With errorsOnly and "a ERROR\nb\nc ERROR", the result is "a ERROR\nc
    /// ERROR". With "x ERROR\ny", it is "x ERROR\n".
    /// </summary>
    private static string ComputeFilteredText(string? logText, string? searchQuery, bool errorsOnly)
    {
        if (string.IsNullOrEmpty(logText))
        {
            return string.Empty;
        }
        if (string.IsNullOrEmpty(searchQuery) && !errorsOnly)
        {
            return logText;
        }

        var query = searchQuery ?? string.Empty;
        var hasQuery = !string.IsNullOrEmpty(query);
        var sb = new System.Text.StringBuilder(logText.Length);
        var lines = logText.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (hasQuery && line.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            if (errorsOnly && !LineHasError(line))
            {
                continue;
            }
            sb.Append(line);
            if (i < lines.Length - 1)
            {
                sb.Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// English keywords match case-insensitively as substrings, so "FAIL" also matches "failed" or
    /// "Failure". The three Korean keywords match ordinally. An empty line never counts as an
    /// error.
    /// </summary>
    private static bool LineHasError(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return false;
        }
        return line.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
            || line.Contains("[ERR]", StringComparison.OrdinalIgnoreCase)
            || line.Contains("EXCEPTION", StringComparison.OrdinalIgnoreCase)
            || line.Contains("FAIL", StringComparison.OrdinalIgnoreCase)
            || line.Contains("REJECTED", StringComparison.OrdinalIgnoreCase)
            || line.Contains("예외", StringComparison.Ordinal)
            || line.Contains("실패", StringComparison.Ordinal)
            || line.Contains("오류", StringComparison.Ordinal);
    }

    /// <summary>
    /// Rows are joined with "\n" when the LogLines filter kept any. Otherwise the mirrored
    /// FilteredText is copied, which is empty in LogLines mode.
    /// </summary>
    private void CopyToClipboard()
    {
        string textToCopy;
        if (_filteredLines is { Count: > 0 })
        {
            textToCopy = string.Join("\n", _filteredLines.Select(l => l.Text));
        }
        else
        {
            textToCopy = FilteredText ?? string.Empty;
        }
        FlowClipboard.TrySetText(textToCopy, 9);
    }
}

/*
 * Implements a type-ahead text box whose suggestion list is a filtered, capped snapshot of
 * ItemsSource. Keystrokes in the templated TextBox are copied into Text and restart a 250 ms
 * timer. When the timer fires, RecomputeSuggestions rebuilds Suggestions and the drop-down opens
 * or closes. Text set from outside is pushed into the TextBox and recomputed at once, and the
 * _suppressTextChanged flag keeps the control's own writes to Text off that path. Arrow keys,
 * Enter, Tab, Escape and list clicks move the highlight or commit an item. A commit sets Text and
 * SelectedItem, closes the list and raises ItemSelected.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// The three parts may be missing from a template; the handlers null-check the part fields and skip
/// whatever work needs an absent part.
/// </summary>
[TemplatePart(Name = PartTextBox, Type = typeof(TextBox))]
[TemplatePart(Name = PartPopup, Type = typeof(Popup))]
[TemplatePart(Name = PartList, Type = typeof(ListBox))]
public class FlowAutocomplete : Control
{
    private const string PartTextBox = "PART_TextBox";
    private const string PartPopup = "PART_Popup";
    private const string PartList = "PART_List";

    private TextBox? _textBox;
    private Popup? _popup;
    private ListBox? _list;
    /// <summary>
    /// True while the control itself writes Text. OnTextChanged then returns at once, so the
    /// TextBox is not rewritten and no immediate recompute or drop-down change happens.
    /// </summary>
    private bool _suppressTextChanged;
    /// <summary>
    /// Restarted on every keystroke, so keys typed 100 ms apart lead to a single recompute, 250 ms
    /// after the last key. Each tick stops the timer, so it fires once per pause.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(FlowAutocomplete),
            new PropertyMetadata(null, OnInputsChanged));

    /// <summary>
    /// Two-way by default so a binding receives typed text; OnTextChanged handles the writes that
    /// come from outside the control.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(FlowAutocomplete),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextChanged));

    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(
            nameof(SelectedItem),
            typeof(object),
            typeof(FlowAutocomplete),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(
            nameof(Placeholder),
            typeof(string),
            typeof(FlowAutocomplete),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty MaxSuggestionsProperty =
        DependencyProperty.Register(
            nameof(MaxSuggestions),
            typeof(int),
            typeof(FlowAutocomplete),
            new PropertyMetadata(8, OnInputsChanged));

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(FlowAutocomplete), new PropertyMetadata(null));

    public static readonly DependencyProperty DisplaySelectorProperty =
        DependencyProperty.Register(
            nameof(DisplaySelector),
            typeof(Func<object, string>),
            typeof(FlowAutocomplete),
            new PropertyMetadata(null, OnInputsChanged));

    // Func<queryText, candidateItem, bool>. When null we match Contains (case-insensitive) on the display string.
    public static readonly DependencyProperty FilterProperty =
        DependencyProperty.Register(
            nameof(Filter),
            typeof(Func<string, object, bool>),
            typeof(FlowAutocomplete),
            new PropertyMetadata(null, OnInputsChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowAutocomplete), new PropertyMetadata(new CornerRadius(4)));

    // Exposed so callers can localize the empty-state row. Default is the resource-backed value.
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(
            nameof(EmptyText),
            typeof(string),
            typeof(FlowAutocomplete),
            new PropertyMetadata(Strings.NoResults));

    /// <summary>
    /// Only RecomputeSuggestions writes Suggestions, through this key. The empty-array default
    /// keeps Suggestions non-null, which the Count reads elsewhere rely on.
    /// </summary>
    private static readonly DependencyPropertyKey SuggestionsPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(Suggestions),
            typeof(IReadOnlyList<object>),
            typeof(FlowAutocomplete),
            new PropertyMetadata(Array.Empty<object>()));

    public static readonly DependencyProperty SuggestionsProperty = SuggestionsPropertyKey.DependencyProperty;

    public static readonly DependencyProperty IsDropDownOpenProperty =
        DependencyProperty.Register(
            nameof(IsDropDownOpen),
            typeof(bool),
            typeof(FlowAutocomplete),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    static FlowAutocomplete()
    {
        // Makes WPF look up the default style keyed by this type, which supplies the PART_
        // elements.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowAutocomplete), new FrameworkPropertyMetadata(typeof(FlowAutocomplete)));
    }

    public FlowAutocomplete()
    {
        _debounce = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _debounce.Tick += OnDebounceTick;
        Unloaded += OnUnloaded;
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public string? Placeholder
    {
        get => (string?)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public int MaxSuggestions
    {
        get => (int)(GetValue(MaxSuggestionsProperty) ?? 8);
        set => SetValue(MaxSuggestionsProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate?)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

    public Func<object, string>? DisplaySelector
    {
        get => (Func<object, string>?)GetValue(DisplaySelectorProperty);
        set => SetValue(DisplaySelectorProperty, value);
    }

    public Func<string, object, bool>? Filter
    {
        get => (Func<string, object, bool>?)GetValue(FilterProperty);
        set => SetValue(FilterProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)(GetValue(CornerRadiusProperty) ?? new CornerRadius(4));
        set => SetValue(CornerRadiusProperty, value);
    }

    public string? EmptyText
    {
        get => (string?)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public IReadOnlyList<object>? Suggestions => (IReadOnlyList<object>?)GetValue(SuggestionsProperty);

    public bool IsDropDownOpen
    {
        get => (bool)(GetValue(IsDropDownOpenProperty) ?? false);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    public event EventHandler<object?>? ItemSelected;

    /// <summary>
    /// Shared by ItemsSource, MaxSuggestions, DisplaySelector and Filter. Any reassignment of these
    /// rebuilds Suggestions at once, without the debounce and without opening the list.
    /// </summary>
    private static void OnInputsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowAutocomplete fa)
        {
            fa.RecomputeSuggestions();
        }
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowAutocomplete fa)
        {
            return;
        }

        // Writes made by the control itself stop here, so typing does not recompute synchronously
        // on every key.
        if (fa._suppressTextChanged)
        {
            return;
        }

        // Copying into the TextBox raises its TextChanged, but OnTextBoxTextChanged sees equal
        // strings and returns, so no debounce starts.
        if (fa._textBox is not null && fa._textBox.Text != (fa.Text ?? string.Empty))
        {
            fa._textBox.Text = fa.Text ?? string.Empty;
        }

        // Recomputes immediately rather than through the timer, since the change did not come from
        // typing.
        fa.RecomputeSuggestions();

        // The list opens only while the user is in the TextBox and something matches, so a value
        // pushed while focus is elsewhere never pops it up.
        if (fa._textBox is not null && fa._textBox.IsKeyboardFocusWithin)
        {
            fa.SetCurrentValue(IsDropDownOpenProperty, fa.Suggestions!.Count > 0);
        }
    }

    /// <summary>
    /// Flushes a pending debounce so Suggestions matches the last typed text, then closes the
    /// drop-down.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_debounce.IsEnabled)
        {
            _debounce.Stop();
            RecomputeSuggestions();
        }

        if (IsDropDownOpen)
        {
            SetCurrentValue(IsDropDownOpenProperty, false);
        }
    }

    /// <summary>
    /// Also called directly by the Enter key. Unlike OnTextChanged, it keeps the list open with
    /// zero matches whenever Text is non-empty. For example, typing "zz" that matches nothing
    /// leaves IsDropDownOpen true with an empty Suggestions, while empty Text with no matches
    /// closes the list.
    /// </summary>
    private void OnDebounceTick(object? sender, EventArgs e)
    {
        _debounce.Stop();
        RecomputeSuggestions();

        if (_textBox is not null && _textBox.IsKeyboardFocusWithin)
        {
            bool hadUserText = !string.IsNullOrEmpty(Text);
            SetCurrentValue(IsDropDownOpenProperty, Suggestions!.Count > 0 || hadUserText);
        }
    }

    /// <summary>
    /// Unhooks handlers from the previous parts before looking up the new ones, so re-templating
    /// neither leaves handlers on discarded elements nor subscribes twice.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (_textBox is not null)
        {
            _textBox.TextChanged -= OnTextBoxTextChanged;
            _textBox.PreviewKeyDown -= OnTextBoxPreviewKeyDown;
            _textBox.LostKeyboardFocus -= OnTextBoxLostFocus;
        }

        if (_list is not null)
        {
            _list.MouseLeftButtonUp -= OnListMouseUp;
        }

        _textBox = GetTemplateChild(PartTextBox) as TextBox;
        _popup = GetTemplateChild(PartPopup) as Popup;
        _list = GetTemplateChild(PartList) as ListBox;

        if (_textBox is not null)
        {
            // Text is copied in before TextChanged is subscribed, so this initial fill does not
            // start the debounce.
            _textBox.Text = Text ?? string.Empty;
            _textBox.TextChanged += OnTextBoxTextChanged;
            _textBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
            _textBox.LostKeyboardFocus += OnTextBoxLostFocus;
        }

        if (_list is not null)
        {
            _list.MouseLeftButtonUp += OnListMouseUp;
        }

        // Recomputes so the newly found list gets its highlight set from the current Suggestions.
        RecomputeSuggestions();
    }

    /// <summary>
    /// Copies typed text into Text with the guard raised, so OnTextChanged neither touches the
    /// TextBox nor recomputes; the recompute is left to the debounce.
    /// </summary>
    private void OnTextBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_textBox is null)
        {
            return;
        }

        string newText = _textBox.Text ?? string.Empty;
        // Equal strings mean the control wrote the TextBox itself, so no debounce is started.
        if (newText == (Text ?? string.Empty))
        {
            return;
        }

        _suppressTextChanged = true;
        try
        {
            Text = newText;
        }
        finally
        {
            _suppressTextChanged = false;
        }

        // Stop followed by Start restarts the full 250 ms interval.
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Uses the preview (tunneling) event so these keys are acted on before the TextBox processes
    /// them.
    /// </summary>
    private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_list is null)
        {
            return;
        }

        switch (e.Key)
        {
            // The arrow keys move the highlight even while the list is closed, then open it if
            // there is anything to show.
            case Key.Down:
                MoveSelection(+1);
                OpenIfSuggestions();
                e.Handled = true;
                break;

            case Key.Up:
                MoveSelection(-1);
                OpenIfSuggestions();
                e.Handled = true;
                break;

            case Key.Enter:
                // A pending debounce is flushed first, so Enter commits a match for the text
                // typed so far rather than the stale highlighted suggestion.
                if (IsDropDownOpen && _debounce.IsEnabled)
                {
                    OnDebounceTick(_debounce, EventArgs.Empty);
                }
                if (IsDropDownOpen && _list.SelectedItem is not null)
                {
                    CommitSelection(_list.SelectedItem);
                    e.Handled = true;
                }
                break;

            // Tab commits any highlighted item and closes the list, but leaves e.Handled false, so
            // focus still moves to the next control.
            case Key.Tab:
                if (IsDropDownOpen)
                {
                    if (_list.SelectedItem is not null)
                    {
                        CommitSelection(_list.SelectedItem);
                    }

                    SetCurrentValue(IsDropDownOpenProperty, false);
                }
                break;

            // Escape is marked handled only when it closed the list; otherwise it keeps routing to
            // enclosing elements.
            case Key.Escape:
                if (IsDropDownOpen)
                {
                    SetCurrentValue(IsDropDownOpenProperty, false);
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Deferred so the check runs after focus has settled. If focus moved somewhere still inside
    /// this control, the list stays open.
    /// </summary>
    private void OnTextBoxLostFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsKeyboardFocusWithin)
            {
                SetCurrentValue(IsDropDownOpenProperty, false);
            }
        }), DispatcherPriority.Input);
    }

    private void OnListMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_list is null)
        {
            return;
        }

        // A click on the list with nothing selected commits nothing and leaves the event
        // unhandled.
        if (_list.SelectedItem is null)
        {
            return;
        }

        CommitSelection(_list.SelectedItem);
        e.Handled = true;
    }

    /// <summary>
    /// Wraps at both ends. With 5 items, index 4 plus 1 gives 5, which wraps to 0. With no
    /// highlight (-1), minus 1 gives -2, which wraps to 4, so Up from nothing lands on the last
    /// item.
    /// </summary>
    private void MoveSelection(int delta)
    {
        if (_list is null)
        {
            return;
        }

        int count = _list.Items.Count;
        if (count == 0)
        {
            _list.SelectedIndex = -1;
            return;
        }

        int index = _list.SelectedIndex + delta;
        if (index < 0)
        {
            index = count - 1;
        }

        if (index >= count)
        {
            index = 0;
        }

        _list.SelectedIndex = index;
        _list.ScrollIntoView(_list.SelectedItem);
    }

    private void OpenIfSuggestions()
    {
        if (Suggestions!.Count > 0)
        {
            IsDropDownOpen = true;
        }
    }

    /// <summary>
    /// The display text uses the same projection as DefaultMatch, so the committed text matches the
    /// string that was searched.
    /// </summary>
    private void CommitSelection(object item)
    {
        string display = GetDisplayText(item);

        // The guard stops OnTextChanged from recomputing and reopening the list. The TextBox write
        // then raises TextChanged, which finds Text already equal and returns.
        _suppressTextChanged = true;
        try
        {
            Text = display;
            if (_textBox is not null)
            {
                _textBox.Text = display;
                // Puts the caret after the committed text so typing continues at its end.
                _textBox.CaretIndex = display.Length;
            }
        }
        finally
        {
            _suppressTextChanged = false;
        }

        // SelectedItem is set only here, after a commit; typing alone neither clears nor changes
        // it.
        SetCurrentValue(SelectedItemProperty, item);
        SetCurrentValue(IsDropDownOpenProperty, false);
        ItemSelected?.Invoke(this, item);
        // Returns focus to the TextBox, which matters after a mouse commit from the list.
        _textBox?.Focus();
    }

    /// <summary>
    /// Builds Suggestions from ItemsSource. Null entries are dropped, a non-empty query filters
    /// through Filter if set and DefaultMatch otherwise, and at most max items are kept, in source
    /// order. For example, MaxSuggestions 8 with query "an" keeps the first 8 items whose display
    /// contains "an" in any case; an empty query keeps the first 8 items unfiltered.
    /// </summary>
    private void RecomputeSuggestions()
    {
        IEnumerable? source = ItemsSource;
        if (source is null)
        {
            // A null source clears Suggestions and leaves the list highlight untouched.
            SetValue(SuggestionsPropertyKey, Array.Empty<object>());
            return;
        }

        string query = Text ?? string.Empty;
        // Clamped so that 0 or a negative MaxSuggestions still yields one suggestion.
        int max = Math.Max(1, MaxSuggestions);
        var filter = Filter;
        var selector = DisplaySelector;

        IEnumerable<object> candidates = source
            .Cast<object>()
            .Where(static o => o is not null);

        if (!string.IsNullOrEmpty(query))
        {
            candidates = filter is not null
                ? candidates.Where(i => filter(query, i))
                : candidates.Where(i => DefaultMatch(query, i, selector));
        }

        // Take stops enumerating the source once max matches are found, and ToArray fixes a
        // snapshot. Later changes inside the source are not seen until the next recompute.
        object[] results = candidates.Take(max).ToArray();
        SetValue(SuggestionsPropertyKey, results);

        if (_list is not null)
        {
            // Highlights the first match so Enter commits it without arrowing; the index is -1
            // when nothing matched.
            _list.SelectedIndex = results.Length > 0 ? 0 : -1;
        }
    }

    /// <summary>
    /// Ordinal, case-insensitive substring test on the display string, so query "ber" matches
    /// "Berlin" and "Amber".
    /// </summary>
    private static bool DefaultMatch(string query, object item, Func<object, string>? selector)
    {
        string display = selector is null ? item.ToString() ?? string.Empty : selector(item);
        return display.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private string GetDisplayText(object item)
    {
        var selector = DisplaySelector;
        return selector is null ? item.ToString() ?? string.Empty : selector(item);
    }
}

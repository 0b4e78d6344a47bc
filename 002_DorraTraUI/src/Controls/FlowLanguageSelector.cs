using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DorraTra.Core.Logging;
using DorraTra.Platform.I18n;

namespace DorraTra.UI.Controls;

/// <summary>
/// Language picker that is a PURE COMPOSITE — a ComboBox wired to
/// <see cref="LanguageService"/> — NOT a templated replacement (deliberately NOT theme-skinned:
/// it keeps the app's ambient ComboBox chrome). <see cref="Deferred"/> picks the batched-save
/// path (persist nothing, just report the choice), <see cref="ShowHint"/> shows the restart
/// note.
/// </summary>
public class FlowLanguageSelector : UserControl
{
    /// <summary>
    /// An empty value collapses the label entirely, along with its right margin.
    /// </summary>
    public static readonly DependencyProperty LabelTextProperty =
        DependencyProperty.Register(nameof(LabelText), typeof(string), typeof(FlowLanguageSelector),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty RestartHintProperty =
        DependencyProperty.Register(nameof(RestartHint), typeof(string), typeof(FlowLanguageSelector),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowHintProperty =
        DependencyProperty.Register(nameof(ShowHint), typeof(bool), typeof(FlowLanguageSelector),
            new PropertyMetadata(false));

    // Default true: the language setting is shared across apps.
    public static readonly DependencyProperty ShowSharedNoteProperty =
        DependencyProperty.Register(nameof(ShowSharedNote), typeof(bool), typeof(FlowLanguageSelector),
            new PropertyMetadata(true));

    // true면 고른 언어를 기록만 하고 저장·적용하지 않는다.
    public static readonly DependencyProperty PreviewOnlyProperty =
        DependencyProperty.Register(nameof(PreviewOnly), typeof(bool), typeof(FlowLanguageSelector),
            new PropertyMetadata(false));

    private readonly ComboBox _combo;
    private readonly TextBlock _hint;
    private readonly TextBlock _sharedNote;

    // Guards the Deferred round-trip: SelectCode() selects an item the user did NOT pick.
    // Without this, that programmatic selection would fire SelectionChanged and report a
    // phantom "user chose this" back to a batched-Save host.
    private bool _syncing;

    public string LabelText
    {
        get => (string)GetValue(LabelTextProperty);
        set => SetValue(LabelTextProperty, value);
    }

    public string RestartHint
    {
        get => (string)GetValue(RestartHintProperty);
        set => SetValue(RestartHintProperty, value);
    }

    public bool ShowHint
    {
        get => (bool)GetValue(ShowHintProperty);
        set => SetValue(ShowHintProperty, value);
    }

    public bool ShowSharedNote
    {
        get => (bool)GetValue(ShowSharedNoteProperty);
        set => SetValue(ShowSharedNoteProperty, value);
    }

    public bool PreviewOnly
    {
        get => (bool)GetValue(PreviewOnlyProperty);
        set => SetValue(PreviewOnlyProperty, value);
    }

    /// <summary>When true, a pick is only reported through <see cref="SelectedCodeChanged"/>
    /// instead of being applied.</summary>
    public bool Deferred { get; set; }

    public FlowLanguageSelector()
    {
        // The label takes its text and its visibility from the same LabelText binding.
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(LabelText)) { Source = this });
        label.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(LabelText))
        {
            Source = this,
            Converter = new EmptyToCollapsedConverter(),
        });

        _combo = new ComboBox { MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
        // The list is read once at construction, so languages added to LanguageService later do
        // not appear.
        foreach (var language in LanguageService.Available)
        {
            var item = new ComboBoxItem { Content = language.Display, Tag = language.Code };
            // Pre-selected before SelectionChanged is attached, so the initial selection neither
            // applies nor reports anything.
            if (language.Code == LanguageService.Current)
                item.IsSelected = true;
            _combo.Items.Add(item);
        }
        // The handler is attached only after the items are filled, which is what keeps the initial
        // fill from triggering a language change.
        _combo.SelectionChanged += OnSelectionChanged;

        _hint = new TextBlock { FontSize = 11, Opacity = 0.6, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _hint.SetBinding(TextBlock.TextProperty, new Binding(nameof(RestartHint)) { Source = this });
        _hint.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(ShowHint))
        {
            Source = this,
            Converter = new BoolToVisibilityConverter(),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(label);
        row.Children.Add(_combo);
        row.Children.Add(_hint);

        // Localized note that the language is shared across apps, shown per ShowSharedNote.
        _sharedNote = new TextBlock { FontSize = 11, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
        // The text comes from the localizer's indexer, not a property here, so it follows language
        // changes through that source.
        _sharedNote.SetBinding(TextBlock.TextProperty, new Binding("[Language_SharedAcrossApps]") { Source = LocalizedStrings.Instance });
        _sharedNote.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _sharedNote.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(ShowSharedNote))
        {
            Source = this,
            Converter = new BoolToVisibilityConverter(),
        });

        var content = new StackPanel { Orientation = Orientation.Vertical };
        content.Children.Add(row);
        content.Children.Add(_sharedNote);

        Content = content;
    }

    /// <summary>The code of the currently highlighted ComboBoxItem, or the current language
    /// when nothing is selected.</summary>
    public string SelectedCode => (_combo.SelectedItem as ComboBoxItem)?.Tag as string
                                  ?? LanguageService.Current;

    /// <summary>Raised only on <see cref="Deferred"/> — carries the user's pick so a host that
    /// batches Save (not an instantly-applied setting) can capture it for later persistence.</summary>
    public event EventHandler<string>? SelectedCodeChanged;

    /// <summary>Picks the ComboBoxItem whose Tag matches <paramref name="code"/> (case-insensitive)
    /// — no-op for an unrecognized code, leaving the current selection untouched.</summary>
    public void SelectCode(string code)
    {
        // The flag is reset in finally so that a throwing handler cannot leave the selector
        // permanently deaf to user picks.
        _syncing = true;
        try
        {
            foreach (var item in _combo.Items)
            {
                if (item is not ComboBoxItem combo) continue;
                if (combo.Tag is not string tag) continue;
                if (string.Equals(tag, code, StringComparison.OrdinalIgnoreCase))
                {
                    // Selecting the item that is already selected raises no SelectionChanged.
                    _combo.SelectedItem = item;
                    break;
                }
            }
        }
        finally { _syncing = false; }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        // Deferred is checked before PreviewOnly and reports even the current language, so a host
        // can see a pick back to the current value.
        if (Deferred)
        {
            if (_combo.SelectedItem is ComboBoxItem { Tag: string code })
                SelectedCodeChanged?.Invoke(this, code);
            return;
        }

        // Re-picking the current language is ignored. The comparison is case-sensitive, unlike
        // SelectCode's.
        if (_combo.SelectedItem is ComboBoxItem { Tag: string code2 } && code2 != LanguageService.Current)
        {
            // 미리 보기 전용이면 선택을 기록만 하고 저장·적용하지 않는다.
            if (PreviewOnly)
            {
                DiagLog.Info("FlowLanguageSelector",
                    $"미리 보기 전용 — {code2} 를 골랐지만 저장·적용하지 않음(지금 {LanguageService.Current})");
                return;
            }
            // Applies and persists immediately; everything above this line is a path that leaves
            // settings untouched.
            LanguageService.Set(code2);
        }
    }

    /// <summary>bool→Visibility for the per-instance ShowHint/ShowSharedNote gates.</summary>
    private sealed class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
            => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Anything other than Visible maps back to false, so Hidden and Collapsed both read as
        /// off.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }

    /// <summary>Empty/null LabelText → Collapsed, so hiding the label also drops its 8px gap to
    /// the ComboBox.</summary>
    private sealed class EmptyToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
            => value is string s && !string.IsNullOrEmpty(s) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

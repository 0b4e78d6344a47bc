using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DorraTra.Core.Logging;
using DorraTra.Platform.I18n;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Display-language + appearance-theme selector with a reusable <see cref="ThemePreference"/> dependency property.
/// </summary>
/// <remarks>
/// <para>
/// Composes the existing <see cref="FlowLanguageSelector"/> with a labelled theme <see cref="ComboBox"/>
/// (<see cref="AppTheme.Dark"/> / <see cref="AppTheme.Light"/> / <see cref="AppTheme.System"/>). Every label is
/// bound to <see cref="LocalizedStrings"/>, and the combo sets <see cref="AutomationProperties.Name"/> from its culture key.
/// </para>
/// <para>
/// The two-way dependency property <see cref="ThemePreference"/> is <b>not</b> persisted by this control on its
/// own — the hosting window listens to <see cref="ThemePreferenceChanged"/> (or binds <c>ThemePreference</c>
/// two-way) and stores it. Applying the theme on selection is gated by <see cref="ApplyImmediately"/>.
/// </para>
/// </remarks>
public class FlowLanguageThemeSection : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Two-way by default so a host binding to ThemePreference receives combo changes without
    /// setting Mode explicitly; the callback only mirrors the new value into the combo.
    /// </summary>
    public static readonly System.Windows.DependencyProperty ThemePreferenceProperty =
        System.Windows.DependencyProperty.Register(
            nameof(ThemePreference),
            typeof(AppTheme),
            typeof(FlowLanguageThemeSection),
            new System.Windows.FrameworkPropertyMetadata(
                AppTheme.System,
                System.Windows.FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                static (d, e) => ((FlowLanguageThemeSection)d).OnThemePreferenceChanged((AppTheme)e.OldValue, (AppTheme)e.NewValue)));

    /// <summary>Raised after the combo's <see cref="SelectionChangedEventArgs"/> has been reflected into <see cref="ThemePreference"/> (and, when enabled, applied).</summary>
    public event System.EventHandler<AppTheme>? ThemePreferenceChanged;

    /// <summary>The currently selected theme preference — dark / light / follow-OS.</summary>
    public AppTheme ThemePreference
    {
        get => (AppTheme)GetValue(ThemePreferenceProperty);
        set => SetValue(ThemePreferenceProperty, value);
    }

    /// <summary>
    /// When <c>true</c>, selecting a theme also calls <see cref="ThemeManager.ApplyTheme"/> immediately so the change is visible without a restart.
    /// Default <c>true</c>.
    /// </summary>
    public bool ApplyImmediately { get; set; } = true;

    public FlowLanguageThemeSection()
    {
        // 2-column Grid: auto label column + star control column; language row first, theme row second.
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto, SharedSizeGroup = null });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

        // --- Language row ---
        var langLabel = MakeLabel("Language");
        System.Windows.Controls.Grid.SetRow(langLabel, 0);
        grid.Children.Add(langLabel);
        var langSelector = new FlowLanguageSelector { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        System.Windows.Controls.Grid.SetRow(langSelector, 0);
        System.Windows.Controls.Grid.SetColumn(langSelector, 1);
        grid.Children.Add(langSelector);

        // --- Theme row ---
        var themeLabel = MakeLabel("Theme");
        themeLabel.Margin = new System.Windows.Thickness(0, 10, 12, 0);
        System.Windows.Controls.Grid.SetRow(themeLabel, 1);
        grid.Children.Add(themeLabel);
        var combo = new System.Windows.Controls.ComboBox
        {
            MinWidth = 140,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 10, 0, 0)
        };
        _themeCombo = combo;
        // Item order fixes the dropdown order; SelectItem matches by Tag, not index, so reordering
        // is safe for selection.
        AddThemeItem(AppTheme.Dark, "Theme_Dark");
        AddThemeItem(AppTheme.Light, "Theme_Light");
        AddThemeItem(AppTheme.System, "Theme_System");
        AutomationPropertiesHelper.BindName(combo, "Theme");
        combo.SelectionChanged += OnComboChanged;
        System.Windows.Controls.Grid.SetRow(combo, 1);
        System.Windows.Controls.Grid.SetColumn(combo, 1);
        grid.Children.Add(combo);

        // The theme row's visibility and margin are driven through this field, so the row is the
        // combo alone; the theme label is toggled separately.
        _themeRow = combo;
        _langLabel = langLabel;
        _langSelector = langSelector;
        _themeLabel = themeLabel;

        Content = grid;

        // Prime _themeCombo selection from the persisted preference so the first paint is correct.
        var initial = ThemeManager.Current?.CurrentPreference ?? AppTheme.Dark;
        // Guard is raised so the combo's SelectionChanged during priming neither applies a theme
        // nor raises ThemePreferenceChanged for a value that was not chosen by the user.
        _syncing = true;
        try
        {
            // SetCurrentValue keeps any binding the host later places on ThemePreference; a plain
            // SetValue here would be overwritten by, or replace, a local value.
            SetCurrentValue(ThemePreferenceProperty, initial);
            SelectItem(initial);
        }
        finally
        {
            _syncing = false;
        }
    }

    private readonly System.Windows.Controls.ComboBox _themeCombo;
    private readonly System.Windows.FrameworkElement _themeRow;
    private readonly System.Windows.Controls.TextBlock _langLabel;
    private readonly FlowLanguageSelector _langSelector;
    private readonly System.Windows.Controls.TextBlock _themeLabel;
    private bool _syncing;

    /// <summary>Visibility of the theme row (label + combo) in one go. Default <c>true</c>.</summary>
    public bool ShowTheme
    {
        get => (bool)GetValue(ShowThemeProperty);
        set => SetValue(ShowThemeProperty, value);
    }

    /// <summary>Visibility of the language row (label + selector) in one go. Default <c>true</c>.</summary>
    public bool ShowLanguage
    {
        get => (bool)GetValue(ShowLanguageProperty);
        set => SetValue(ShowLanguageProperty, value);
    }

    /// <summary>Show the "언어"/"테마" row labels next to their controls. Default <c>true</c>; set <c>false</c> when the host renders a labelless control strip.</summary>
    public bool ShowLabels
    {
        get => (bool)GetValue(ShowLabelsProperty);
        set => SetValue(ShowLabelsProperty, value);
    }

    // Three DPs with PropertyChanged callbacks drive one UpdateRows that owns every row's visibility and margins.
    public static readonly System.Windows.DependencyProperty ShowThemeProperty =
        System.Windows.DependencyProperty.Register(nameof(ShowTheme), typeof(bool), typeof(FlowLanguageThemeSection),
            new System.Windows.PropertyMetadata(true, (d, _) => ((FlowLanguageThemeSection)d).UpdateRows()));

    public static readonly System.Windows.DependencyProperty ShowLanguageProperty =
        System.Windows.DependencyProperty.Register(nameof(ShowLanguage), typeof(bool), typeof(FlowLanguageThemeSection),
            new System.Windows.PropertyMetadata(true, (d, _) => ((FlowLanguageThemeSection)d).UpdateRows()));

    public static readonly System.Windows.DependencyProperty ShowLabelsProperty =
        System.Windows.DependencyProperty.Register(nameof(ShowLabels), typeof(bool), typeof(FlowLanguageThemeSection),
            new System.Windows.PropertyMetadata(true, (d, _) => ((FlowLanguageThemeSection)d).UpdateRows()));

    /// <summary>
    /// Single source of truth for the rows' visibility whenever ShowLanguage / ShowTheme / ShowLabels change.
    /// </summary>
    private void UpdateRows()
    {
        var showLang  = ShowLanguage;
        var showTheme = ShowTheme;
        var showLabel = ShowLabels;
        // A label is shown only when both its row and ShowLabels are on, so hiding a row always
        // hides its label too.
        _langLabel.Visibility = showLang && showLabel ? Visibility.Visible : Visibility.Collapsed;
        _langSelector.Visibility = showLang ? Visibility.Visible : Visibility.Collapsed;
        _themeRow.Visibility = showTheme ? Visibility.Visible : Visibility.Collapsed;
        _themeLabel.Visibility = showTheme && showLabel ? Visibility.Visible : Visibility.Collapsed;
        // Drop the top gap of the theme row when the language row above it is hidden.
        _themeRow.Margin = new Thickness(0, showLang ? 10 : 0, 0, 0);
        _themeLabel.Margin = new Thickness(0, showLang ? 10 : 0, 12, 0);
    }

    /// <summary>Forwarded <see cref="FlowLanguageSelector.PreviewOnly"/> for the embedded language picker.</summary>
    public bool LanguagePreviewOnly
    {
        get => _langSelector.PreviewOnly;
        set => _langSelector.PreviewOnly = value;
    }

    /// <summary>Forwarded <see cref="FlowLanguageSelector.Deferred"/> for the embedded language picker.</summary>
    public bool LanguageDeferred
    {
        get => _langSelector.Deferred;
        set => _langSelector.Deferred = value;
    }

    /// <summary>The embedded reusable language picker.</summary>
    public FlowLanguageSelector LanguageSelector => _langSelector;

    /// <summary>
    /// Theme choice as the persisted string token, handy for a hosting dialog that stores it on Save.
    /// Converts via <see cref="ThemeManager.ToPreferenceString"/>.
    /// </summary>
    public string ThemePreferenceText
    {
        get => ThemeManager.ToPreferenceString(ThemePreference);
        // Unparseable text falls back to Dark rather than the property default of System.
        set => ThemePreference = ThemeManager.ParsePreference(value, AppTheme.Dark);
    }

    private void AddThemeItem(AppTheme theme, string key)
    {
        var item = new System.Windows.Controls.ComboBoxItem { Tag = theme };
        item.SetBinding(System.Windows.Controls.ContentControl.ContentProperty,
            new System.Windows.Data.Binding($"[{key}]") { Source = LocalizedStrings.Instance });
        _themeCombo.Items.Add(item);
    }

    /// <summary>
    /// An unmatched theme leaves the current selection unchanged.
    /// </summary>
    private void SelectItem(AppTheme theme)
    {
        foreach (var item in _themeCombo.Items)
        {
            if (item is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag is AppTheme a && a == theme)
            {
                _themeCombo.SelectedItem = cbi;
                return;
            }
        }
    }

    private void OnThemePreferenceChanged(AppTheme oldValue, AppTheme newValue)
    {
        // Skips the echo when the change came from the combo or from priming, which would
        // otherwise loop back into SelectItem.
        if (_syncing) return;
        _syncing = true;
        try { SelectItem(newValue); }
        finally { _syncing = false; }
    }

    private void OnComboChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        // Ignores a cleared selection or an item without an AppTheme tag.
        if (_themeCombo.SelectedItem is not System.Windows.Controls.ComboBoxItem cbi || cbi.Tag is not AppTheme sel) return;

        _syncing = true;
        // Guarded so OnThemePreferenceChanged does not reselect the item that just raised this
        // event.
        try { SetCurrentValue(ThemePreferenceProperty, sel); }
        finally { _syncing = false; }

        // A live preview failure must not stop the ThemePreferenceChanged handler the hosting window depends on.
        if (ApplyImmediately)
        {
            try { ThemeManager.Current?.ApplyTheme(sel); }
            catch (Exception ex) { DiagLog.Warn(nameof(FlowLanguageThemeSection), $"테마 적용 실패: {ex.Message}"); }
        }

        if (ThemePreferenceChanged is null)
        {
            DiagLog.Info(nameof(FlowLanguageThemeSection), $"테마 {sel} — 저장할 구독자가 없습니다(앱이 ThemePreferenceChanged 또는 TwoWay 바인딩으로 저장해야 다음 실행에 남는다).");
        }
        // A throwing subscriber is logged and swallowed so the selection is not rolled back and
        // the combo stays usable.
        try { ThemePreferenceChanged?.Invoke(this, sel); }
        catch (Exception ex) { DiagLog.Warn(nameof(FlowLanguageThemeSection), $"저장 처리기 예외: {ex.Message}"); }
    }

    private static System.Windows.Controls.TextBlock MakeLabel(string key)
    {
        var t = new System.Windows.Controls.TextBlock
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 12, 0)
        };
        t.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding($"[{key}]") { Source = LocalizedStrings.Instance });
        // Resource references, not static lookups, so the label recolours when the theme
        // dictionary is swapped.
        t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimaryBrush");
        t.SetResourceReference(System.Windows.Controls.TextBlock.FontSizeProperty, "FontSizeBase");
        return t;
    }

    /// <summary>Bridges <see cref="AutomationProperties.NameProperty"/> + <see cref="LocalizedStrings"/> into a single bind helper.</summary>
    private static class AutomationPropertiesHelper
    {
        public static void BindName(System.Windows.FrameworkElement fe, string key)
        {
            fe.SetBinding(AutomationProperties.NameProperty,
                new System.Windows.Data.Binding($"[{key}]") { Source = LocalizedStrings.Instance });
        }
    }
}

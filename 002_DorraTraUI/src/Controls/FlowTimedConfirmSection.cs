/*
 * Builds a WPF settings panel for the timed-confirmation feature: a profile picker (attended or
 * unattended), default seconds, default choice, a pause-on-activity flag and per-kind overrides in
 * an expander. Refresh pulls data from the working copy or a fresh Load, selects the profile by
 * the profile combo and pushes values into the controls while _syncing mutes their handlers. User
 * edits go from those handlers into Save, which changes the working copy in deferred mode or
 * writes at once through TimedConfirmSettings.Update, then calls Refresh again. In deferred mode
 * _savedJson is the baseline that IsDirty and Commit diff against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DorraTra.Platform.Settings;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// 입력 확인 타이머 설정 섹션 (프로필 · 초 · 선택 · 종류별 규칙). 자체 보더 없이
/// 본문 StackPanel 하나를 Content로 쓴다. 값은 TimedConfirmSettings에서 읽고 쓴다.
/// </summary>
public class FlowTimedConfirmSection : UserControl
{
    /// <summary>초 프리셋. 0=닫힘. 목록에 없는 값은 SelectSeconds가 항목을 추가해 보여 준다.</summary>
    internal static readonly int[] Presets = { 0, 5, 10, 15, 30, 60, 120, 300, 600 };

    private readonly ComboBox _profileCombo;
    private readonly ComboBox _secondsCombo;
    private readonly ComboBox _choiceCombo;
    private readonly FlowCheckBox _pauseCheck;
    /// <summary>
    /// One entry per kind: its seconds combo and its choice combo. Refresh fills them,
    /// OnKindChanged reads them and the test handles expose them.
    /// </summary>
    private readonly Dictionary<TimedConfirmKind, (ComboBox Seconds, ComboBox Choice)> _kindRows = new();
    private readonly TextBlock _riskWarning;
    private readonly TextBlock _status;
    private bool _syncing;          // 초기화/새로고침 SelectionChanged 자기참조 루프 방지 플래그
    /// <summary>
    /// Non-null means deferred mode: every edit lands in this in-memory copy, and nothing reaches
    /// storage until Commit.
    /// </summary>
    private TimedConfirmSettingsData? _working;
    /// <summary>
    /// Serialized snapshot of _working at the last Load, Revert or successful Commit. IsDirty
    /// compares against it, and Commit rebuilds the "before" side of its diff from it.
    /// </summary>
    private string _savedJson = "";

    public FlowTimedConfirmSection()
    {
        var stack = new StackPanel();

        stack.Children.Add(Text(TimedConfirmStrings.SectionDesc, "TextSecondaryBrush",
            "FontSizeSM", new Thickness(0, 0, 0, 10)));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Tag true marks the unattended item at index 1, and EditingUnattended relies on that
        // index.
        _profileCombo = Combo(220);
        _profileCombo.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.ProfileAttended, Tag = false });
        _profileCombo.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.ProfileUnattended, Tag = true });
        AddRow(grid, 0, TimedConfirmStrings.Profile, _profileCombo);

        _secondsCombo = Combo(160);
        foreach (var s in Presets)
            _secondsCombo.Items.Add(SecondsItem(s));
        AddRow(grid, 1, TimedConfirmStrings.Seconds, _secondsCombo);

        _choiceCombo = Combo(160);
        _choiceCombo.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.ChooseNo, Tag = TimedConfirmChoice.No });
        _choiceCombo.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.ChooseYes, Tag = TimedConfirmChoice.Yes });
        AddRow(grid, 2, TimedConfirmStrings.Choice, _choiceCombo);

        stack.Children.Add(grid);
        // This "current profile" line is built once from IsUnattendedNow, and Refresh never
        // updates it.
        stack.Children.Add(Text(
            TimedConfirmStrings.F(TimedConfirmStrings.ProfileNowFormat,
                TimedConfirmSettings.IsUnattendedNow
                    ? TimedConfirmStrings.ProfileUnattended
                    : TimedConfirmStrings.ProfileAttended),
            "TextSecondaryBrush", "FontSizeSM", new Thickness(0, 6, 0, 0)));

        _pauseCheck = new FlowCheckBox { Content = TimedConfirmStrings.Pause, Margin = new Thickness(0, 10, 0, 0) };
        stack.Children.Add(_pauseCheck);

        var kindGrid = new Grid { Margin = new Thickness(0, 8, 0, 4) };
        kindGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kindGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        kindGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var row = 0;
        foreach (var kind in TimedConfirmSettings.AllKinds)
        {
            kindGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Text(KindName(kind), "TextPrimaryBrush", "FontSizeBase",
                new Thickness(0, row == 0 ? 0 : 8, 12, 0));
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(label, row);
            kindGrid.Children.Add(label);

            var kindSeconds = Combo(150);
            kindSeconds.Margin = new Thickness(0, row == 0 ? 0 : 8, 8, 0);
            // Index 0 is the inherit item with a null Tag, so SelectedSeconds returns null for it.
            // Refresh selects index 0 when the rule has no seconds, so the preset items must come
            // after it.
            kindSeconds.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.Inherit, Tag = null });
            foreach (var s in Presets)
                kindSeconds.Items.Add(SecondsItem(s));
            Grid.SetRow(kindSeconds, row);
            Grid.SetColumn(kindSeconds, 1);
            kindGrid.Children.Add(kindSeconds);

            var kindChoice = Combo(150);
            kindChoice.Margin = new Thickness(0, row == 0 ? 0 : 8, 0, 0);
            kindChoice.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.Inherit, Tag = null });
            kindChoice.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.ChooseNo, Tag = TimedConfirmChoice.No });
            kindChoice.Items.Add(new ComboBoxItem { Content = TimedConfirmStrings.ChooseYes, Tag = TimedConfirmChoice.Yes });
            Grid.SetRow(kindChoice, row);
            Grid.SetColumn(kindChoice, 2);
            kindGrid.Children.Add(kindChoice);

            // Screen readers get the kind name joined with the column label, because each combo
            // has no visible label of its own.
            AutomationProperties.SetName(kindSeconds, KindName(kind) + " — " + TimedConfirmStrings.Seconds);
            AutomationProperties.SetName(kindChoice, KindName(kind) + " — " + TimedConfirmStrings.Choice);
            var captured = kind;
            kindSeconds.SelectionChanged += (_, _) => OnKindChanged(captured);
            kindChoice.SelectionChanged += (_, _) => OnKindChanged(captured);
            _kindRows[kind] = (kindSeconds, kindChoice);
            row++;
        }
        // The per-kind rows are placed in an expander under the main settings.
        stack.Children.Add(new FlowExpander { Header = TimedConfirmStrings.Kinds, Content = kindGrid, Margin = new Thickness(0, 10, 0, 0) });

        _riskWarning = Text(TimedConfirmStrings.RiskyWarning, "StatusErrorBrush", "FontSizeSM", new Thickness(0, 8, 0, 0));
        FlowIconText.Apply(_riskWarning, FlowStatusKind.Warning, TimedConfirmStrings.RiskyWarning);
        // The warning starts hidden, and only UpdateRiskWarning shows it.
        _riskWarning.Visibility = Visibility.Collapsed;
        stack.Children.Add(_riskWarning);

        stack.Children.Add(Text(TimedConfirmStrings.UacNote, "TextSecondaryBrush", "FontSizeSM", new Thickness(0, 8, 0, 0)));

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var resetButton = new FlowButton { Content = TimedConfirmStrings.ResetDefaults, Variant = FlowButtonVariant.Ghost };
        // Only the profile currently shown is reset, through Save, so in deferred mode this
        // touches just the working copy and raises Changed.
        resetButton.Click += (_, _) =>
        {
            var def = EditingUnattended ? TimedConfirmSettings.DefaultUnattended() : TimedConfirmSettings.DefaultAttended();
            Save(p =>
            {
                p.Seconds = def.Seconds;
                p.Choice = def.Choice;
                p.PauseOnActivity = def.PauseOnActivity;
                p.Kinds = def.Kinds;
            });
        };
        footer.Children.Add(resetButton);
        // The text is always the save-failed message; Save only toggles its visibility.
        _status = Text(TimedConfirmStrings.SaveFailed, "StatusErrorBrush", "FontSizeSM", new Thickness(12, 0, 0, 0));
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Visibility = Visibility.Collapsed;
        footer.Children.Add(_status);
        stack.Children.Add(footer);

        Content = stack;

        // The profile is selected before the handler below is attached, so this assignment does
        // not trigger Refresh. The final Refresh call fills the controls instead.
        _profileCombo.SelectedIndex = TimedConfirmSettings.IsUnattendedNow ? 1 : 0;
        // Switching profiles saves nothing; it only reloads the controls for the other profile.
        _profileCombo.SelectionChanged += (_, _) => Refresh();
        _secondsCombo.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            var value = SelectedSeconds(_secondsCombo);
            // A null value means no item is selected, and then nothing is saved.
            if (value is { } s) Save(p => p.Seconds = s);
        };
        _choiceCombo.SelectionChanged += (_, _) =>
        {
            if (_syncing) return;
            var value = SelectedChoice(_choiceCombo);
            if (value is { } c) Save(p => p.Choice = c);
        };
        // Click comes only from user interaction; Refresh sets IsChecked in code, which does not
        // raise it.
        _pauseCheck.Click += (_, _) =>
        {
            if (_syncing) return;
            var value = _pauseCheck.IsChecked == true;
            Save(p => p.PauseOnActivity = value);
        };

        Refresh();
    }

    /// <summary>false = 즉시 저장. true = 작업 사본을 편집하고 Commit/Revert를 기다린다.</summary>
    public bool Deferred
    {
        get => _working is not null;
        set
        {
            // Setting the same value again does nothing, so turning deferred mode on twice does
            // not reload and throw away pending edits.
            if (value == Deferred) return;
            if (value)
            {
                // Entering deferred mode loads the stored data as the working copy and takes its
                // snapshot as the baseline.
                _working = TimedConfirmSettings.Load();
                _savedJson = Json(_working);
            }
            else
            {
                // Leaving deferred mode drops any uncommitted working edits without saving them.
                _working = null;
            }
            Refresh();
        }
    }
    /// <summary>Deferred 상태에서 작업 사본이 바뀌었을 때 발생한다.</summary>
    public event EventHandler? Changed;

    /// <summary>Deferred가 아니면 항상 false. 작업 사본이 마지막 기준선과 다른지 알려 준다.</summary>
    public bool IsDirty => _working is not null
        && !string.Equals(Json(_working), _savedJson, StringComparison.Ordinal);

    /// <summary>Deferred 작업 사본을 기준선 스냅샷과 비교해, 사용자가 실제로 바꾼 필드만
    /// 최신 원본에 합쳐 저장한다. 저장에 실패하면 InvalidOperationException을 던진다.</summary>
    public void Commit()
    {
        if (_working is null) return;

        // Both sides of the diff are fresh copies, `now` from the working data and `was` from the
        // baseline JSON. Update then merges them into the latest stored data, so fields changed
        // elsewhere since the baseline survive. Example: baseline Seconds 10, user picks 30,
        // storage meanwhile has Choice Yes; the result is Seconds 30 with Choice Yes.
        var now = CloneData(_working);
        var was = System.Text.Json.JsonSerializer.Deserialize<TimedConfirmSettingsData>(_savedJson)
            ?? new TimedConfirmSettingsData();
        var ok = TimedConfirmSettings.Update(d =>
        {
            MergeChanged(was.Attended, now.Attended, d.Attended);
            MergeChanged(was.Unattended, now.Unattended, d.Unattended);
        });
        // On failure the baseline is left as it was, so IsDirty stays true and Commit can be
        // retried.
        if (!ok)
            throw new InvalidOperationException(TimedConfirmStrings.SaveFailed);
        // The baseline now matches the working copy, so IsDirty turns false until the next edit.
        _savedJson = Json(_working);
        // _working은 그대로 둔다 — 사용자는 같은 화면에서 계속 조정할 수 있다.
    }

    /// <summary>was→now 차이가 난 필드만 target에 덮어쓴다(Seconds/Choice/PauseOnActivity
    /// 개별 + Kinds는 키 단위). 바뀌지 않은 필드는 target에 이미 들어있는 값을
    /// 그대로 둔다.</summary>
    internal static void MergeChanged(TimedConfirmProfile was, TimedConfirmProfile now, TimedConfirmProfile target)
    {
        // Each scalar is copied only when the user changed it. A value that was equal in was and
        // now keeps whatever the target already holds.
        if (was.Seconds != now.Seconds) target.Seconds = now.Seconds;
        if (was.Choice != now.Choice) target.Choice = now.Choice;
        if (was.PauseOnActivity != now.PauseOnActivity) target.PauseOnActivity = now.PauseOnActivity;

        // Keys from both sides are joined case-insensitively, so a rule removed in `now` is still
        // visited. Example: was has "delete" and now has no such key, so nowRule is null, the rule
        // counts as changed, and any matching target key is removed without a replacement.
        var allKeys = new HashSet<string>(was.Kinds.Keys, StringComparer.OrdinalIgnoreCase);
        allKeys.UnionWith(now.Kinds.Keys);
        foreach (var key in allKeys)
        {
            was.Kinds.TryGetValue(key, out var wasRule);
            now.Kinds.TryGetValue(key, out var nowRule);
            // Lifted nullable equality treats two missing values as equal, so a rule is skipped
            // only when both Seconds and Choice match.
            if (wasRule?.Seconds == nowRule?.Seconds && wasRule?.Choice == nowRule?.Choice) continue;
            // target에는 대소문자만 다른 같은 키가 들어있을 수 있다.
            var targetKey = target.Kinds.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
            if (targetKey is not null)
                target.Kinds.Remove(targetKey);
            // A new rule object is written so that target never shares an instance with the
            // working copy.
            if (nowRule is not null)
                target.Kinds[key] = new TimedConfirmRule
                {
                    Seconds = nowRule.Seconds,
                    Choice = nowRule.Choice,
                };
        }
    }

    /// <summary>Deferred 작업 사본을 원본(=디스크)으로 되돌린다.
    /// Deferred가 아니면 no-op.</summary>
    public void Revert()
    {
        // Pending edits are thrown away: the working copy and the baseline are reloaded from
        // storage. Changed is not raised here.
        if (_working is null) return;
        _working = TimedConfirmSettings.Load();
        _savedJson = Json(_working);
        Refresh();
    }

    /// <summary>
    /// Serializes the data; the same form is used for the baseline snapshot and for the IsDirty
    /// comparison.
    /// </summary>
    private static string Json(TimedConfirmSettingsData d) => System.Text.Json.JsonSerializer.Serialize(d);
    /// <summary>
    /// Makes a deep copy by a JSON round trip; if deserializing yields null, an empty data object
    /// is used instead.
    /// </summary>
    private static TimedConfirmSettingsData CloneData(TimedConfirmSettingsData d)
        => System.Text.Json.JsonSerializer.Deserialize<TimedConfirmSettingsData>(Json(d)) ?? new TimedConfirmSettingsData();

    public bool EditingUnattended
    {
        // Index 1 is the unattended item. Setting a different value changes the selection, which
        // runs Refresh through the SelectionChanged handler.
        get => _profileCombo.SelectedIndex == 1;
        set
        {
            _profileCombo.SelectedIndex = value ? 1 : 0;
        }
    }

    public void FillDefaults()
    {
        // Works only in deferred mode. It replaces both profiles with their defaults in the
        // working copy, and nothing is stored until Commit.
        if (_working is null) return;
        _working.Attended = TimedConfirmSettings.DefaultAttended();
        _working.Unattended = TimedConfirmSettings.DefaultUnattended();
        Refresh();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Refresh()
    {
        // In immediate mode every call reloads from storage, so the controls show what was
        // actually saved.
        var data = _working ?? TimedConfirmSettings.Load();
        var profile = EditingUnattended ? data.Unattended : data.Attended;
        // The flag keeps the selection changes made in code from reaching Save and looping back
        // into Refresh. The finally block clears it even if filling the controls throws.
        _syncing = true;
        try
        {
            SelectSeconds(_secondsCombo, profile.Seconds);
            SelectTag(_choiceCombo, profile.Choice);
            _pauseCheck.IsChecked = profile.PauseOnActivity;
            foreach (var (kind, (secondsCombo, choiceCombo)) in _kindRows)
            {
                // A missing rule, or a null field in a rule, puts that combo back on its inherit
                // item at index 0.
                profile.Kinds.TryGetValue(TimedConfirmSettings.KindKey(kind), out var rule);
                if (rule?.Seconds is { } sec) SelectSeconds(secondsCombo, sec);
                else secondsCombo.SelectedIndex = 0;
                if (rule?.Choice is { } ch) SelectTag(choiceCombo, ch);
                else choiceCombo.SelectedIndex = 0;
            }
        }
        finally { _syncing = false; }
        UpdateRiskWarning(profile);
    }

    private void OnKindChanged(TimedConfirmKind kind)
    {
        if (_syncing) return;
        var (secondsCombo, choiceCombo) = _kindRows[kind];
        var seconds = SelectedSeconds(secondsCombo);
        var choice = SelectedChoice(choiceCombo);
        var key = TimedConfirmSettings.KindKey(kind);
        Save(p =>
        {
            // When both combos are on inherit, the key is removed so no empty rule is left behind.
            // Otherwise a half-inherited rule is stored, such as 30 seconds with Choice null.
            if (seconds is null && choice is null) p.Kinds.Remove(key);
            else p.Kinds[key] = new TimedConfirmRule { Seconds = seconds, Choice = choice };
        });
    }

    /// <summary>Deferred면 작업 사본만 고치고 디스크는 건드리지 않는다 —
    /// Commit을 기다린다. 아니면 TimedConfirmSettings.Update로 저장한다.</summary>
    private void Save(Action<TimedConfirmProfile> change)
    {
        // The profile is read once, so the lambda passed to Update changes the profile that was on
        // screen when the edit happened.
        var attended = EditingUnattended;
        if (_working is not null)
        {
            change(attended ? _working.Unattended : _working.Attended);
            Refresh();
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Update passes the latest stored data to the callback, so only the chosen profile is
        // changed in place.
        var ok = TimedConfirmSettings.Update(d => change(attended ? d.Unattended : d.Attended));
        _status.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;   // 성공 시 숨김, 실패 시 오류 문구
        Refresh();
    }

    private void UpdateRiskWarning(TimedConfirmProfile p)
    {
        // The warning looks at the Delete rule only: its choice must be Yes, with the rule's
        // seconds or else the profile's seconds above zero. Example: rule Choice Yes, Seconds
        // null, profile Seconds 15, so the warning shows. With no Delete rule, choice is null and
        // the warning stays hidden.
        p.Kinds.TryGetValue(TimedConfirmSettings.KindKey(TimedConfirmKind.Delete), out var rule);
        var effectiveChoice = rule?.Choice;
        var effectiveSeconds = rule?.Seconds ?? p.Seconds;
        var show = effectiveChoice == TimedConfirmChoice.Yes && effectiveSeconds > 0;
        _riskWarning.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- 테스트용 내부 핸들 ----
    internal bool RiskWarningVisible => _riskWarning.Visibility == Visibility.Visible;
    internal ComboBox SecondsComboForTest => _secondsCombo;
    internal ComboBox ChoiceComboForTest => _choiceCombo;
    internal (ComboBox, ComboBox) KindRowForTest(TimedConfirmKind k) => _kindRows[k];

    /// <summary>
    /// Restart and Shutdown share one label, and any kind not listed falls back to the general
    /// label.
    /// </summary>
    internal static string KindName(TimedConfirmKind kind) => kind switch
    {
        TimedConfirmKind.Elevation => TimedConfirmStrings.KindElevation,
        TimedConfirmKind.Install => TimedConfirmStrings.KindInstall,
        TimedConfirmKind.Restart or TimedConfirmKind.Shutdown => TimedConfirmStrings.KindRestartShutdown,
        TimedConfirmKind.Update => TimedConfirmStrings.KindUpdate,
        TimedConfirmKind.Delete => TimedConfirmStrings.KindDelete,
        _ => TimedConfirmStrings.KindGeneral,
    };

    /// <summary>
    /// Zero or negative means off. Example: 120 becomes the minutes format with 2, while 90 stays
    /// in the seconds format with 90.
    /// </summary>
    internal static string SecondsLabel(int s)
    {
        if (s <= 0) return TimedConfirmStrings.Off;
        // 60초 이상이고 60으로 나누어떨어지면 "n분"으로 표시한다.
        if (s >= 60 && s % 60 == 0)
            return TimedConfirmStrings.F(TimedConfirmStrings.MinutesFormat, s / 60);
        return TimedConfirmStrings.F(TimedConfirmStrings.SecondsFormat, s);
    }

    /// <summary>
    /// The int in Tag is what SelectSeconds matches on and what SelectedSeconds returns.
    /// </summary>
    private static ComboBoxItem SecondsItem(int s) => new() { Content = SecondsLabel(s), Tag = s };

    /// <summary>
    /// If no preset matches, an item for the value is appended and selected. Example: 45 gets its
    /// own item at the end, and it stays in the combo. The inherit item's null Tag never matches.
    /// </summary>
    private static void SelectSeconds(ComboBox combo, int s)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
            if (item.Tag is int tag && tag == s) { combo.SelectedItem = item; return; }
        var custom = SecondsItem(s);
        combo.Items.Add(custom);
        combo.SelectedItem = custom;
    }

    /// <summary>
    /// If no item carries the choice, the current selection is left as it was.
    /// </summary>
    private static void SelectTag(ComboBox combo, TimedConfirmChoice c)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
            if (item.Tag is TimedConfirmChoice tag && tag == c) { combo.SelectedItem = item; return; }
    }

    /// <summary>
    /// Returns null for the inherit item (null Tag) and when nothing is selected.
    /// </summary>
    private static int? SelectedSeconds(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as int?;

    private static TimedConfirmChoice? SelectedChoice(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as TimedConfirmChoice?;

    private static FlowComboBox Combo(double minWidth) =>
        new() { MinWidth = minWidth, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// The label goes in column 0 and the editor in column 1. Rows after the first get an 8-unit
    /// top gap, and the label also becomes the editor's automation name.
    /// </summary>
    private static void AddRow(Grid grid, int row, string label, FrameworkElement editor)
    {
        var name = Text(label, "TextPrimaryBrush", "FontSizeBase", new Thickness(0, row == 0 ? 0 : 8, 12, 0));
        name.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(name, row);
        grid.Children.Add(name);
        editor.Margin = new Thickness(0, row == 0 ? 0 : 8, 0, 0);
        AutomationProperties.SetName(editor, label);
        Grid.SetRow(editor, row);
        Grid.SetColumn(editor, 1);
        grid.Children.Add(editor);
    }

    /// <summary>
    /// Brush and font size are resource references, so a theme or resource change updates the text
    /// without rebuilding it.
    /// </summary>
    private static TextBlock Text(string text, string brush, string size, Thickness margin)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = margin };
        tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        tb.SetResourceReference(TextBlock.FontSizeProperty, size);
        return tb;
    }
}

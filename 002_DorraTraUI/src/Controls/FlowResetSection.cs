/*
 * Builds the reset section's content as one vertical stack. The stack holds a layout-reset row, a
 * settings row with "reset all" and "reset this page" buttons, its description and a kept-items
 * note, and a status line. Hosts assign the reset delegates, page name and kept extra through
 * properties. Each setter calls UpdateRows, which rebuilds visibility and text from those fields.
 * Clicks go through FlowResetActions, which asks for confirmation and runs the reset. Report then
 * shows the outcome, and a settings reset that actually ran raises SettingsResetCompleted.
 */
using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Logging;
using DorraTra.Platform;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>누르면 확인을 한 번 거쳐 바꾸는 행을 모은 공용 본문.</summary>
public class FlowResetSection : UserControl
{
    private readonly FlowButton _layoutButton;
    private readonly FlowButton _settingsButton;
    private readonly FlowButton _pageButton;
    private readonly TextBlock _settingsDesc;
    private readonly TextBlock _kept;
    private readonly TextBlock _status;
    private readonly StackPanel _settingsRow;
    /// <summary>
    /// A null delegate means the matching button is hidden and its click does nothing.
    /// </summary>
    private Func<FlowResetOutcome>? _settingsReset;
    private Func<FlowResetOutcome>? _pageReset;
    private string? _pageName;
    private string? _keptExtra;

    public FlowResetSection()
    {
        var stack = new StackPanel();

        _layoutButton = new FlowButton
        {
            Content = ResetStrings.RD_LayoutButton,
            Icon = FlowIcons.Layout,
            Variant = FlowButtonVariant.Secondary,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The owner window is looked up at click time, and the Restart override is handed on so a
        // host can replace the default app restart.
        _layoutButton.Click += (_, _) => Report(FlowResetActions.ResetLayout(Window.GetWindow(this), Restart), ResetStrings.RD_LayoutDone);
        stack.Children.Add(Row(_layoutButton, Text(ResetStrings.RD_LayoutDesc, "TextSecondaryBrush")));

        _settingsButton = new FlowButton
        {
            Content = ResetStrings.RD_SettingsButton,
            Icon = FlowIcons.Undo,
            Variant = FlowButtonVariant.DangerSoft,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The property is read inside the lambda, so a delegate assigned after construction is
        // still used.
        _settingsButton.Click += (_, _) => RunSettings(SettingsReset);

        _pageButton = new FlowButton
        {
            Variant = FlowButtonVariant.Ghost,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // PageName is passed as the scope, so the confirmation text names that page instead of the
        // all-settings wording.
        _pageButton.Click += (_, _) => RunSettings(PageReset, PageName);

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(_settingsButton);
        actions.Children.Add(_pageButton);

        _settingsDesc = Text(ResetStrings.RD_SettingsDesc, "TextSecondaryBrush");
        _settingsRow = Row(actions, _settingsDesc);
        _settingsRow.Margin = new Thickness(0, 12, 0, 0);
        _kept = Text(ResetStrings.RD_KeptNote, "TextSecondaryBrush");
        _kept.Margin = new Thickness(0, 4, 0, 0);
        _settingsRow.Children.Add(_kept);
        stack.Children.Add(_settingsRow);

        _status = Text("", "TextPrimaryBrush");
        _status.Margin = new Thickness(0, 10, 0, 0);
        _status.Visibility = Visibility.Collapsed;
        stack.Children.Add(_status);

        Content = stack;
        // This must run last, after every field is created, because UpdateRows touches all of
        // them. With no delegates set, the whole settings row starts collapsed.
        UpdateRows();
    }

    /// <summary>전부 되돌리기 동작. null 이면 그 버튼을 드러내지 않는다.</summary>
    public Func<FlowResetOutcome>? SettingsReset
    {
        get => _settingsReset;
        set { _settingsReset = value; UpdateRows(); }
    }

    /// <summary>한 페이지만 되돌리기 동작.</summary>
    public Func<FlowResetOutcome>? PageReset
    {
        get => _pageReset;
        set { _pageReset = value; UpdateRows(); }
    }

    public string? PageName
    {
        get => _pageName;
        set { _pageName = value; UpdateRows(); }
    }

    /// <summary>"유지됨" 문구에 덧붙일 예외 항목.</summary>
    public string? KeptExtra
    {
        get => _keptExtra;
        set { _keptExtra = value; UpdateRows(); }
    }

    /// <summary>화면 구성 초기화 버튼을 보일지. 저장소가 따로 없는 카드에서만 쓴다.</summary>
    public bool ShowLayoutReset
    {
        // The parent is the row StackPanel built by Row. Toggling it therefore shows or hides the
        // button together with its description.
        get => _layoutButton.Parent is not null && ((UIElement)_layoutButton.Parent).Visibility == Visibility.Visible;
        set => ((UIElement)_layoutButton.Parent).Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 재시작으로 이어질 때 쓸 동작. null 이면 <see cref="FlowResetActions.RestartApp"/>.
    /// </summary>
    public Func<bool>? Restart { get; set; }

    private void RunSettings(Func<FlowResetOutcome>? reset, string? scope = null)
    {
        if (reset is null)
        {
            return;
        }

        // ResetSettings returns NotDone when the user declines or the reset throws; it has already
        // shown the error in that case.
        var outcome = FlowResetActions.ResetSettings(reset, Window.GetWindow(this), scope, KeptExtra, Restart);
        Report(outcome, ResetStrings.RD_SettingsDone);
        if (outcome != FlowResetOutcome.NotDone)
        {
            // Raised only for Applied or RestartRequired, so listeners can reload state knowing
            // the store really changed.
            SettingsResetCompleted?.Invoke(this, outcome);
        }
    }

    /// <summary>설정 저장소를 기본값으로 되돌린 뒤 알린다. 로드 상태를 맞추려면 여기에 건다.</summary>
    public event EventHandler<FlowResetOutcome>? SettingsResetCompleted;

    private void Report(FlowResetOutcome outcome, string done)
    {
        // Hiding the status on NotDone clears a message left over from an earlier successful
        // reset.
        if (outcome == FlowResetOutcome.NotDone)
        {
            _status.Visibility = Visibility.Collapsed;
            return;
        }

        // For example, RestartRequired shows the done text, a space and RD_RestartLater, while
        // Applied shows only the done text.
        _status.Text = outcome == FlowResetOutcome.RestartRequired
            ? done + " " + ResetStrings.RD_RestartLater
            : done;
        _status.Visibility = Visibility.Visible;
    }

    /// <summary>연결된 동작에 맞춰 버튼·문구를 맞춘다.</summary>
    private void UpdateRows()
    {
        _settingsButton.Visibility = _settingsReset is null ? Visibility.Collapsed : Visibility.Visible;
        _settingsRow.Visibility = _settingsReset is null && _pageReset is null ? Visibility.Collapsed : Visibility.Visible;
        // The page button needs both a delegate and a non-blank name, since its label is built
        // from the name.
        _pageButton.Visibility = _pageReset is not null && !string.IsNullOrWhiteSpace(_pageName)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The label is refreshed even while hidden; a null name is formatted as an empty string.
        _pageButton.Content = ResetStrings.F(ResetStrings.RD_PageButtonFormat, _pageName ?? "");

        // 전부 되돌리기가 없으면 앞 간격을 없앤다.
        if (_pageButton.Visibility == Visibility.Visible && _settingsReset is null)
        {
            // Drops the 8-pixel left gap so a lone page button lines up with the row's left edge.
            _pageButton.Margin = new Thickness(0);
        }

        // For example, a kept extra of " logs " gives RD_KeptNote + ", logs".
        _kept.Text = string.IsNullOrWhiteSpace(_keptExtra)
            ? ResetStrings.RD_KeptNote
            : ResetStrings.RD_KeptNote + ", " + _keptExtra.Trim();
    }

    private static StackPanel Row(UIElement button, TextBlock desc)
    {
        // Row sets the description's top margin itself, so any margin set on desc before this call
        // is overwritten.
        var row = new StackPanel { Children = { button } };
        desc.Margin = new Thickness(0, 6, 0, 0);
        row.Children.Add(desc);
        return row;
    }

    private static TextBlock Text(string text, string brush)
    {
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // Resource references rather than fixed values let brush and font size follow theme
        // changes.
        tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        tb.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSM");
        return tb;
    }
}

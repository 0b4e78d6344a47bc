using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorraTra.UI;
using DorraTra.UI.Controls;

namespace DorraTra.Installer;

/// <summary>
/// Self-contained WPF shell for the installer engines.
/// </summary>
/// <remarks>
/// One window goes from the options to the finished state.
/// </remarks>
public sealed class InstallerWindow : FlowWindow
{
    /// <summary>Where the install is, for deciding what a close request means.</summary>
    public enum Phase
    {
        Options,
        Installing,
        Done,
        Failed,
    }

    private readonly InstallerStrings _strings;
    private readonly StackPanel _content = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _intro;
    private readonly StackPanel _progress = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 18, 0, 0) };
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
        FontWeight = FontWeights.SemiBold
    };
    private readonly ProgressBar _bar = new() { Height = 6, Minimum = 0, Maximum = 1000 };
    private readonly TextBlock _eta = new() { Margin = new Thickness(0, 6, 0, 10) };
    private readonly StackPanel _stepList = new();
    private readonly TextBox _log;
    private readonly FlowButton _logToggle = new() { Variant = FlowButtonVariant.Ghost, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 8, 0, 0) };
    private readonly Border _result = new()
    {
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 18, 0, 0),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(16)
    };
    private readonly List<(TextBlock mark, TextBlock name, TextBlock detail)> _rows = new();
    private readonly StackPanel _footerLeft = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _footerRight = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly FlowButton _cancel = new() { Variant = FlowButtonVariant.Secondary, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
    private readonly FlowButton _primary = new() { Variant = FlowButtonVariant.Primary, IsDefault = true, MinWidth = 96 };
    private bool _closeAsked;

    public Phase State { get; private set; } = Phase.Options;
    /// <summary>The options page body; fill it before showing.</summary>
    public StackPanel Body { get; } = new();

    /// <summary>Raised when the user confirms the options.</summary>
    public event Func<Task>? InstallRequested;
    /// <summary>
    /// Raised after the user agreed to stop a running install. The handler
    /// should cancel its own work.
    /// </summary>
    public event Action? CancelRequested;

    /// <param name="brand">Product identity shown at the top.</param>
    /// <param name="strings">Localized UI text. Built-in Korean text is used when <c>null</c>.</param>
    public InstallerWindow(InstallerBrand brand, InstallerStrings? strings = null)
    {
        // Each positional argument is one UI text. The order must match the InstallerStrings
        // parameters used by the properties below.
        _strings = strings ?? new InstallerStrings("판 ", "설치", "취소", "닫기", "다시 시도", "취소하는 중…",
            "자세한 기록 보기", "자세한 기록 숨기기", "{0}% · 남은 시간 약 {1}", "{0}%", "다 됐습니다",
            "설치를 멈출까요?", "지금 하던 단계를 멈춥니다. 다시 실행하면 이어서 합니다.");

        Title = brand.DisplayName;
        Width = 600;
        Height = 700;
        ResizeMode = ResizeMode.CanResize;
        MinWidth = 520;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowMaximizeButton = false;
        ShowMinimizeButton = true;

        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _content
        };
        _intro = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 20, 0, 14) };
        _log = new TextBox
        {
            IsReadOnly = true,
            Height = 150,
            TextWrapping = TextWrapping.NoWrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // ----- layout: scrollable content above a fixed button row -----
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _content.Margin = new Thickness(32, 26, 32, 24);
        // The order of children here is the on-screen order: header, intro, options, progress,
        // then result.
        _content.Children.Add(Header(brand));
        _intro.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _content.Children.Add(_intro);
        _content.Children.Add(Body);

        _status.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        _eta.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _log.SetResourceReference(Control.FontFamilyProperty, "FontFamilyMono");
        _log.SetResourceReference(Control.FontSizeProperty, "FontSizeXS");
        _logToggle.Content = _strings.ShowLog;
        _logToggle.Click += (_, _) =>
        {
            // Anything not Visible counts as hidden, so the first click shows the log and switches
            // the label.
            bool show = _log.Visibility != Visibility.Visible;
            _log.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _logToggle.Content = show ? _strings.HideLog : _strings.ShowLog;
        };

        _progress.Children.Add(_status);
        _progress.Children.Add(_bar);
        _progress.Children.Add(_eta);
        _progress.Children.Add(_stepList);
        _progress.Children.Add(_logToggle);
        _progress.Children.Add(_log);
        _content.Children.Add(_progress);

        _result.SetResourceReference(Border.CornerRadiusProperty, "RadiusLG");
        _content.Children.Add(_result);

        Grid.SetRow(_scroll, 0);
        grid.Children.Add(_scroll);

        // The footer is its own shaded strip with a top divider, so Cancel /
        // Install read as a distinct action row instead of drifting right
        // beneath the last card.
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 14, 20, 14)
        };
        footer.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        footer.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        // Two-column layout: the left strip, and the actions on the right.
        var footerGrid = new Grid();
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_footerLeft, 0);
        Grid.SetColumn(_footerRight, 1);
        footerGrid.Children.Add(_footerLeft);
        footerGrid.Children.Add(_footerRight);
        footer.Child = footerGrid;
        Grid.SetRow(footer, 1);
        grid.Children.Add(footer);
        Content = grid;

        _cancel.Content = _strings.Cancel;
        _primary.Content = _strings.Install;
        _cancel.Click += (_, _) => OnCancel();
        _primary.Click += async (_, _) =>
        {
            // The guard also covers clicks that arrive after BeginInstall, since the button may
            // still be reachable until the handler disables it. With no subscriber the click does
            // nothing.
            if (State == Phase.Options && InstallRequested is not null)
                await InstallRequested();
        };
        _footerRight.Children.Add(_cancel);
        _footerRight.Children.Add(_primary);

        Closing += (_, e) =>
        {
            // Never drop an install in the middle of writing files. While
            // installing, closing is refused and the user is asked once
            // whether to stop.
            if (State != Phase.Installing) return;
            e.Cancel = true;
            // _closeAsked stays true after the user agrees to stop, so later close attempts are
            // refused silently instead of asking again. A "No" answer leaves it false, so the next
            // close asks again. ShowResult resets it.
            if (!_closeAsked) OnCancel();
        };
    }

    /// <summary>Header with the product mark and name.</summary>
    /// <remarks>
    /// Pass an explicit icon in the brand for anything other than the host
    /// executable. The fallback only covers the case where nothing better was
    /// supplied, and it can come back empty.
    /// </remarks>
    private FrameworkElement Header(InstallerBrand brand)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var badge = new Border { Width = 56, Height = 56, VerticalAlignment = VerticalAlignment.Top };
        badge.SetResourceReference(Border.CornerRadiusProperty, "RadiusPill");
        badge.SetResourceReference(Border.BackgroundProperty, "AccentSubtleBrush");

        // The host icon is used only when the brand gives none. HostIcon can return null, which
        // leads to the glyph below.
        var icon = brand.Icon ?? HostIcon();
        if (icon is not null)
        {
            badge.Child = new Image { Source = icon, Width = 36, Height = 36 };
            RenderOptions.SetBitmapScalingMode(badge.Child, BitmapScalingMode.HighQuality);
            // Use the product icon for the title bar too, so the installer,
            // the running app and the taskbar agree.
            Icon = icon;
        }
        else
        {
            // Never blank - fall back to a glyph so the window still reads as
            // something deliberate.
            var glyph = new TextBlock
            {
                Text = "⬇",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold
            };
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            glyph.SetResourceReference(TextBlock.FontSizeProperty, "FontSize3XL");
            badge.Child = glyph;
        }
        row.Children.Add(badge);

        var text = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { Text = brand.DisplayName, FontWeight = FontWeights.SemiBold };
        name.SetResourceReference(TextBlock.FontSizeProperty, "FontSize2XL");
        name.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var version = new TextBlock { Text = _strings.VersionPrefix + brand.Version + "  ·  " + brand.Publisher,
            Margin = new Thickness(0, 4, 0, 0) };
        version.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        text.Children.Add(name);
        text.Children.Add(version);
        row.Children.Add(text);
        return row;
    }

    /// <summary>The running executable's own icon, or <c>null</c> if it has none.</summary>
    public static ImageSource? HostIcon()
    {
        try
        {
            string? path = Environment.ProcessPath;
            if (path is null) return null;
            // The System.Drawing icon is disposed at the end of the block. The frozen BitmapSource
            // created from its handle is what gets returned.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so the image can be used from any thread and is not tied to the one that
            // created it.
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Intro line under the title.</summary>
    public string Intro { set => _intro.Text = value; }
    /// <summary>
    /// The strip at the left of the footer, for secondary actions that sit in
    /// the same row as Install.
    /// </summary>
    public StackPanel FooterLeft => _footerLeft;
    /// <summary>Label of the primary (install) button.</summary>
    public string PrimaryText { set => _primary.Content = value; }
    public bool PrimaryEnabled { set => _primary.IsEnabled = value; }

    // --- options building ---

    /// <summary>Section heading.</summary>
    public TextBlock Section(string title, string? hint = null)
    {
        var t = new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, Body.Children.Count == 0 ? 0 : 16, 0, 6)
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        t.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSM");
        Body.Children.Add(t);
        // The hint goes into Body right after its heading. Hint on its own only builds the block
        // and does not add it.
        if (hint is not null) Body.Children.Add(Hint(hint));
        return t;
    }

    /// <summary>Secondary sentence under a control.</summary>
    /// <param name="color">
    /// An explicit brush for messages that need to read as negative
    /// (a failed self-test) or positive (an action that worked). Leave
    /// <c>null</c> for ordinary explanations -- those use the secondary text
    /// colour.
    /// </param>
    public TextBlock Hint(string text, System.Windows.Media.Brush? color = null)
    {
        var t = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        };
        if (color is not null)
            t.Foreground = color;
        else
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        t.SetResourceReference(TextBlock.FontSizeProperty, "FontSize2XS");
        return t;
    }

    /// <summary>Shaded rounded card holding a control's options.</summary>
    public StackPanel Card(params UIElement[] items)
    {
        var border = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 4, 0, 4) };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        border.SetResourceReference(Border.CornerRadiusProperty, "RadiusLG");
        var panel = new StackPanel();
        foreach (var item in items) panel.Children.Add(item);
        border.Child = panel;
        // The card is added to Body at once. Items are placed in the returned inner panel, which
        // callers can still add to.
        Body.Children.Add(border);
        return panel;
    }

    public static FlowCheckBox Check(string label, string tip, bool value, Action<bool> set)
    {
        var c = new FlowCheckBox { Content = label, IsChecked = value, ToolTip = tip, Margin = new Thickness(0, 4, 0, 4) };
        // Both Checked and Unchecked call set. Setting IsChecked in the initializer runs before
        // these handlers are attached, so the initial value does not call set.
        c.Checked += (_, _) => set(true);
        c.Unchecked += (_, _) => set(false);
        return c;
    }

    public static RadioButton Radio(string group, string label, string tip, bool value, Action set)
    {
        var r = new RadioButton { GroupName = group, Content = label, IsChecked = value, ToolTip = tip,
            Margin = new Thickness(0, 3, 0, 3) };
        // Only Checked is handled. The radio in the same group that becomes selected reports the
        // change itself.
        r.Checked += (_, _) => set();
        return r;
    }

    /// <summary>A text box with a Browse button, for paths.</summary>
    public static Grid PathRow(TextBox box, string browseTip, Action browse)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        box.VerticalContentAlignment = VerticalAlignment.Center;
        box.SetResourceReference(Control.FontFamilyProperty, "FontFamilyMono");
        var button = new FlowButton
        {
            Content = "…",
            Variant = FlowButtonVariant.Secondary,
            MinWidth = 40,
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = browseTip
        };
        button.Click += (_, _) => browse();
        Grid.SetColumn(box, 0);
        Grid.SetColumn(button, 1);
        grid.Children.Add(box);
        grid.Children.Add(button);
        return grid;
    }

    // --- phase transitions ---

    /// <summary>Switch to the progress view.</summary>
    /// <param name="steps">Step titles, in order. Indexes below are positions here.</param>
    /// <param name="tips">One tooltip per step, or <c>null</c>.</param>
    public void BeginInstall(IReadOnlyList<string> steps, IReadOnlyList<string>? tips, string status)
    {
        State = Phase.Installing;
        Body.IsEnabled = false;
        Body.Opacity = 0.55;
        _result.Visibility = Visibility.Collapsed;
        _progress.Visibility = Visibility.Visible;
        _status.Text = status;
        _bar.Value = 0;
        _eta.Text = "";
        // Rows and log are rebuilt on every call, so a retry after BackToOptions starts from a
        // clean list. Indexes passed to SetStep refer to this new list.
        _stepList.Children.Clear();
        _rows.Clear();
        _log.Clear();

        for (int i = 0; i < steps.Count; i++)
        {
            // tips may be shorter than steps. Missing entries simply get no tooltip.
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2), ToolTip = tips is not null && i < tips.Count ? tips[i] : null };
            var mark = new TextBlock { Text = "○", Width = 22 };
            var name = new TextBlock { Text = steps[i], Width = 170 };
            var detail = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            foreach (var t in new[] { mark, name, detail })
            {
                t.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSM");
                t.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            }
            DockPanel.SetDock(mark, Dock.Left);
            DockPanel.SetDock(name, Dock.Left);
            row.Children.Add(mark);
            row.Children.Add(name);
            row.Children.Add(detail);
            _stepList.Children.Add(row);
            _rows.Add((mark, name, detail));
        }

        // Install stays disabled through the install. ShowResult replaces the footer buttons and
        // BackToOptions re-enables it.
        _primary.IsEnabled = false;
        _cancel.Content = _strings.Cancel;
        _scroll.ScrollToEnd();
    }

    /// <summary>
    /// Update one step row.
    /// </summary>
    /// <param name="state">wait · plan · run · ok · skip · fail</param>
    public void SetStep(int i, string state, string? detail, string? statusLine = null)
    {
        // Out-of-range indexes are ignored, so a step number that does not match the list from
        // BeginInstall is a no-op rather than an exception.
        if (i < 0 || i >= _rows.Count) return;
        var (mark, name, det) = _rows[i];
        // Unknown state strings, "wait" included, fall back to the empty circle. The colour switch
        // below treats "plan", "skip" and unknown states as primary text. "wait" alone goes back
        // to secondary.
        mark.Text = state switch { "run" => "▶", "ok" => "✓", "skip" => "–", "fail" => "✗", "plan" => "…", _ => "○" };
        // A null detail keeps the previous detail text. Pass an empty string to clear it.
        if (detail is not null) det.Text = detail;
        string brush = state switch
        {
            "fail" => "StatusErrorBrush",
            "ok" => "StatusSuccessBrush",
            "run" => "AccentBrush",
            "wait" => "TextSecondaryBrush",
            _ => "TextPrimaryBrush"
        };
        // The detail column keeps the secondary colour set in BeginInstall. Only the mark and name
        // follow the state.
        foreach (var t in new[] { mark, name }) t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        name.FontWeight = state == "run" ? FontWeights.SemiBold : FontWeights.Normal;
        if (statusLine is not null) _status.Text = statusLine;
    }

    /// <summary>
    /// Progress fraction and remaining time.
    /// </summary>
    /// <param name="leftSec">Seconds left; negative = unknown.</param>
    /// <param name="dur">Formats seconds as a duration. Localized by the caller.</param>
    public void SetProgress(double frac, double leftSec, Func<double, string> dur)
    {
        // The bar runs 0..1000 rather than 0..1, so fractions show at one-per-mille steps. For
        // example 0.4567 gives 456.7. Out-of-range fractions are clamped for the bar only.
        _bar.Value = Math.Clamp(frac, 0, 1) * 1000;
        // The percentage truncates the raw fraction rather than the clamped one. 0.999 shows 99%.
        // Only frac >= 1 shows the done text, and a negative leftSec picks the format without a
        // time.
        _eta.Text = frac >= 1 ? _strings.EtaDone
            : leftSec >= 0 ? string.Format(_strings.Eta, (int)(frac * 100), dur(leftSec))
            : string.Format(_strings.EtaUnknown, (int)(frac * 100));
    }

    public void Log(string line)
    {
        // Each line is appended and scrolled into view, so the newest entry stays visible once the
        // log is expanded.
        _log.AppendText(line + Environment.NewLine);
        _log.ScrollToEnd();
    }

    /// <summary>The closing panel: success or failure, with its actions.</summary>
    public void ShowResult(bool ok, string title, string text, string? hint,
        params (string label, Action click)[] buttons)
    {
        // Any phase other than Installing lets the window close normally from here on.
        State = ok ? Phase.Done : Phase.Failed;
        // Cleared so a later install starts by asking again before stopping.
        _closeAsked = false;
        _result.Visibility = Visibility.Visible;
        _result.SetResourceReference(Border.BackgroundProperty, ok ? "StatusSuccessBgBrush" : "StatusErrorBgBrush");
        _result.SetResourceReference(Border.BorderBrushProperty, ok ? "StatusSuccessBrush" : "StatusErrorBrush");

        var panel = new StackPanel();
        var head = new TextBlock
        {
            Text = (ok ? "✓  " : "✗  ") + title,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        head.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeLG");
        head.SetResourceReference(TextBlock.ForegroundProperty, ok ? "StatusSuccessBrush" : "StatusErrorBrush");
        panel.Children.Add(head);

        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        body.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        panel.Children.Add(body);

        if (hint is not null)
        {
            var h = Hint(hint);
            h.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(h);
        }

        _result.Child = panel;

        // The result replaces Cancel and Install entirely. BackToOptions re-adds the same two
        // instances. The last button is primary and default. With no buttons the footer is left
        // empty.
        _footerRight.Children.Clear();
        for (int i = 0; i < buttons.Length; i++)
        {
            var (label, click) = buttons[i];
            bool last = i == buttons.Length - 1;
            var button = new FlowButton
            {
                Content = label,
                Variant = last ? FlowButtonVariant.Primary : FlowButtonVariant.Secondary,
                Margin = new Thickness(last ? 0 : 0, 0, last ? 0 : 8, 0),
                IsDefault = last,
                MinWidth = last ? 96 : 0
            };
            button.Click += (_, _) => click();
            _footerRight.Children.Add(button);
        }
        _scroll.ScrollToEnd();
    }

    /// <summary>Put the options view back, so the user can change something and retry.</summary>
    public void BackToOptions()
    {
        // Cancel and Install are re-added in that order. Clearing first avoids adding an element
        // that already has a parent.
        State = Phase.Options;
        Body.IsEnabled = true;
        Body.Opacity = 1;
        _progress.Visibility = Visibility.Collapsed;
        _result.Visibility = Visibility.Collapsed;
        _footerRight.Children.Clear();
        _footerRight.Children.Add(_cancel);
        _footerRight.Children.Add(_primary);
        _primary.IsEnabled = true;
        _cancel.Content = _strings.Cancel;
        _scroll.ScrollToHome();
    }

    // --- closing ---

    private void OnCancel()
    {
        // Outside an install, Cancel (and Esc, since it is IsCancel) just closes the window.
        // Closing does not intercept these phases.
        if (State != Phase.Installing)
        {
            Close();
            return;
        }

        // Stopping a running install is the user's decision, so ask first.
        bool stop = FlowMessageBox.Show(_strings.CancelConfirmText, _strings.CancelConfirmTitle,
            FlowDialogButtons.YesNo, FlowMessageBoxIcon.Warning, this) == FlowDialogResult.Yes;
        if (!stop) return;

        // Set before CancelRequested so a close request raised while the handler runs is refused
        // without a second prompt.
        _closeAsked = true;
        _status.Text = _strings.Cancelling;
        // Only raises the event. State stays Installing until the handler calls ShowResult,
        // BackToOptions or ForceClose, so the window keeps refusing to close until then.
        CancelRequested?.Invoke();
    }

    /// <summary>Close for real after the engine reports a clean state.</summary>
    public void ForceClose()
    {
        // Done is set first so the Closing handler does not cancel this close.
        State = Phase.Done;
        Close();
    }
}

/*
 * Builds a message box in code: an optional icon beside the wrapped message, an optional "don't
 * ask again" checkbox, and a footer. The footer holds an optional copy button, a hint line and a
 * right-aligned row of buttons taken from the button set. Every button click goes through Choose,
 * which records Result, stops any timer and closes the window. An optional countdown relabels one
 * button each second and chooses it at zero. Mouse or keyboard activity can pause the countdown.
 * ConfigureCountdown must run before the first render, because the timer starts on
 * ContentRendered.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// <see cref="FlowMessageBox"/>의 상자 창: 아이콘과 본문, 「다시 묻지 않음」, 「복사」, 버튼 줄, 그리고 시간이 다 되면
/// 정해진 답을 고르는 카운트다운.
/// </summary>
/// <remarks>
/// 버튼이 아닌 길(제목줄 닫기, Esc, 취소 토큰)로 닫히면 <see cref="Result"/>는 <see cref="FlowDialogResult.None"/>이다.
/// </remarks>
public sealed class FlowMessageBoxWindow : FlowWindow
{
    /// <summary>
    /// Only the results actually shown are keys here, so SetButtonText and ConfigureCountdown check
    /// membership before touching a button.
    /// </summary>
    private readonly Dictionary<FlowDialogResult, FlowButton> _buttons = new();
    /// <summary>
    /// Holds each button's plain label without countdown text; ShowCountdown formats from it and
    /// PauseCountdown restores from it.
    /// </summary>
    private readonly Dictionary<FlowDialogResult, string> _labels = new();
    private readonly FlowCheckBox? _dontAskAgain;
    private readonly TextBlock _hint = new()
    {
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Stays null unless ConfigureCountdown accepts its arguments, which is why the render and
    /// close handlers use null-conditional calls.
    /// </summary>
    private DispatcherTimer? _timer;
    private int _remaining;
    private FlowDialogResult _autoResult;
    private bool _pauseOnActivity;
    /// <summary>
    /// Null until the first mouse move, so that move only records a position.
    /// </summary>
    private Point? _lastMouse;

    public FlowMessageBoxWindow(string title, string message, FlowDialogButtons buttons, FlowMessageBoxIcon icon,
        bool includeCopy, bool isDestructive, bool showDontAskAgain)
    {
        Title = title;
        IsDialog = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        MinWidth = 360;
        MaxWidth = 560;

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var body = new DockPanel { Margin = new Thickness(20, 18, 20, 12) };
        // IconFor returns null for icon values outside its switch, in which case no glyph is
        // docked and the text takes the whole body.
        if (IconFor(icon) is { } geometry)
        {
            var glyph = new FlowIcon { Data = geometry, Size = 28, Tone = ToneFor(icon), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(glyph, Dock.Left);
            body.Children.Add(glyph);
        }
        body.Children.Add(text);

        var root = new StackPanel();
        root.Children.Add(body);
        if (showDontAskAgain)
        {
            _dontAskAgain = new FlowCheckBox { Content = FlowStrings.DontAskAgain, Margin = new Thickness(20, 0, 20, 12) };
            root.Children.Add(_dontAskAgain);
        }

        // With LastChildFill, the hint (added last) fills the space between the copy button and
        // the right-docked button row.
        var footer = new DockPanel { Margin = new Thickness(20, 8, 20, 16), LastChildFill = true };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(row, Dock.Right);
        footer.Children.Add(row);
        if (includeCopy)
        {
            var copy = new FlowButton { Content = FlowStrings.Copy, Icon = FlowIcons.Copy, Variant = FlowButtonVariant.Ghost, Margin = new Thickness(0, 0, 8, 0) };
            copy.Click += (_, _) =>
            {
                // 제목과 본문을 함께 복사한다. 성공하면 단추 글자가 잠깐 「복사됨」으로 바뀐다.
                if (FlowClipboard.TrySetText(string.IsNullOrEmpty(title) ? message : title + Environment.NewLine + Environment.NewLine + message))
                    copy.Content = FlowStrings.CopyDone;
            };
            DockPanel.SetDock(copy, Dock.Left);
            footer.Children.Add(copy);
        }
        _hint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        footer.Children.Add(_hint);
        root.Children.Add(footer);

        // 첫 단추(확인·예)가 기본 단추이고, 파괴적 작업이면 붉은 단추가 된다.
        bool first = true;
        // An unrecognised button set yields no buttons, leaving only the close paths, which give
        // Result None.
        foreach (var result in ResultsFor(buttons))
        {
            var button = new FlowButton
            {
                Content = LabelFor(result),
                MinWidth = 84,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = first,
                Variant = first ? (isDestructive ? FlowButtonVariant.DangerSoft : FlowButtonVariant.PrimarySoft) : FlowButtonVariant.Secondary,
            };
            button.Click += (_, _) => Choose(result);
            _buttons[result] = button;
            _labels[result] = LabelFor(result);
            row.Children.Add(button);
            first = false;
        }

        Content = root;
        // The timer starts only once the window has rendered; ConfigureCountdown has already shown
        // the full count by then.
        ContentRendered += (_, _) => _timer?.Start();
        Closed += (_, _) => _timer?.Stop();
    }

    /// <summary>고른 답. 버튼 없이 닫히면 <see cref="FlowDialogResult.None"/>.</summary>
    public FlowDialogResult Result { get; private set; }

    /// <summary>「다시 묻지 않음」이 켜져 있는지.</summary>
    public bool DontAskAgainChecked => _dontAskAgain?.IsChecked == true;

    /// <summary>카운트다운이 끝나 답이 저절로 골라졌는지.</summary>
    public bool AutoSelected { get; private set; }

    /// <summary>그 답 단추의 글자를 바꾼다. 상자에 없는 답이면 아무 일도 하지 않는다.</summary>
    public void SetButtonText(FlowDialogResult result, string text)
    {
        if (!_buttons.TryGetValue(result, out var button)) return;
        _labels[result] = text;
        button.Content = text;
    }

    /// <summary>
    /// <paramref name="seconds"/>초 뒤 <paramref name="autoResult"/>를 고르는 카운트다운을 건다(창이 그려지면 시작).
    /// <paramref name="pauseOnActivity"/>면 마우스·키보드 움직임이 카운트다운을 멈춘다.
    /// </summary>
    public void ConfigureCountdown(int seconds, FlowDialogResult autoResult, bool pauseOnActivity)
    {
        // Zero or negative seconds, or an auto answer with no button in this box, leaves the box
        // without a countdown.
        if (seconds <= 0 || !_buttons.ContainsKey(autoResult)) return;
        _remaining = seconds;
        _autoResult = autoResult;
        _pauseOnActivity = pauseOnActivity;
        // Bound to the window's dispatcher so that ticks run on the UI thread and can change
        // button content.
        _timer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // With seconds = 3, the box shows 3, the first two ticks show 2 and 1, and the third
            // tick reaches 0 and chooses, about three seconds after render.
            _remaining--;
            if (_remaining > 0)
            {
                ShowCountdown();
                return;
            }
            _timer.Stop();
            // Set before Choose so the flag is already true when the window closes.
            AutoSelected = true;
            Choose(_autoResult);
        };
        ShowCountdown();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Runs before the base handler, so even Enter or Esc pauses the countdown before acting.
        PauseCountdown();
        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        PauseCountdown();
        base.OnPreviewMouseDown(e);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        // 창이 커서 밑에 뜰 때 생기는 첫 이동은 활동으로 치지 않는다.
        var at = e.GetPosition(this);
        // Movement of more than 2 units on either axis since the last move counts as activity.
        if (_lastMouse is { } last && (Math.Abs(at.X - last.X) > 2 || Math.Abs(at.Y - last.Y) > 2)) PauseCountdown();
        _lastMouse = at;
        base.OnPreviewMouseMove(e);
    }

    private void PauseCountdown()
    {
        // Acts only while the timer is running. Only the ContentRendered handler starts the timer,
        // so a pause lasts until the box closes.
        if (!_pauseOnActivity || _timer is not { IsEnabled: true }) return;
        _timer.Stop();
        // Drops the seconds from the button, putting back its plain label.
        _buttons[_autoResult].Content = _labels[_autoResult];
        _hint.Text = TimedConfirmStrings.Paused;
    }

    private void ShowCountdown()
    {
        string label = _labels[_autoResult];
        _buttons[_autoResult].Content = TimedConfirmStrings.F(TimedConfirmStrings.ButtonFormat, label, _remaining);
        string hint = TimedConfirmStrings.F(TimedConfirmStrings.HintFormat, label, _remaining);
        // When activity can pause the countdown, the hint also tells the user so.
        _hint.Text = _pauseOnActivity ? hint + " " + TimedConfirmStrings.HintPause : hint;
        _hint.Visibility = Visibility.Visible;
    }

    private void Choose(FlowDialogResult result)
    {
        // Result is set before closing, so callers reading it after ShowDialog see the chosen
        // answer.
        Result = result;
        _timer?.Stop();
        Close();
    }

    /// <summary>
    /// Array order sets the button order, and the first entry becomes the default button.
    /// </summary>
    private static IEnumerable<FlowDialogResult> ResultsFor(FlowDialogButtons buttons) => buttons switch
    {
        FlowDialogButtons.Ok => new[] { FlowDialogResult.Ok },
        FlowDialogButtons.OkCancel => new[] { FlowDialogResult.Ok, FlowDialogResult.Cancel },
        FlowDialogButtons.YesNo => new[] { FlowDialogResult.Yes, FlowDialogResult.No },
        FlowDialogButtons.YesNoCancel => new[] { FlowDialogResult.Yes, FlowDialogResult.No, FlowDialogResult.Cancel },
        _ => Array.Empty<FlowDialogResult>(),
    };

    /// <summary>
    /// Any other result, None included, falls back to the Cancel label.
    /// </summary>
    private static string LabelFor(FlowDialogResult result) => result switch
    {
        FlowDialogResult.Ok => FlowStrings.Ok,
        FlowDialogResult.Yes => FlowStrings.Yes,
        FlowDialogResult.No => FlowStrings.No,
        _ => FlowStrings.Cancel,
    };

    private static Geometry? IconFor(FlowMessageBoxIcon icon) => icon switch
    {
        FlowMessageBoxIcon.Info => FlowIcons.Info,
        FlowMessageBoxIcon.Success => FlowIcons.Success,
        FlowMessageBoxIcon.Warning => FlowIcons.Warning,
        FlowMessageBoxIcon.Error => FlowIcons.Error,
        FlowMessageBoxIcon.Question => FlowIcons.Help,
        _ => null,
    };

    /// <summary>
    /// Info, Question and any other value use the blue tone.
    /// </summary>
    private static FlowIconTone ToneFor(FlowMessageBoxIcon icon) => icon switch
    {
        FlowMessageBoxIcon.Success => FlowIconTone.Green,
        FlowMessageBoxIcon.Warning => FlowIconTone.Amber,
        FlowMessageBoxIcon.Error => FlowIconTone.Rose,
        _ => FlowIconTone.Blue,
    };
}

/*
 * A borderless WPF login dialog collects an ID and password and passes them to a caller-supplied
 * async check. It closes with DialogResult true only when that check returns null. Go trims the
 * ID, rejects empty fields, and disables the login button while it awaits the check; it turns a
 * thrown exception into error text, and on failure shows the message in a status strip, clears the
 * password and refocuses it. Keyboard and text events show or hide the Caps Lock warning and the
 * Hangul-input warning for the ID field. Because there is no title bar, dragging the card header
 * moves the window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DorraTra.UI;
using DorraTra.UI.Controls;

namespace DorraTra.Installer;

/// <summary>로그인 창(제목 없는 스킨 창): 카드 안에 입력, [로그인]/[취소], 아래 도움말. 스킨 시스템의 FlowWindow/FlowAreaCard를 씀. Enter로 제출, Esc로 취소.</summary>
public sealed class ServerLoginWindow : FlowWindow
{
    /// <summary>
    /// Go catches any exception thrown by this delegate and shows its Message as the error, so the
    /// delegate need not catch its own failures.
    /// </summary>
    private readonly Func<string, string, Task<string?>> _check;        // (ID, 비밀번호) ⇒ 서버 오류 설명(성공이면 null)
    private readonly LoginStrings _strings;
    private readonly FlowTextBox _user;
    private readonly FlowTextBox _pw;
    private readonly Border _strip; private readonly TextBlock _stripText;
    private readonly TextBlock _caps; private readonly TextBlock _ime;
    private readonly FlowButton _ok;
    /// <summary>
    /// This is set by the Closed handler and read by Go after its await, so a check that finishes
    /// after the window is gone leaves the controls and the result alone.
    /// </summary>
    private bool _closed;

    /// <summary>한글 자모·음절이 들어 있는지 — 조합 중인 음절도 잡힌다.</summary>
    public static bool HasHangul(string? s) => s?.Any(ch => (ch >= '가' && ch <= '힣') || (ch >= 'ㄱ' && ch <= 'ㆎ') || (ch >= 'ᄀ' && ch <= 'ᇿ')) == true;

    /// <summary>
    /// These stay null unless the check succeeds, so after a cancel or a close the caller sees no
    /// credentials.
    /// </summary>
    public string? UserName { get; private set; }
    public string? Password { get; private set; }

    public ServerLoginWindow(string appName, string server, string? userPrefill, LoginStrings strings,
                             Func<string, string, Task<string?>> check)
    {
        // When strings is null, the fallback passes the same values the record declares as
        // defaults.
        _check = check; _strings = strings ?? new LoginStrings("렌더 서버 로그인", "아이디", "비밀번호", "로그인", "취소", "로그인하는 중…",
            "아이디와 비밀번호를 넣으세요", "Caps Lock 이 켜져 있습니다", "비밀번호는 이 PC 를 등록할 때 한 번만 쓰고 저장하지 않습니다.",
            "서버: {0}", "한/영 키 — 지금 한글로 입력 중입니다(아이디·비밀번호는 영문)");
        // The width is fixed but the height follows the content, so the window grows when the
        // status strip or a warning becomes visible.
        Title = $"{appName} — {_strings.Login}"; Width = 400; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowTitleBar = false; BorderThickness = new(0);
        SetResourceReference(BackgroundProperty, "SurfaceBackgroundBrush");

        _user = new FlowTextBox();
        _pw = new FlowTextBox { IsPassword = true };
        _strip = new Border { Visibility = Visibility.Collapsed, Padding = new(10, 6, 10, 6), Margin = new(0, 0, 0, 10), BorderThickness = new(1) };
        _stripText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        var root = new StackPanel { Margin = new(20, 16, 20, 20) };
        // The prefill is set before Loaded runs, so the focus logic there can skip straight to the
        // password.
        root.Children.Add(Label(_strings.User)); _user.Text = userPrefill ?? ""; root.Children.Add(Input(_user));
        root.Children.Add(Label(_strings.Password)); root.Children.Add(Input(_pw));

        // The negative top margin pulls the warning up into the 12-unit bottom margin that Input
        // gives the text box above it.
        _caps = new TextBlock { Text = "⚠ " + _strings.Caps, Visibility = Visibility.Collapsed, Margin = new(0, -6, 0, 8) };
        _caps.SetResourceReference(TextBlock.ForegroundProperty, "StatusWarningBrush");
        _caps.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeXS");
        root.Children.Add(_caps);

        // 아이디에 한글이 들어오면(한/영 키가 한글 상태) 경고를 띄운다.
        _ime = new TextBlock { Text = "⚠ " + _strings.Ime, Visibility = Visibility.Collapsed, Margin = new(0, -6, 0, 8), TextWrapping = TextWrapping.Wrap };
        _ime.SetResourceReference(TextBlock.ForegroundProperty, "StatusWarningBrush");
        _ime.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeXS");
        root.Children.Add(_ime);

        // TextChanged re-checks the whole ID, so the warning hides again once no Hangul is left;
        // PreviewTextInput shows it as soon as Hangul input arrives.
        _user.TextChanged += (_, _) => _ime.Visibility = HasHangul(_user.Text) ? Visibility.Visible : Visibility.Collapsed;
        _user.PreviewTextInput += (_, e) => { if (HasHangul(e.Text)) _ime.Visibility = Visibility.Visible; };

        _strip.Child = _stripText; _strip.SetResourceReference(Border.CornerRadiusProperty, "RadiusMD");
        root.Children.Add(_strip);

        // IsDefault makes Enter press this button, and IsCancel on the cancel button below makes
        // Esc press that one.
        _ok = new FlowButton { Variant = FlowButtonVariant.Primary, IsDefault = true, Content = _strings.Login, HorizontalAlignment = HorizontalAlignment.Stretch };
        _ok.SetResourceReference(HeightProperty, "HeightLG");
        _ok.Click += async (_, _) => await Go(); root.Children.Add(_ok);
        var cancel = new FlowButton { Variant = FlowButtonVariant.Ghost, IsCancel = true, Content = _strings.Cancel, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new(0, 8, 0, 0) };
        // Setting DialogResult closes a window that was opened with ShowDialog.
        cancel.Click += (_, _) => { DialogResult = false; }; root.Children.Add(cancel);
        // The server name fills the {0} placeholder of the Server format string.
        var hint = Hint($"{_strings.Note}\n{string.Format(_strings.Server, server)}"); hint.Margin = new(0, 12, 0, 0);
        root.Children.Add(hint);

        var close = new FlowButton { Icon = FlowIcons.WindowClose, ToolTip = FlowStrings.Close, IsTabStop = false };
        close.SetResourceReference(StyleProperty, "FlowAreaIconButton");
        close.Click += (_, _) => { DialogResult = false; };
        var card = new FlowAreaCard { Area = FlowAreaHue.Blue, Header = appName, Role = _strings.Role, Content = root,
            IsCollapsible = false, CornerRadius = new(0), HeaderActions = close };
        if (Application.Current?.TryFindResource("Icon.User") is Geometry userIcon) card.Icon = userIcon;
        // 헤더를 끌어 창을 옮긴다(제목줄이 없음); 템플릿의 헤더 배경 파트(HeaderBg)만 잡고 닫기 버튼은 뺀다.
        card.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Double clicks are ignored, so only a single press can start a drag.
            if (e.ClickCount != 1 || e.OriginalSource is not Visual src) return;
            var hdr = (card.Template as ControlTemplate)?.FindName("HeaderBg", card) as FrameworkElement;
            // The press must land inside the template's HeaderBg part, and it must not land on the
            // close button or anything inside it, or the button would stop working.
            if (hdr is null || !hdr.IsAncestorOf(src) || close == src || close.IsAncestorOf(src)) return;
            // DragMove throws if the left button is no longer down; that case is swallowed and the
            // event is left unhandled.
            try { DragMove(); e.Handled = true; } catch (InvalidOperationException) { }
        };
        Content = card;

        // Caps Lock is read again on every key press, because a toggle can happen at any time.
        PreviewKeyDown += (_, _) => _caps.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Collapsed;
        Closed += (_, _) => _closed = true;
        Loaded += (_, _) =>
        {
            // 아이디를 이미 써 뒀으면 비밀번호부터 묻는다.
            (string.IsNullOrEmpty(_user.Text) ? (Control)_user : _pw).Focus();
            // The Caps Lock state is also checked once on load, so the warning shows even before
            // the first key press.
            _caps.Visibility = Keyboard.IsKeyToggled(Key.CapsLock) ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    private static TextBlock Label(string t)
    {
        var l = new TextBlock { Text = t, FontWeight = FontWeights.Medium, Margin = new(0, 0, 0, 4) };
        l.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSM");
        l.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        return l;
    }
    private static FlowTextBox Input(FlowTextBox b)
    {
        b.SetResourceReference(MinHeightProperty, "HeightMD");
        b.SetResourceReference(FontSizeProperty, "FontSizeBase");
        b.Margin = new(0, 0, 0, 12);
        return b;
    }

    private static TextBlock Hint(string t)
    {
        var h = new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap };
        h.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeXS");
        h.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        return h;
    }

    private void Status(string text, bool error)
    {
        // Empty or null text hides the strip, but the brushes below are still updated.
        _strip.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        _stripText.Text = text ?? "";
        _strip.SetResourceReference(Border.BackgroundProperty, error ? "StatusErrorBgBrush" : "StatusInfoBgBrush");
        _strip.SetResourceReference(Border.BorderBrushProperty, error ? "StatusErrorBrush" : "StatusInfoBrush");
        _stripText.SetResourceReference(TextBlock.ForegroundProperty, error ? "StatusErrorFgBrush" : "TextPrimaryBrush");
    }

    private async Task Go()
    {
        // Only the ID is trimmed, and the password is passed exactly as typed; for example, " ab "
        // becomes "ab" while a password of " x" stays " x".
        var u = _user.Text.Trim();
        var p = _pw.Password ?? "";
        if (u.Length == 0 || p.Length == 0)
        {
            Status(_strings.Empty, true); return;
        }
        // Disabling the button stops a second click or Enter from starting a parallel check.
        _ok.IsEnabled = false;
        Status(_strings.Working, false);
        string? err;
        try { err = await _check(u, p); }
        catch (Exception e) { err = e.Message; }
        // The window may have closed while the check was awaited, so nothing more is done in that
        // case.
        if (_closed) return;
        _ok.IsEnabled = true;
        if (err is not null)
        {
            Status(err, true);                                    // 비번 틀림 표시하고 창에 머묾 — 다시 입력 가능
            _pw.Password = "";
            _pw.Focus();
            return;
        }
        // Setting DialogResult to true closes the dialog, and the caller can then read UserName
        // and Password.
        UserName = u; Password = p; DialogResult = true;
    }

    // ---- 테스트용 훅(UI 직접 조작 검증 용도) ----
    /// <summary>아이디를 넣고 비밀번호를 한 글자씩 친 뒤 [로그인]을 누른 것과 같은 동작을 한다 — 단위 테스트에서 UI 이벤트를 흉내낼 때 씀.
    /// 비밀번호 칸이 가려진 글자로 같은 길이만큼 찼으면 true.</summary>
    public bool TypeAndSubmitForTest(string user, string password)
    {
        _user.Text = user;
        _pw.Focus();
        foreach (var ch in password)
        {
            // The caret is moved to the end before and after each insertion, so each character is
            // appended after the previous one.
            _pw.CaretIndex = _pw.Text.Length;
            _pw.SelectedText = ch.ToString();
            _pw.CaretIndex = _pw.Text.Length;
        }
        // For the password "ab1", this is true only when Text holds three characters that differ
        // from "ab1".
        var masked = _pw.Text != password && _pw.Text.Length == password.Length;
        // Raising Click runs Go through the same handler a real press would, and Go runs up to its
        // first await before this method returns.
        _ok.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        return masked;
    }
    /// <summary>입력/상태 줄을 테스트에서 미리 보는 용도.</summary>
    public void DemoStatus(string text, bool error) => Status(text, error);
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using DorraTra.Core.Diagnostics;
using DorraTra.UI.Controls;
using DorraTra.UI.Diagnostics;
using DorraTra.UI.Services;

namespace DorraTra.UI.Dialogs;

/// <summary>예기치 못한 예외 상자 — <see cref="FlowWindow"/> 위의 오류 톤(로즈) 대화상자.
/// 사용자에게는 <see cref="FriendlyExceptionMessage"/> 의 짧은 요약을 보여주고, 진단·문의용 예외 전문은
/// 「상세 보기」로 펼치거나 「복사」로 클립보드에 받는다. Esc/확인 = 닫기.
/// 테마 상자 생성·표시가 실패하면 <see cref="DorraTra.UI.Controls.FlowMessageBox"/> 의 Win32 폴백으로 알린다
/// — <see cref="ShowUnexpected"/> 안의 try/catch 가 그 경로.
/// <para>무인 모드(<see cref="DorraTra.Core.Hosting.UnattendedMode"/>, 작업 스케줄러 자동화 등)에서는
/// 진행을 막는 모달을 띄우지 않고 토스트로 대신한다. 판정 실패는 모달 비억제(기본 경로 유지).</para></summary>
public sealed class FlowCrashDialog : FlowWindow
{
    /// <summary>
    /// Not thread-safe by itself; it relies on every read and write happening on the UI thread,
    /// which ShowUnexpected guarantees by marshalling there before it touches the flag.
    /// </summary>
    private static bool _showing; // 재진입 방지(렌더링/바인딩 중 연쇄로 또 예외가 나면 여기서 끊김)

    /// <summary>무인 판정 오버라이드 — 테스트에서 실제 호스트 프로세스의 무인 판정이 끼어들지 않게 격리한다.
    /// null=UnattendedMode.</summary>
    internal static Func<bool>? UnattendedOverride;

    /// <summary>현재 크래시 다이얼로그를 모달로 띄우지 말아야 하는가 — 호출 시점 무인 판정.
    /// 무인(작업 스케줄러·CI·no-UI 자동화 등)에서는 진행을 가로막는 상자 대신 토스트. 판정 실패는
    /// 기존 경로(모달)를 그대로 탄다.</summary>
    internal static bool ShouldSuppressModal()
    {
        // The override wins whenever it is set, so tests never see the real host's unattended
        // state.
        try { return UnattendedOverride?.Invoke() ?? DorraTra.Core.Hosting.UnattendedMode.IsActive; }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowCrashDialog),
                $"무인 판정 실패 — 대화상자로: {ex.Message}");
            // A failed check falls back to the modal, so an error is never silently dropped into a
            // toast that nobody sees.
            return false;
        }
    }

    private readonly string _copyText;

    private FlowCrashDialog(string appName, string friendly, string details, string copyText,
        string crashFolder)
    {
        // The text is captured once at construction, so Copy and Ctrl+C paste the same snapshot,
        // with the same UTC time, however late they are pressed.
        _copyText = copyText;

        // A blank or whitespace name falls back to the generic error title. The toast and the
        // Win32 fallback apply the same rule.
        Title = string.IsNullOrWhiteSpace(appName) ? FlowStrings.ErrorTitle : appName;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true; // 크래시 창은 가려지거나 떠 버리면 놓치기 쉽다 — 작업표시줄에도 남긴다
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(24, 20, 24, 18) };
        // 오류 헤더(StatusErrorBrush) — 그 아래 한 줄 요약과 복사해 보내 달라는 안내.
        var title = new System.Windows.Controls.TextBlock
        {
            Text = DorraTra.UI.Resources.Strings.CrashDlg_Heading,
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "StatusErrorBrush");
        stack.Children.Add(title);

        var message = new System.Windows.Controls.TextBlock
        {
            Text = friendly,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        message.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextPrimaryBrush");
        stack.Children.Add(message);

        // 무엇을 보내면 되는지를 명시
        var hint = new System.Windows.Controls.TextBlock
        {
            Text = DorraTra.UI.Resources.Strings.CrashDlg_Hint,
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextSecondaryBrush");
        stack.Children.Add(hint);

        // 진단·문의용 상세(예외 전문) — 기본은 접힘. 드래그 선택·Ctrl+C 로 직접 잡을 수도
        // 있게 읽기 전용 박스에 그대로 띄운다.
        var detailsBox = new System.Windows.Controls.TextBox
        {
            Text = details,
            IsReadOnly = true,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            MaxHeight = 220,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Visibility = System.Windows.Visibility.Collapsed,
        };
        detailsBox.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "FontFamilyMono");
        detailsBox.SetResourceReference(System.Windows.Controls.Control.FontSizeProperty, "FontSizeXS");

        var buttons = new System.Windows.Controls.WrapPanel
        {
            Margin = new System.Windows.Thickness(0, 16, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };

        // 상세 보기(접힘/펼침) + 복사.
        var detailsBtn = new FlowButton
        {
            Content = DorraTra.UI.Resources.Strings.CrashDlg_ShowDetails,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        };
        detailsBtn.Click += (_, _) =>
        {
            // Anything not Visible counts as hidden, so the first click always expands the box and
            // flips the label to Hide.
            bool show = detailsBox.Visibility != System.Windows.Visibility.Visible;
            detailsBox.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            detailsBtn.Content = show ? DorraTra.UI.Resources.Strings.CrashDlg_HideDetails : DorraTra.UI.Resources.Strings.CrashDlg_ShowDetails;
        };
        buttons.Children.Add(detailsBtn);

        var copyBtn = new FlowButton
        {
            Content = DorraTra.UI.Resources.Strings.Copy,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        };
        copyBtn.Click += (_, _) => CopyDetails(copyBtn);
        buttons.Children.Add(copyBtn);

        if (!string.IsNullOrWhiteSpace(crashFolder))
        {
            var openFolder = new FlowButton
            {
                Content = DorraTra.UI.Resources.Strings.CrashDlg_OpenFolder,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
            };
            openFolder.Click += (_, _) =>
            {
                // The reason replaces the hint line only when the launcher reports one. A null
                // failure leaves the hint as it was.
                if (!DorraTra.Platform.Shell.ShellLauncher.TryOpenFolder(crashFolder, createIfMissing: false, out var failure) && failure != null)
                    hint.Text = failure; // 폴더를 열 수 없으면 안내 줄에 사유 표시
            };
            buttons.Children.Add(openFolder);
        }

        var ok = new FlowButton
        {
            Content = FlowStrings.Ok, Variant = FlowButtonVariant.PrimarySoft,
            IsDefault = true, IsCancel = true, MinWidth = 88,
        };
        // The rose hue is set on the window, not on the button, so the whole dialog picks up the
        // error tone.
        FlowArea.SetHue(this, FlowAreaHue.Rose);
        ok.Click += (_, _) => Close();
        buttons.Children.Add(ok);

        // The details box is added after the hint, just above the buttons, so expanding it pushes
        // only the button row down. SizeToContent=Height grows the window to match.
        stack.Children.Add(detailsBox);
        stack.Children.Add(buttons);
        Content = stack;

        PreviewKeyDown += (_, e) =>
        {
            // Any Ctrl combination counts, including Ctrl+Shift+C, because the check only tests
            // the Control bit.
            if (e.Key == System.Windows.Input.Key.C
                && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
            {
                // 상세 박스에서 드래그한 선택이 있으면 그 선택을 기본 TextBox 가 복사하도록 두고,
                // 그 외에는 다이얼로그 전체를 복사한다(닫지 말고 — Esc/확인으로 닫는다).
                if (!(detailsBox.IsKeyboardFocusWithin && detailsBox.SelectionLength > 0))
                {
                    // With no selection inside the details box, Ctrl+C copies the whole diagnostic
                    // text. Handled stops the key from also reaching the focused control.
                    CopyDetails(null);
                    e.Handled = true;
                }
            }
        };
    }

    private void CopyDetails(FlowButton? feedback)
    {
        // Nine retries on the clipboard, which another process may be holding open. On failure the
        // button shows the failure string instead of throwing.
        bool copied = FlowClipboard.TrySetText(_copyText, retries: 9);
        if (feedback != null) feedback.Content = copied ? DorraTra.UI.Resources.Strings.Copied : DorraTra.UI.Resources.Strings.ClipboardCopyFailed;
    }

    /// <summary>호출 스레드 비의존 진입. <paramref name="appName"/>은 창 제목/토스트 제목에 쓴다(비어 있으면
    /// 기본 오류 제목). <paramref name="crashFolder"/>를 주면 「폴더 열기」 버튼이 붙는다.</summary>
    public static void ShowUnexpected(Exception ex, string? appName, string? crashFolder = null)
    {
        ArgumentNullException.ThrowIfNull(ex);

        var app = System.Windows.Application.Current;
        // With no Application, for example very early or very late in the process, it stays on the
        // calling thread and shows from there.
        if (app != null && !app.Dispatcher.CheckAccess())
        {
            // UI 스레드가 아니면 디스패처로 넘긴다(Invoke 대신 BeginInvoke — 호출 스레드를 막지 않는다).
            app.Dispatcher.BeginInvoke(new Action(() => ShowUnexpected(ex, appName, crashFolder)));
            // The call returns before anything is shown, so callers on worker threads must not
            // assume the user has seen it.
            return;
        }

        // The summary, details and copy text are built before the unattended check, so the toast
        // and the modal share the same friendly text.
        var friendly = FriendlyExceptionMessage.Describe(ex, false);
        var details = ex.ToString();
        var copyText = BuildCopyText(ex, appName);

        // 무인 모드면 모달 대신 토스트로 알린다.
        if (ShouldSuppressModal())
        {
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowCrashDialog), $"무인 모드라 오류 대화상자 대신 토스트로 알립니다: {ex.GetType().Name}: {ex.Message}");
            // A toast failure is only logged. It never throws back into the crash path.
            try { FlowToastHost.Show($"{DorraTra.UI.Resources.Strings.CrashDlg_Heading} {friendly}", FlowToastType.Error, durationSeconds: 8, title: string.IsNullOrWhiteSpace(appName) ? FlowStrings.ErrorTitle : appName); }
            catch (Exception tex) { DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowCrashDialog), $"무인 오류 토스트 실패: {tex.Message}"); }
            return;
        }

        // The guard sits after the toast branch, so in unattended runs nested errors can still
        // each raise a toast.
        if (_showing) return; // 상자가 이미 떠 있으면(렌더링/바인딩 중 연쇄 예외) 새 창을 쌓지 않는다
        _showing = true;
        try
        {
            var dlg = new FlowCrashDialog(appName ?? string.Empty, friendly, details, copyText, crashFolder);
            var owner = Controls.FlowDialogHelpers.ResolveOwner();
            // Centering moves from the screen to the owner only when a separate owner window is
            // found.
            if (owner != null && owner != dlg) { dlg.Owner = owner; dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            dlg.ShowDialog();
        }
        catch (Exception boxEx)
        { // 테마 상자 생성/표시 실패 — Win32 상자로 알린다. 여기서 또 던지면 UI 스레드가 죽어 창이 꺼진다.
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowCrashDialog), $"테마 상자 실패 → Win32 폴백: {boxEx.GetType().Name}: {boxEx.Message}");
            // The fallback text omits the details and copy text, so only the summary and hint
            // reach the user.
            FlowMessageBox.ShowNativeFallback($"{DorraTra.UI.Resources.Strings.CrashDlg_Heading}\n\n{friendly}\n\n{DorraTra.UI.Resources.Strings.CrashDlg_Hint}",
                string.IsNullOrWhiteSpace(appName) ? FlowStrings.ErrorTitle : appName, FlowMessageBoxIcon.Error);
        }
        finally { _showing = false; }
    }

    /// <summary>복사용 진단 본문 — 앱/버전/현재 UTC 시각/머신/OS/예외 전문(내부 예외 체인·StackTrace).</summary>
    internal static string BuildCopyText(Exception ex, string? appName) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{appName} {DorraTra.Core.Versioning.AppVersion.Display}{Environment.NewLine}"
            + $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC · {Environment.MachineName} · {Environment.OSVersion.VersionString}{Environment.NewLine}"
            + $"{ex}");
}

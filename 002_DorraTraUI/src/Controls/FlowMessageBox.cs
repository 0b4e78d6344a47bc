/*
 * Shows themed message, confirmation, save-changes, timed and typed-confirmation dialogs, and
 * returns what the user chose. Confirm, Show and AskSaveChanges run their work through
 * FlowDialogHelpers.OnUiThread so that background callers also get a box. A one-time cancellation
 * token is set per thread by CancelNextWith. Each core method reads and clears it,
 * OnUiThreadWithNextCancel carries it to the thread that runs the core, and when it fires it
 * closes the open window through that window's dispatcher. When TestResponder is set, Confirm,
 * Show, AskSaveChanges and ShowTimedCore return its answer without building a window. A
 * dont-ask-again key lets Show and ShowTimedCore return a stored result from
 * DialogSuppressionStore and save the user's new choice afterward.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DorraTra.Platform.Settings;
using System.Windows.Controls;
using DorraTra.Core.Logging;
using DorraTra.UI.Resources;
using DorraTra.UI.Views;
using Microsoft.Web.WebView2.Core;
namespace DorraTra.UI.Controls;

public static class FlowMessageBox
{
    // --- 테스트용 응답자 ---------------------
    // 설정되어 있으면 모든 호출이 창을 띄우지 않고, 인자
    // (메시지, 제목, 버튼, 아이콘)를 받아 이 응답자가 돌려준 값을 반환합니다.
    // 이 값이 null 이면 실제 FlowMessageBoxWindow가 동작합니다.
#pragma warning disable CC0034
    internal static System.Func<string, string, FlowDialogButtons, FlowMessageBoxIcon, FlowDialogResult>? TestResponder;
#pragma warning restore CC0034

    /// <summary>
    /// Thread-static, so a token set through CancelNextWith on one thread never reaches a box shown
    /// from another thread. Confirm and Show carry it themselves when OnUiThread marshals the core
    /// onto the dispatcher thread.
    /// </summary>
    [System.ThreadStatic]
    private static CancellationToken _nextCancel;

    /// <summary>Reads and clears this thread's one-time token, for a caller that carries it to another thread.</summary>
    internal static CancellationToken TakeNextCancel()
    {
        var token = _nextCancel;
        // Clearing the slot limits the token to a single box. A second call before anything is set
        // again returns default, which is a token that can never be cancelled.
        _nextCancel = default;
        return token;
    }

    /// <summary>
    /// The token is taken on the calling thread before marshaling because _nextCancel is
    /// thread-static, so the dispatcher thread's own slot would not hold it. This also clears the
    /// caller's slot even when the box runs on another thread.
    /// </summary>
    internal static T OnUiThreadWithNextCancel<T>(Func<T> core, Window? owner)
    {
        var token = TakeNextCancel();
        return FlowDialogHelpers.OnUiThread(() =>
        {
            // Puts the token into the slot of the thread that runs core. ConfirmCore and ShowCore
            // read it at entry and clear it again.
            _nextCancel = token;
            return core();
        }, owner);
    }

    /// <summary>
    /// 예/아니요 확인 상자를 UI 스레드에서 띄웁니다. 백그라운드 호출도 UI Dispatcher로 감싸 처리합니다.
    /// </summary>
    public static bool Confirm(
        string message,
        string? title = null,
        string? confirmText = null,
        string? cancelText = null,
        bool isDestructive = false,
        Window? owner = null) =>
        OnUiThreadWithNextCancel(
            () => ConfirmCore(message, title, confirmText, cancelText, isDestructive, owner),
            owner);

    /// <summary>
    /// Returns true only when the window ends with Yes. A token that is already cancelled returns
    /// false before any window or test responder is used.
    /// </summary>
    private static bool ConfirmCore(
        string message,
        string? title,
        string? confirmText,
        string? cancelText,
        bool isDestructive,
        Window? owner)
    {
        var cancel = _nextCancel;
        _nextCancel = default;
        if (cancel.IsCancellationRequested) return false;

        var icon = isDestructive
            ? FlowMessageBoxIcon.Warning
            : FlowMessageBoxIcon.Question;
        // If title is null and isDestructive is true, the box gets DeleteConfirmTitle with the
        // Warning icon; if isDestructive is false it gets ConfirmTitle with Question. An explicit
        // title replaces only the title, not the icon.
        var dialogTitle = title ?? (isDestructive
            ? FlowStrings.DeleteConfirmTitle
            : FlowStrings.ConfirmTitle);

        // The test path maps Yes to true and every other result to false. No cancellation callback
        // is registered on this path.
        if (TestResponder is not null)
            return TestResponder(message ?? string.Empty, dialogTitle,
                FlowDialogButtons.YesNo, icon) == FlowDialogResult.Yes;

        // When no owner is passed and ResolveOwner yields null, the window centers on the screen
        // instead of on an owner.
        var modalOwner = owner ?? FlowDialogHelpers.ResolveOwner();
        // Uses the same constructor argument order as ShowCore, with the copy button and the
        // dont-ask-again checkbox switched off.
        var window = new FlowMessageBoxWindow(dialogTitle, message ?? string.Empty,
            FlowDialogButtons.YesNo, icon, false, isDestructive, false)
        {
            Owner = modalOwner,
            WindowStartupLocation = modalOwner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
        };
        FlowDialogOwner.PrepareOwnerless(window);

        // A null or empty text keeps the window's default label for that button.
        if (!string.IsNullOrEmpty(confirmText))
            window.SetButtonText(FlowDialogResult.Yes, confirmText);
        if (!string.IsNullOrEmpty(cancelText))
            window.SetButtonText(FlowDialogResult.No, cancelText);

        // Registration happens only for a token that can be cancelled; disposing the default
        // registration does nothing. Cancel may fire on any thread, so the close is queued through
        // the window's dispatcher rather than run directly.
        var reg = cancel.CanBeCanceled
            ? cancel.Register(() =>
            {
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 사용자가 직접 닫은 뒤 취소가 늦게 들어오면 닫힌 창에 Close()를 부르지 않음.
                    try
                    {
                        if (window.IsVisible) window.Close();
                    }
                    catch (InvalidOperationException ex)
                    {
                        DiagLog.Warn(nameof(FlowMessageBox),
                            "확인 상자 취소 닫기 실패: " + ex.Message);
                    }
                }));
            })
            : default;

        try
        {
            // A close caused by the token ends ShowDialog like any other close. The return value
            // then comes from window.Result, so only a Result of Yes counts as confirmed.
            window.ShowDialog();
        }
        finally
        {
            // Disposing in finally unregisters the callback even if ShowDialog throws. A later
            // cancellation then queues no Close for this window.
            reg.Dispose();
        }

        return window.Result == FlowDialogResult.Yes;
    }

    /// <summary>
    /// 다음 한 번의 상자 호출에만 적용되는 취소 토큰을 설정합니다. <c>using</c>으로 감싸면
    /// 범위가 끝날 때 이전 값으로 되돌립니다.
    /// </summary>
    public static IDisposable CancelNextWith(CancellationToken token)
    {
        // The previous value is kept so nested scopes restore it. Example: CancelNextWith(A), then
        // CancelNextWith(B), then a Show call consumes B; disposing the inner scope puts A back,
        // so the next box sees A.
        var prev = _nextCancel;
        _nextCancel = token;
        return new NextCancelScope(prev);
    }

    /// <summary>
    /// Dispose writes _nextCancel of the thread that calls it, because the field is thread-static.
    /// Disposing on a different thread therefore restores that thread's slot, not the one the token
    /// was set on.
    /// </summary>
    private sealed class NextCancelScope : IDisposable
    {
        private readonly CancellationToken _prev;
        private bool _done;

        public NextCancelScope(CancellationToken prev) => _prev = prev;

        public void Dispose()
        {
            // The flag makes Dispose run once. A repeated dispose cannot overwrite a token set
            // after the first one.
            if (_done) return;
            _done = true;
            _nextCancel = _prev;
        }
    }

    /// <summary>
    /// Shows an Ok-only box with an empty title and no icon.
    /// </summary>
    public static FlowDialogResult Show(string message) =>
        Show(message, string.Empty, FlowDialogButtons.Ok, FlowMessageBoxIcon.None);

    /// <summary>
    /// This overload always uses the Ok button and only lets the icon and owner vary.
    /// </summary>
    public static FlowDialogResult Show(string message, string title, Window? owner = null,
        FlowMessageBoxIcon icon = FlowMessageBoxIcon.None) =>
        Show(message, title, FlowDialogButtons.Ok, icon, owner);

    public static FlowDialogResult Show(string message, string title,
        FlowDialogButtons buttons) =>
        Show(message, title, buttons, FlowMessageBoxIcon.None);

    /// <summary>
    /// 테마가 적용된 메시지 상자를 UI 스레드에서 띄우고 결과를 반환합니다.
    /// </summary>
    /// <param name="showCopyButton">null이면 오류/경고일 때 기본으로「복사」 버튼을 포함.</param>
    public static FlowDialogResult Show(
        string message,
        string title,
        FlowDialogButtons buttons,
        FlowMessageBoxIcon icon,
        Window? owner = null,
        bool? showCopyButton = null,
        bool isDestructive = false,
        string? dontAskAgainKey = null) =>
        OnUiThreadWithNextCancel(
            () => ShowCore(message, title, buttons, icon, owner, showCopyButton, isDestructive, dontAskAgainKey),
            owner);

    /// <summary>
    /// A token that is already cancelled returns None without showing anything. Otherwise the order
    /// is: test responder, remembered answer, then a real window.
    /// </summary>
    private static FlowDialogResult ShowCore(
        string message,
        string title,
        FlowDialogButtons buttons,
        FlowMessageBoxIcon icon,
        Window? owner,
        bool? showCopyButton,
        bool isDestructive,
        string? dontAskAgainKey)
    {
        var cancel = _nextCancel;
        _nextCancel = default;
        if (cancel.IsCancellationRequested) return FlowDialogResult.None;

        // The test path runs before the suppression lookup, so stored dont-ask-again answers never
        // affect a test responder's result.
        if (TestResponder is not null)
            return TestResponder(message ?? string.Empty, title ?? string.Empty, buttons, icon);

        // 이미 이 키로 「묻지 않음」이 기록돼 있으면 창을 띄우지 않고 바로 반환.
        if (!string.IsNullOrWhiteSpace(dontAskAgainKey))
        {
            // The stored value is an int cast back to FlowDialogResult. The cast does not check
            // that the number is a defined member.
            var remembered = DialogSuppressionStore.GetRememberedResult(dontAskAgainKey);
            if (remembered is { } code) return (FlowDialogResult)code;
        }

        var modalOwner = owner ?? FlowDialogHelpers.ResolveOwner();
        // An explicit showCopyButton always wins. With null, the copy button appears only for
        // Error or Warning icons while AutoCopyButtonForErrors is true. Example: Info with null
        // gives false; Error with null and the default setting gives true.
        var includeCopy = showCopyButton ?? (AutoCopyButtonForErrors
            && (icon == FlowMessageBoxIcon.Error || icon == FlowMessageBoxIcon.Warning));
        // The last argument shows the dont-ask-again checkbox only when a non-blank key was
        // passed.
        var window = new FlowMessageBoxWindow(title ?? string.Empty, message ?? string.Empty, buttons, icon, includeCopy, isDestructive, !string.IsNullOrWhiteSpace(dontAskAgainKey))
        {
            Owner = modalOwner,
            WindowStartupLocation = modalOwner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner,
        };
        FlowDialogOwner.PrepareOwnerless(window);

        var reg = cancel.CanBeCanceled
            ? cancel.Register(() =>
            {
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 사용자가 직접 닫은 뒤 취소가 늦게 들어오면 닫힌 창에 Close()를 부르지 않음.
                    try
                    {
                        if (window.IsVisible) window.Close();
                    }
                    catch (InvalidOperationException ex)
                    {
                        DiagLog.Warn(nameof(FlowMessageBox),
                            "취소 닫기 실패: " + ex.Message);
                    }
                }));
            })
            : default;

        try
        {
            window.ShowDialog();
        }
        finally
        {
            reg.Dispose();
        }

        // 체크박스가 켜 있고 의도된(닫힘·취소가 아닌) 결과일 때만 기록합니다.
        var shouldRemember = !string.IsNullOrWhiteSpace(dontAskAgainKey)
            && window.DontAskAgainChecked
            && window.Result is not (FlowDialogResult.None or FlowDialogResult.Cancel);
        // Example: with the box checked the user clicks No, so No is stored. The next Show with
        // the same key returns No from the store without opening a window.
        if (shouldRemember)
            DialogSuppressionStore.Remember(dontAskAgainKey!, (int)window.Result);

        return window.Result;
    }


    // 자주 쓰는 간단 헬퍼
    public static FlowDialogResult Info(string message, string? title = null, Window? owner = null) =>
        Show(message, title ?? FlowStrings.InfoTitle, FlowDialogButtons.Ok, FlowMessageBoxIcon.Info, owner);

    /// <summary>
    /// Like the other wrappers, a null title falls back to a standard FlowStrings title.
    /// </summary>
    public static FlowDialogResult Success(string message, string? title = null, Window? owner = null) =>
        Show(message, title ?? FlowStrings.SuccessTitle, FlowDialogButtons.Ok, FlowMessageBoxIcon.Success, owner);

    public static FlowDialogResult Warning(string message, string? title = null, Window? owner = null) =>
        Show(message, title ?? FlowStrings.WarningTitle, FlowDialogButtons.Ok, FlowMessageBoxIcon.Warning, owner);

    /// <summary>
    /// The copy button appears by default here, because showCopyButton stays null and the icon is
    /// Error.
    /// </summary>
    public static FlowDialogResult Error(string message, string? title = null, Window? owner = null) =>
        Show(message, title ?? FlowStrings.ErrorTitle, FlowDialogButtons.Ok, FlowMessageBoxIcon.Error, owner);

    /// <summary>
    /// Question and ConfirmDestructive are the only wrappers that pass a dontAskAgainKey through to
    /// Show.
    /// </summary>
    public static FlowDialogResult Question(string message, string? title = null,
        FlowDialogButtons buttons = FlowDialogButtons.YesNo, Window? owner = null,
        string? dontAskAgainKey = null) =>
        Show(message, title ?? FlowStrings.ConfirmTitle, buttons, FlowMessageBoxIcon.Question, owner,
            dontAskAgainKey: dontAskAgainKey);

    /// <summary>파괴적 작업 — 붉은 버튼 (예/아니요).</summary>
    public static FlowDialogResult ConfirmDestructive(string message, string? title = null,
        Window? owner = null, string? dontAskAgainKey = null) =>
        Show(message, title ?? FlowStrings.DeleteConfirmTitle, FlowDialogButtons.YesNo, FlowMessageBoxIcon.Warning,
            owner, showCopyButton: false, isDestructive: true, dontAskAgainKey: dontAskAgainKey);

    /// <summary>테마 상자를 띄우지 못할 때 WPF MessageBox로 넘김.</summary>
    public static void ErrorWithNativeFallback(string message, string title, Window? owner = null)
    {
        // Any exception from Show, including one raised while marshaling to the UI thread, is
        // logged with its type name. The same message and title are then shown in the native box.
        try
        {
            Show(message, title, FlowDialogButtons.Ok, FlowMessageBoxIcon.Error, owner);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowMessageBox),
                "테마 상자 실패 → Win32 폴백: " + ex.GetType().Name + ": " + ex.Message);
            ShowNativeFallback(message, title, FlowMessageBoxIcon.Error);
        }
    }

    public static void ShowNativeFallback(string message, string title,
        FlowMessageBoxIcon icon = FlowMessageBoxIcon.Error)
    {
        // Success and Info both map to Information. None and any other value show no image.
        var img = icon switch
        {
            FlowMessageBoxIcon.Error => MessageBoxImage.Error,
            FlowMessageBoxIcon.Warning => MessageBoxImage.Warning,
            FlowMessageBoxIcon.Question => MessageBoxImage.Question,
            FlowMessageBoxIcon.Success or FlowMessageBoxIcon.Info => MessageBoxImage.Information,
            _ => MessageBoxImage.None
        };
        // A failure of the native box is only logged, so the caller goes on without a dialog.
        try
        {
            MessageBox.Show(message ?? string.Empty, title ?? string.Empty,
                MessageBoxButton.OK, img);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowMessageBox),
                "Win32 폴백도 실패: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// 미저장 변경이 있는 상태로 창을 닫으려 할 때 쓰는
    /// 저장 여부 확인 상자(저장 / 저장 안 함 / 취소)를 띄우고 그 결과를 반환합니다.
    /// </summary>
    /// <remarks>
    /// 문구는 호출부가 넘기지 않으면 <see cref="DorraTra.UI.Resources.SettingsShellStrings"/>의
    /// 표준 제목과 본문을 씁니다.
    /// </remarks>
    public static FlowDialogResult AskSaveChanges(
        string? message = null, string? title = null, Window? owner = null)
    {
        // Unlike Confirm and Show, this calls OnUiThread directly and never reads _nextCancel. A
        // token set by CancelNextWith stays pending for the next box. Yes means save, No means
        // don't save, and Cancel means stay.
        return FlowDialogHelpers.OnUiThread(() =>
        {
            var saveChangesMessage = message ?? SettingsShellStrings.SS_CloseUnsavedMessage;
            var saveChangesTitle = title ?? SettingsShellStrings.SS_CloseUnsavedTitle;

            if (TestResponder is not null)
                return TestResponder(
                    saveChangesMessage,
                    saveChangesTitle,
                    FlowDialogButtons.YesNoCancel,
                    FlowMessageBoxIcon.Question);

            var modalOwner = owner ?? FlowDialogHelpers.ResolveOwner();
            // The window is built without an owner. Owner and startup position are set here, after
            // construction.
            var window = CreateSaveChangesWindow(saveChangesMessage, saveChangesTitle);
            window.Owner = modalOwner;
            window.WindowStartupLocation = modalOwner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner;
            FlowDialogOwner.PrepareOwnerless(window);
            window.ShowDialog();
            return window.Result;
        }, owner);
    }

    /// <summary>
    /// Builds a YesNoCancel Question box with no copy button, no destructive styling and no
    /// checkbox. Yes and No are relabeled Save and Don't Save, and Cancel keeps its default label.
    /// </summary>
    internal static FlowMessageBoxWindow CreateSaveChangesWindow(string message, string title)
    {
        var window = new FlowMessageBoxWindow(title, message,
            FlowDialogButtons.YesNoCancel, FlowMessageBoxIcon.Question, false, false, false)
        {
        };
        window.SetButtonText(FlowDialogResult.Yes, SettingsShellStrings.SS_Save);
        window.SetButtonText(FlowDialogResult.No, SettingsShellStrings.SS_DontSave);
        return window;
    }

    /// <summary>
    /// 시간 제한 확인 상자의 실제 구현입니다. 모달이면 결과를 바로 돌려주고, 모달이 아니면 창을
    /// 맨 위에 띄운 뒤 null을 돌려주고 닫힐 때 <paramref name="onClosed"/>로 결과를 넘깁니다.
    /// </summary>
    internal static TimedConfirmOutcome? ShowTimedCore(
        TimedConfirmRequest r, TimedConfirmPolicy policy, bool modal,
        Action<TimedConfirmOutcome>? onClosed)
    {
        var cancel = _nextCancel;
        _nextCancel = default;
        // The request's own token wins whenever it can be cancelled. Otherwise the one-time token
        // is used, and that slot is cleared either way. Example: r.CancellationToken is default
        // and CancelNextWith(T) is pending, so effective is T.
        var effective = r.CancellationToken.CanBeCanceled ? r.CancellationToken : cancel;
        if (effective.IsCancellationRequested)
            return new TimedConfirmOutcome(FlowDialogResult.None, false, TimedConfirmReason.Cancelled, r.Kind);

        var icon = r.Icon ?? (r.IsDestructive ? FlowMessageBoxIcon.Warning : FlowMessageBoxIcon.Question);
        var dialogTitle = r.Title ?? (r.IsDestructive ? FlowStrings.DeleteConfirmTitle : FlowStrings.ConfirmTitle);

        // A test responder's answer is reported with the User reason and is never marked as
        // auto-selected.
        if (TestResponder is not null)
            return new TimedConfirmOutcome(TestResponder(r.Message, dialogTitle, r.Buttons, icon), false, TimedConfirmReason.User, r.Kind);

        if (!string.IsNullOrWhiteSpace(r.DontAskAgainKey))
        {
            var remembered = DialogSuppressionStore.GetRememberedResult(r.DontAskAgainKey);
            // The Remembered reason lets callers tell a stored answer apart from a live click.
            if (remembered is { } code)
                return new TimedConfirmOutcome((FlowDialogResult)code, false, TimedConfirmReason.Remembered, r.Kind);
        }

        var modalOwner = r.Owner ?? FlowDialogHelpers.ResolveOwner();
        var window = new FlowMessageBoxWindow(dialogTitle, r.Message, r.Buttons, icon, false, r.IsDestructive, !string.IsNullOrWhiteSpace(r.DontAskAgainKey))
        {
            Owner = modalOwner,
            WindowStartupLocation = modalOwner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };

        // FlowTimedConfirm.ResultFor turns the logical Yes or No choice into the result value for
        // r.Buttons, so the custom label lands on the button that produces that result.
        if (!string.IsNullOrEmpty(r.YesText))
            window.SetButtonText(FlowTimedConfirm.ResultFor(TimedConfirmChoice.Yes, r.Buttons), r.YesText!);
        if (!string.IsNullOrEmpty(r.NoText))
            window.SetButtonText(FlowTimedConfirm.ResultFor(TimedConfirmChoice.No, r.Buttons), r.NoText!);

        // The countdown is configured only when the policy is enabled. Its default result is
        // resolved against the same button set.
        if (policy.Enabled)
            window.ConfigureCountdown(policy.Seconds, FlowTimedConfirm.ResultFor(policy.Choice, r.Buttons), policy.PauseOnActivity);
        // In unattended mode ShowActivated is false, so the window appears without taking focus.
        if (policy.Unattended)
            window.ShowActivated = false;

        // A non-modal box is topmost and shows in the taskbar only when it has no owner.
        if (!modal)
        {
            window.Topmost = true;
            window.ShowInTaskbar = modalOwner is null;
        }

        var reg = effective.CanBeCanceled
            ? effective.Register(() => window.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (window.IsVisible) window.Close();
                }
                catch (InvalidOperationException ex)
                {
                    DiagLog.Warn(nameof(FlowMessageBox), "시간 제한 상자 취소 닫기 실패: " + ex.Message);
                }
            })))
            : default;

        // Reads the window's state, so it must run only after the window has closed: after
        // ShowDialog returns, or from Closed. Auto-selection comes first: a countdown result is
        // CountdownElapsed, a None result (including a cancellation close) is Cancelled, and
        // anything else is User. Auto-selected results are never remembered, even when the
        // checkbox is on.
        TimedConfirmOutcome BuildOutcome()
        {
            var reason = window.AutoSelected ? TimedConfirmReason.CountdownElapsed
                : window.Result == FlowDialogResult.None ? TimedConfirmReason.Cancelled
                : TimedConfirmReason.User;
            var willRemember = !window.AutoSelected && !string.IsNullOrWhiteSpace(r.DontAskAgainKey)
                && window.DontAskAgainChecked
                && window.Result is not (FlowDialogResult.None or FlowDialogResult.Cancel);
            if (willRemember)
                DialogSuppressionStore.Remember(r.DontAskAgainKey!, (int)window.Result);
            return new TimedConfirmOutcome(window.Result, window.AutoSelected, reason, r.Kind);
        }

        if (modal)
        {
            try
            {
                window.ShowDialog();
            }
            finally
            {
                reg.Dispose();
            }

            return BuildOutcome();
        }

        // The handler is attached before Show so it sees the close. It disposes the registration,
        // then builds the outcome. The outcome is built, and a checked choice stored, even when
        // onClosed is null.
        window.Closed += (_, _) =>
        {
            reg.Dispose();
            onClosed?.Invoke(BuildOutcome());
        };
        window.Show();
        // Null tells the caller that the result will arrive through onClosed.
        return null;
    }

    /// <summary>
    /// 입력란에 정확한 글자를 적어야 확인되는 파괴적 작업용 상자. 글자가 일치하지 않으면 「확인」이
    /// 켜지지 않습니다.
    /// </summary>
    public static bool ConfirmTyped(
        string message,
        string requiredText,
        string? title = null,
        string? confirmText = null,
        Window? owner = null)
    {
        // Throws for a null or empty requiredText before anything is built. This method does not
        // use OnUiThread, TestResponder or _nextCancel, so it creates its controls on the calling
        // thread.
        ArgumentException.ThrowIfNullOrEmpty(requiredText);

        var window = new FlowWindow
        {
            Title = title ?? FlowStrings.DeleteConfirmTitle,
            Owner = owner,
            IsDialog = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        // Starts disabled and is enabled only by TextChanged when the text matches. The Click
        // handler checks the match again before setting DialogResult.
        var ok = new FlowButton
        {
            Content = confirmText ?? FlowStrings.Ok,
            Variant = FlowButtonVariant.DangerSoft,
            IsDefault = true,
            IsEnabled = false,
            MinWidth = 84,
        };
        // IsCancel binds Escape to this button, which closes the modal window with a false result.
        var cancel = new FlowButton
        {
            Content = FlowStrings.Cancel,
            IsCancel = true,
            MinWidth = 84,
            Margin = new Thickness(0, 0, 8, 0),
        };
        var box = new TextBox { Margin = new Thickness(0, 0, 0, 16), MinWidth = 360 };
        box.TextChanged += (_, _) => ok.IsEnabled = TypedMatches(box.Text, requiredText);
        ok.Click += (_, _) =>
        {
            if (TypedMatches(box.Text, requiredText))
                window.DialogResult = true;
        };

        // Only the literal {0} is replaced; any other braces in the resource text are left as they
        // are.
        var hint = new TextBlock
        {
            Text = Strings.Dialog_TypeToConfirmFormat.Replace("{0}", requiredText, StringComparison.Ordinal),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // A resource reference, unlike a one-time lookup, follows later changes to the CaptionText
        // style.
        hint.SetResourceReference(FrameworkElement.StyleProperty, "CaptionText");

        window.Content = new StackPanel
        {
            Margin = new Thickness(20, 16, 20, 16),
            MaxWidth = 440,
            Children =
            {
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) },
                hint,
                box,
                new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, ok },
                },
            },
        };
        // Focus waits for Loaded so typing goes straight into the box.
        window.Loaded += (_, _) => box.Focus();
        // ShowDialog returns bool?. Cancel, Escape or the title bar close give false or null, and
        // both become false.
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// 앞뒤 공백을 제외하고 대소문자까지 정확히 일치해야 통과합니다. 요구 글자가 비어 있으면 통과하지 않습니다.
    /// </summary>
    internal static bool TypedMatches(string? input, string requiredText)
    {
        // Both sides are trimmed and compared by ordinal, so case must match. Example: required
        // "DELETE" with input "  DELETE " passes, while "delete" fails.
        if (string.IsNullOrEmpty(requiredText))
            return false;
        return string.Equals((input ?? string.Empty).Trim(), requiredText.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// 오류·경고 안내에 <b>복사</b> 보조 버튼을 기본으로 넣을지(기본 켜짐). 테스트·정책에서 끌 수 있음.
    /// </summary>
    public static bool AutoCopyButtonForErrors { get; set; } = true;
}

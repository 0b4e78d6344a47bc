/*
 * Shows a modal prompt that collects one string through one of three editors (a text box, a
 * password box or a code entry control), chosen once by the mode passed to the constructor. Before
 * showing the window, the caller can attach a synchronous check, an asynchronous check, a length
 * limit, code settings and an optional checkbox. Enter and the confirm button both go through
 * Confirm. Confirm reads the active editor's text, runs the synchronous check, and then either
 * starts the asynchronous check or accepts. Errors appear in one shared error line that any edit
 * hides again, and Finish records Outcome before closing the window in either modal or modeless
 * use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorraTra.UI.Controls;
using DorraTra.UI.Services;

namespace DorraTra.UI.Views;

/// <summary>
/// 플로우 입력 모달.
/// </summary>
public partial class FlowInputDialogWindow : FlowWindow
{
    /// <summary>
    /// Fixed at construction; it decides which editor CurrentText reads and which one FocusInput
    /// targets.
    /// </summary>
    private readonly FlowInputMode _mode;
    /// <summary>
    /// True only while an asynchronous check is being awaited, so repeated confirms do not start a
    /// second check.
    /// </summary>
    private bool _validating;

    /// <summary>
    /// Set only when the input is accepted; it stays empty after a cancel or a failed check.
    /// </summary>
    public string InputText { get; private set; } = string.Empty;

    /// <summary>
    /// Returns an error message to show, or null or empty to accept; any exception it throws is
    /// turned into a readable message.
    /// </summary>
    internal Func<string, string?>? Validate { get; set; }

    /// <summary>
    /// When set, acceptance waits for this check, which runs after Validate passes.
    /// </summary>
    internal Func<string, Task<string?>>? ValidateAsync { get; set; }

    public FlowInputDialogWindow(string title, string message, string? defaultValue, string? placeholder, FlowInputMode mode)
    {
        InitializeComponent();
        // 최대 높이 = 작업 영역의 80%.
        MaxHeight = SystemParameters.WorkArea.Height * 0.8;
        // The window handle exists by this point, so the work area of the owner's monitor can
        // replace the primary-screen estimate; on failure the earlier 80% value stays.
        SourceInitialized += (_, _) =>
        {
            // 다중 모니터 — 소유 창(없으면 이 창)이 걸린 모니터의 작업 영역 기준 최대 높이.
            try { MaxHeight = MonitorGeometry.GetWorkArea((Window?)Owner ?? this).Height * 0.8; }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowInputDialogWindow", "작업 영역 조회 실패: " + ex.Message); }
        };
        _mode = mode;

        Title = title ?? string.Empty;
        TitleText.Text = title ?? string.Empty;
        MessageText.Text = message ?? string.Empty;
        TitleText.Visibility = string.IsNullOrEmpty(TitleText.Text) ? Visibility.Collapsed : Visibility.Visible;
        MessageText.Visibility = string.IsNullOrEmpty(MessageText.Text) ? Visibility.Collapsed : Visibility.Visible;

        // PasswordBox has no placeholder of its own, so a separate text element is shown and
        // hidden by UpdatePasswordPlaceholder.
        if (mode == FlowInputMode.Password)
        {
            PasswordHost.Visibility = Visibility.Visible;
            InputBox.Visibility = Visibility.Collapsed;
            PasswordBoxControl.Password = defaultValue ?? string.Empty;
            PasswordPlaceholder.Text = placeholder ?? string.Empty;
            PasswordBoxControl.PasswordChanged += (_, _) =>
            {
                UpdatePasswordPlaceholder();
                ClearError();
            };
            UpdatePasswordPlaceholder();
            PasswordBoxControl.SelectAll();
        }
        else if (mode == FlowInputMode.Code)
        {
            InputBox.Visibility = Visibility.Collapsed;
            PasswordHost.Visibility = Visibility.Collapsed;
            CodeInput.Visibility = Visibility.Visible;
            CodeInput.Value = defaultValue ?? string.Empty;
            CodeInput.Completed += (_, _) => ClearError();
            // A routed handler on the control catches TextChanged raised by text boxes inside it,
            // so typing anywhere in the code clears the error.
            CodeInput.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => ClearError()));
        }
        else
        {
            InputBox.Visibility = Visibility.Visible;
            PasswordHost.Visibility = Visibility.Collapsed;
            InputBox.Text = defaultValue ?? string.Empty;
            InputBox.Placeholder = placeholder ?? string.Empty;
            InputBox.SelectAll();
            InputBox.TextChanged += (_, _) => ClearError();
        }

        ConfirmButton.Click += OnConfirm;
        CancelButton.Click += OnCancel;
        Loaded += OnLoaded;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// The placeholder shows only when the password is empty and there is placeholder text; for
    /// example, with no placeholder it stays hidden even on an empty box.
    /// </summary>
    private void UpdatePasswordPlaceholder()
    {
        PasswordPlaceholder.Visibility = string.IsNullOrEmpty(PasswordBoxControl.Password) && !string.IsNullOrEmpty(PasswordPlaceholder.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// No select-all here, because the constructor already selected the default value.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        FocusInput(selectAll: false);
    }

    /// <summary>
    /// Called on load and after every error; selectAll is true after an error so the rejected value
    /// can be typed over. Code mode ignores selectAll and moves to the first empty cell.
    /// </summary>
    private void FocusInput(bool selectAll)
    {
        switch (_mode)
        {
            case FlowInputMode.Password:
                PasswordBoxControl.Focus();
                Keyboard.Focus(PasswordBoxControl);
                if (selectAll)
                {
                    PasswordBoxControl.SelectAll();
                }

                break;

            case FlowInputMode.Code:
                CodeInput.FocusFirstEmpty();
                break;

            default:
                InputBox.Focus();
                Keyboard.Focus(InputBox);
                if (selectAll)
                {
                    InputBox.SelectAll();
                }

                break;
        }
    }

    /// <summary>
    /// Zero or negative leaves the limits unchanged; the code editor's length comes from SetCode
    /// instead.
    /// </summary>
    internal void SetMaxLength(int maxLength)
    {
        if (maxLength <= 0)
        {
            return;
        }

        InputBox.MaxLength = maxLength;
        PasswordBoxControl.MaxLength = maxLength;
    }

    internal void SetCode(int length, bool allowLetters)
    {
        CodeInput.AllowLetters = allowLetters;
        CodeInput.Length = length;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter=확인(자동 반복은 무시), Esc·Ctrl+B=취소.
        if (e.Key == Key.Enter)
        {
            // A held Enter key is swallowed so auto-repeat cannot confirm again while a check is
            // pending.
            if (e.IsRepeat)
            {
                e.Handled = true;
                return;
            }

            // 포커스된 버튼이 있으면 Enter를 그 버튼에 맡긴다.
            if (DialogKeyRouting.TryClickFocusedButton(e))
            {
                return;
            }

            Confirm();
            e.Handled = true;
            return;
        }

        // Modifiers must equal Control exactly, so Ctrl+Shift+B does not cancel.
        if (e.Key == Key.Escape || (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control))
        {
            Cancel();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Makes the checkbox visible; the hint line is hidden when hint is null or empty.
    /// </summary>
    internal void SetOption(string label, bool isChecked, string? hint)
    {
        OptionCheck.Content = label;
        OptionCheck.IsChecked = isChecked;
        OptionCheck.Visibility = Visibility.Visible;
        OptionHint.Text = hint ?? string.Empty;
        OptionHint.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
    }

    internal bool OptionChecked => OptionCheck.IsChecked == true;

    /// <summary>
    /// While a check is running, this returns the "checking" status text, because that status
    /// shares the same element.
    /// </summary>
    internal string? ErrorMessage => ErrorText.Visibility == Visibility.Visible ? ErrorText.Text : null;

    internal string CurrentText => _mode switch
    {
        FlowInputMode.Password => PasswordBoxControl.Password,
        FlowInputMode.Code => CodeInput.Value ?? string.Empty,
        _ => InputBox.Text ?? string.Empty,
    };

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Cancel();
    }

    /// <summary>
    /// Returns true only when the input is accepted right away. False covers both a rejection and
    /// an asynchronous check that has started, so callers read Outcome for the final result.
    /// </summary>
    internal bool Confirm()
    {
        string text = CurrentText;

        string? error = null;
        try
        {
            // With no Validate set, error stays null and the input counts as valid.
            error = Validate?.Invoke(text);
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn("FlowInputDialog", $"검사 함수 예외: {ex}");
            error = DorraTra.Core.Diagnostics.FriendlyExceptionMessage.Describe(ex, false);
        }

        if (!string.IsNullOrEmpty(error))
        {
            ShowError(error);
            return false;
        }

        if (ValidateAsync is not null)
        {
            // Not awaited; the result arrives later through Outcome and the window closing.
            _ = ConfirmAfterAsyncCheck(text);
            return false;
        }

        InputText = text;
        Finish(true);
        return true;
    }

    /// <summary>
    /// While a check is pending, a re-entry returns false at once. SetBusy disables the editors so
    /// the text under check cannot change.
    /// </summary>
    internal async Task<bool> ConfirmAfterAsyncCheck(string text)
    {
        if (_validating || ValidateAsync is null)
        {
            return false;
        }

        _validating = true;
        SetBusy(true);
        string? error;
        try
        {
            error = await ValidateAsync(text);
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn("FlowInputDialog", $"비동기 검사 예외: {ex}");
            error = DorraTra.Core.Diagnostics.FriendlyExceptionMessage.Describe(ex, false);
        }
        finally
        {
            // Cleared in finally so a check that throws does not block later confirms.
            _validating = false;
        }

        // 검사 대기 중 이미 닫혔으면(Outcome 설정됨) 더 처리하지 않는다.
        if (Outcome.HasValue)
        {
            return false;
        }

        // Restores the error brush and hides the "checking" line before any error is shown.
        SetBusy(false);
        if (!string.IsNullOrEmpty(error))
        {
            ShowError(error);
            return false;
        }

        InputText = text;
        Finish(true);
        return true;
    }

    /// <summary>
    /// Reuses the error line as a status line in the secondary brush; clearing switches back to the
    /// error brush so later errors show in error colour.
    /// </summary>
    private void SetBusy(bool busy)
    {
        ConfirmButton.IsEnabled = !busy;
        InputBox.IsEnabled = !busy;
        PasswordBoxControl.IsEnabled = !busy;
        CodeInput.IsEnabled = !busy;
        if (busy)
        {
            ErrorText.Text = DorraTra.UI.Resources.Strings.Input_Checking;
            ErrorText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            ErrorText.Visibility = Visibility.Visible;
        }
        else
        {
            ErrorText.SetResourceReference(TextBlock.ForegroundProperty, "StatusErrorBrush");
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        FocusInput(selectAll: true);
    }

    private void ClearError()
    {
        if (ErrorText.Visibility != Visibility.Visible)
        {
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        ErrorText.Text = string.Empty;
    }

    private void Cancel()
    {
        Finish(ok: false);
    }

    /// <summary>
    /// Null while the window is open, true after accept, false after cancel; the async path also
    /// uses it to detect that the window already closed.
    /// </summary>
    internal bool? Outcome { get; private set; }

    /// <summary>
    /// Outcome is set first so a pending async check sees the closure. IsThreadModal is
    /// thread-wide: if another modal loop is running, setting DialogResult on a window shown with
    /// Show() throws, and Close is used instead.
    /// </summary>
    private void Finish(bool ok)
    {
        Outcome = ok;
        if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
        {
            try { DialogResult = ok; }
            catch (InvalidOperationException) { Close(); }
        }
        else
        {
            Close();   // Show()로 띄운 비모달 창 — DialogResult 설정 시 InvalidOperationException
        }
    }
}

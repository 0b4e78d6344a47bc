/*
 * Event handlers for a demo tab that fire each feedback API with fixed sample text: modal message
 * boxes, input dialogs, alert-center notices, and toasts shown either globally or inside the
 * InlineToastHost panel. Handlers that get a result back (confirmations, prompts, the destructive
 * alert) show a follow-up only when the answer is Yes or the entered text is non-empty. One
 * counter field is shared by several toast handlers, so successive toasts carry increasing
 * numbers. The progress-toast handler is async and stops early once the control is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using DorraTra.UI.Controls;
using DorraTra.UI.Services;
using S = DorraTra.UI.Resources.Strings;

namespace DorraTra.UI.Views.Showcase;

/// <summary>Demo tab: FlowMessageBox / FlowInputDialog / FlowAlertCenter / FlowToast scenarios.</summary>
public partial class ShowcaseFeedback : UserControl
{
    /// <summary>
    /// Shared by the info, tagged and inline-panel info toasts. It is pre-incremented, so the first
    /// toast shows #1 and numbering keeps rising across those handlers rather than restarting per
    /// button.
    /// </summary>
    private int _toastCounter;
    
    public ShowcaseFeedback()
    {
        InitializeComponent();
    }

    // ── FlowMessageBox ──
    private void OnShowInfoMsg(object sender, RoutedEventArgs e) =>
        FlowMessageBox.Info(S.FileUploadComplete, S.Done_2);

    private void OnShowSuccessMsg(object sender, RoutedEventArgs e) =>
        FlowMessageBox.Success(S.AllChangesSaved, S.Saved_2);

    private void OnShowWarnMsg(object sender, RoutedEventArgs e) =>
        FlowMessageBox.Warning("디스크 공간이 부족합니다.\n임시 파일을 정리하시겠습니까?", S.Common_Warning);

    private void OnShowErrorMsg(object sender, RoutedEventArgs e) =>
        FlowMessageBox.Error("서버에 연결할 수 없습니다.\n네트워크 상태를 확인해주세요.", S.Common_Error);

    private void OnShowConfirm(object sender, RoutedEventArgs e)
    {
        var result = FlowMessageBox.Question("이 항목을 정말 삭제하시겠습니까?\n되돌릴 수 없습니다.", S.ConfirmDelete, FlowDialogButtons.YesNo);
        // Only a Yes result triggers the follow-up message; any other result leaves the demo
        // silent.
        if (result == FlowDialogResult.Yes)
            FlowMessageBox.Info(S.DeletedSimulated);
    }

    private void OnShowDestructiveConfirm(object sender, RoutedEventArgs e)
    {
        // Same flow as OnShowConfirm, but through ConfirmDestructive; the simulated-delete notice
        // still needs a Yes result.
        var result = FlowMessageBox.ConfirmDestructive(
            "선택한 호스트 3개를 영구 삭제하시겠습니까?\n\n" +
            "• alpha-pc\n" +
            "• beta-laptop\n" +
            "• gamma-server\n\n" +
            "관련 페어링 정보도 함께 제거됩니다.",
            S.DeleteHost);
        if (result == FlowDialogResult.Yes)
            FlowMessageBox.Info(S.DeletedSimulated);
    }

    // ── FlowInputDialog ──
    private void OnAskName(object sender, RoutedEventArgs e)
    {
        var result = FlowInputDialog.Prompt(S.EnterAName, S.Name_2, placeholder: S.EGGuard);
        // IsNullOrEmpty covers both a null result and an empty entry, so either one skips the
        // greeting.
        if (!string.IsNullOrEmpty(result))
            FlowMessageBox.Info("안녕하세요, " + result + "님!");
    }

    private void OnAskPassword(object sender, RoutedEventArgs e)
    {
        var result = FlowInputDialog.PromptPassword(S.EnterYourPasswordToContinue);
        // Only the length of the entered password is echoed back, never its text.
        if (!string.IsNullOrEmpty(result))
            FlowMessageBox.Info($"입력 길이: {result.Length}자");
    }

    // ── FlowAlertCenter ──
    private void OnAlertCriticalDestructive(object sender, RoutedEventArgs e)
    {
        // With isDestructive set, the alert returns a result that is checked against Yes.
        var result = FlowAlertCenter.Critical(
            "선택한 페어링을 정말 제거하시겠습니까? 되돌릴 수 없습니다.",
            "페어링 제거",
            isDestructive: true);
        if (result == FlowDialogResult.Yes)
            FlowAlertCenter.Success("페어링이 제거되었습니다.");
    }

    private void OnAlertError(object sender, RoutedEventArgs e) =>
        FlowAlertCenter.Error("서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.", "연결 실패");

    private void OnAlertWarning(object sender, RoutedEventArgs e) =>
        FlowAlertCenter.Warning("저장 공간이 90% 이상 찼습니다.", "저장 공간 경고");

    private void OnAlertInfo(object sender, RoutedEventArgs e) =>
        FlowAlertCenter.Info("새 버전 0.2.0이 준비되었습니다.", "업데이트 알림");

    private void OnAlertSuccess(object sender, RoutedEventArgs e) =>
        FlowAlertCenter.Success("변경 사항이 저장되었습니다.");

    // ── FlowToast ──
    private void OnFireInfoToast(object sender, RoutedEventArgs e) =>
        FlowToastHost.Show($"일반 알림 #{++_toastCounter}", FlowToastType.Info, 3, title: S.Info);

    /// <summary>
    /// Toast durations here grow with severity: 3 for info and success, 4 for warning, 5 for error.
    /// </summary>
    private void OnFireSuccessToast(object sender, RoutedEventArgs e) =>
        FlowToastHost.Show(S.TheOperationCompletedSuccessfully, FlowToastType.Success, 3, title: S.Done_2);

    private void OnFireWarningToast(object sender, RoutedEventArgs e) =>
        FlowToastHost.Show(S.LessThan10DiskSpaceRemaining, FlowToastType.Warning, 4, title: S.Caution_2);

    private void OnFireErrorToast(object sender, RoutedEventArgs e) =>
        FlowToastHost.Show(S.NetworkRequestFailedTimeout, FlowToastType.Error, 5, title: S.Common_Error);

    private void OnFireActionToast(object sender, RoutedEventArgs e)
    {
        // Unlike the other toasts, this one passes a duration of 0 and two actions: the primary
        // action opens a message box, and the secondary action's callback does nothing.
        FlowToastHost.Show(
            S.ReadyToInstallProceedNow,
            FlowToastType.Info,
            durationSeconds: 0,
            primaryAction: new FlowToastAction(S.Now, () => FlowMessageBox.Info(S.StartInstallSim)),
            secondaryAction: new FlowToastAction(S.Later_2, () => { /* nothing */ }),
            title: S.Update);
    }

    private async void OnFireProgressToast(object sender, RoutedEventArgs e)
    {
        var handle = FlowToastHost.ShowProgress(S.Uploading_2, "backup.tar.gz");
        // Steps from 0 to 100 inclusive in fives, which gives 21 updates with a 250 ms wait after
        // each, about 5.25 s in all. i / 100.0 maps the step to a 0.0–1.0 fraction, for example 35
        // → 0.35.
        for (int i = 0; i <= 100; i += 5)
        {
            handle.Update(i / 100.0, $"{i}%  (데모)");
            await System.Threading.Tasks.Task.Delay(250);
            // After each await the tab may have been unloaded. The handle is then completed with
            // an empty message and the loop exits instead of updating further.
            if (!IsLoaded)
            {
                handle.Complete("");
                return;
            }
        }
        // Reached only when every step ran while the control stayed loaded.
        handle.Complete(S.UploadComplete);
    }

    private void OnFireTaggedToast(object sender, RoutedEventArgs e)
    {
        // Each click reuses the same tag string with a new number from the shared counter.
        int n = ++_toastCounter;
        FlowToastHost.Show($"상태 업데이트 #{n}", FlowToastType.Info, 3,
            tag: "demo-status-tag", title: S.Status);
    }

    // ── Inline panel toasts ──
    private void OnPanelInfo(object sender, RoutedEventArgs e) =>
        FlowToastHost.ShowInPanel(InlineToastHost, $"패널 내부 알림 #{++_toastCounter}", FlowToastType.Info, 4, S.Notifications_2);

    /// <summary>
    /// The inline variants pass InlineToastHost, a panel from this view's XAML, as the target
    /// instead of using the global toast host.
    /// </summary>
    private void OnPanelSuccess(object sender, RoutedEventArgs e) =>
        FlowToastHost.ShowInPanel(InlineToastHost, S.FileCompressionComplete, FlowToastType.Success, 4, S.Done_2);

    private void OnPanelError(object sender, RoutedEventArgs e) =>
        FlowToastHost.ShowInPanel(InlineToastHost, S.DecompressionFailedCRCMismatch, FlowToastType.Error, 5, S.Common_Error);
}

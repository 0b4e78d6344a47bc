using System.Windows;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Logging;
using DorraTra.Platform;
using DorraTra.Platform.Instance;
using DorraTra.Platform.Settings;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// 초기화 확인을 거친 뒤 실제로 바꾼다. 내용을 건드리는 초기화는 되돌릴 수 없으니
/// 한 번 더 물어 본다.
/// </summary>
public static class FlowResetActions
{
    /// <summary>화면 구성을 원래대로 돌린다.</summary>
    public static FlowResetOutcome ResetLayout(Window? owner = null, Func<bool>? restart = null)
    {
        // Layout reset asks with a Question icon and no severe flag, unlike the settings reset,
        // which warns because its content change cannot be undone.
        if (FlowMessageBox.Show(ResetStrings.RD_LayoutConfirm, ResetStrings.RD_ConfirmTitle,
                FlowDialogButtons.YesNo, FlowMessageBoxIcon.Question, owner) != FlowDialogResult.Yes)
        {
            return FlowResetOutcome.NotDone;
        }

        FlowResetOutcome outcome;
        try
        {
            // Only an exception counts as failure here; whatever ResetAll returns is passed
            // through, and Finish offers a restart only for RestartRequired.
            outcome = FlowLayoutReset.ResetAll();
        }
        catch (Exception ex)
        {
            // The user sees only the friendly description of the exception, never its raw text.
            FlowMessageBox.Error(ResetStrings.F(ResetStrings.RD_FailedFormat,
                FriendlyExceptionMessage.Describe(ex)), owner: owner);
            return FlowResetOutcome.NotDone;
        }

        Finish(outcome, ResetStrings.RD_LayoutDone, owner, restart);
        return outcome;
    }

    /// <summary>
    /// 기능 설정을 기본값으로 되돌린다. 전부 되돌리기도 한 페이지만 되돌리기도
    /// 이 한 곳을 거쳐 같은 문안으로 확인받는다.
    /// </summary>
    public static FlowResetOutcome ResetSettings(
        Func<FlowResetOutcome> reset,
        Window? owner = null,
        string? scopeName = null,
        string? keptExtra = null,
        Func<bool>? restart = null)
    {
        // Checked before the dialog so a missing action fails before the user is asked anything.
        ArgumentNullException.ThrowIfNull(reset);

        // The same confirmation text serves the all-settings and one-page resets; isDestructive marks
        // it as the irreversible kind.
        if (FlowMessageBox.Show(BuildSettingsConfirm(scopeName, keptExtra), ResetStrings.RD_ConfirmTitle,
                FlowDialogButtons.YesNo, FlowMessageBoxIcon.Warning, owner, false, isDestructive: true) != FlowDialogResult.Yes)
        {
            return FlowResetOutcome.NotDone;
        }

        FlowResetOutcome outcome;
        try
        {
            outcome = reset();
        }
        catch (Exception ex)
        {
            // 사유·종류는 로그에만. 경로·예외 원문은 사용자 화면에 쓰지
            // 않는다.
            DiagLog.Warn("FlowReset", $"설정 초기화 실패: {ex}");
            FlowMessageBox.Error(ResetStrings.F(ResetStrings.RD_FailedFormat,
                FriendlyExceptionMessage.Describe(ex)), owner: owner);
            return FlowResetOutcome.NotDone;
        }

        // A reset action may itself report NotDone; then no completion or restart prompt is shown.
        if (outcome != FlowResetOutcome.NotDone)
        {
            Finish(outcome, ResetStrings.RD_SettingsDone, owner, restart);
        }

        return outcome;
    }

    /// <summary>
    /// 저장소의 내용을 기본값으로 되돌리는 동작.
    /// </summary>
    public static Func<FlowResetOutcome> FromStore<T>(AppSettingsStore<T> store, SettingsResetOptions? options = null,
        Action<IReadOnlyList<string>>? afterReset = null, bool applied = false)
        where T : class, new()
    {
        ArgumentNullException.ThrowIfNull(store);
        return () =>
        {
            // Runs only when the returned delegate is invoked, after confirmation, so building it
            // changes nothing.
            var resetPaths = store.ResetToDefaults(options);
            // afterReset sees the reset paths before the outcome is decided, even when the list is
            // empty.
            afterReset?.Invoke(resetPaths);
            // 되돌린 파일이 있으면 재시작해야만 반영되니 재시작이 필요하다고 알린다.
            return !applied && resetPaths.Count > 0
                ? FlowResetOutcome.RestartRequired
                : FlowResetOutcome.Applied;
        };
    }

    /// <summary>확인창 본문. 범위 문구와 "유지됨" 문구를 여기서만 만든다.</summary>
    public static string BuildSettingsConfirm(string? scopeName, string? keptExtra)
    {
        var scope = string.IsNullOrWhiteSpace(scopeName)
            ? ResetStrings.RD_ScopeAll
            : ResetStrings.F(ResetStrings.RD_ScopePageFormat, scopeName);
        // The extra item is trimmed and joined with a comma; blank or whitespace-only input adds
        // nothing.
        var extra = string.IsNullOrWhiteSpace(keptExtra) ? "" : ", " + keptExtra.Trim();
        return ResetStrings.F(ResetStrings.RD_SettingsConfirmFormat, scope, extra);
    }

    /// <summary>앱을 다시 켠다.</summary>
    public static bool RestartApp()
    {
        // 닫기를 취소했으면(외부 종료의 창별 프롬프트 등) 예약하지 않는다.
        if (!AppShutdown.TryCloseWindowsForExit())
        {
            // Returns true without exiting, so Finish sees "returned but not exiting" and reports
            // the restart as deferred rather than failed.
            return true;
        }

        // 예약 실패가 초기화 흐름에서 조용해지지 않게 알린다.
        if (!SelfRestart.TryScheduleWithFallback(true, null, null, 40,
                ex => DiagLog.Warn("FlowReset", "다시 시작 예약 실패: " + ex.Message)))
        {
            // Exit still goes ahead after a failed schedule; the user is warned that the app will
            // close without coming back.
            FlowMessageBox.Warning(ResetStrings.RD_RestartFailedClosing);
        }
        AppShutdown.RequestExit();
        return true;
    }

    private static void Finish(FlowResetOutcome outcome, string done, Window? owner, Func<bool>? restart)
    {
        // Applied and NotDone need no restart, so the done message is left to the caller.
        if (outcome != FlowResetOutcome.RestartRequired)
        {
            return;
        }

        if (FlowMessageBox.Show(ResetStrings.F(ResetStrings.RD_RestartPromptFormat, done),
                ResetStrings.RD_ConfirmTitle, FlowDialogButtons.YesNo, FlowMessageBoxIcon.Question, owner) != FlowDialogResult.Yes)
        {
            return;
        }

        // A caller-supplied restart replaces RestartApp entirely; its bool means "returned without
        // failing".
        var restartReturned = (restart ?? RestartApp)();
        // 종료 중이 아닌데 돌아왔다면 다시 시작이 미뤄진 것이니 다음 실행에 반영된다고 알리고,
        // 실패로 돌아왔다면 경고한다.
        if (IsRestartDeferred(restartReturned, AppShutdown.IsExiting))
        {
            // Deferral is checked first: true while not exiting is a postponed restart, not an
            // error.
            FlowAlertCenter.Info(ResetStrings.RD_RestartCanceledApplyNext);
        }
        else if (!restartReturned)
        {
            FlowMessageBox.Warning(ResetStrings.RD_RestartFailed, owner: owner);
        }
    }

    // 다시 시작을 부른 뒤 돌아왔지만 앱이 내려가는 중이 아닌 경우.
    internal static bool IsRestartDeferred(bool restartReturned, bool isExiting) => restartReturned && !isExiting;
}

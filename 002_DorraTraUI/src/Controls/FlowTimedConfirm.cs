using System;
using System.Threading.Tasks;
using System.Windows;
using DorraTra.Core.Logging;
using DorraTra.Platform.Settings;

namespace DorraTra.UI.Controls;

/// <summary>
/// 시간 제한 확인 상자의 입구. 종류별 설정(<see cref="TimedConfirmSettings"/>)으로 카운트다운을 정해
/// <see cref="FlowMessageBox"/>의 상자로 묻는다. 상자를 띄울 화면이 없으면 <see cref="TimedConfirmRequest.NoScreenChoice"/>로 답한다.
/// </summary>
public static class FlowTimedConfirm
{
    /// <summary>모달로 묻고 답을 돌려준다(UI 스레드로 옮겨 띄운다).</summary>
    public static TimedConfirmOutcome Show(TimedConfirmRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (NoScreen() is { } fallback) return fallback(request);
        var policy = TimedConfirmSettings.ResolveNow(request.Kind, request.DefaultSeconds, request.DefaultChoice);
        return FlowMessageBox.OnUiThreadWithNextCancel(
            () => FlowMessageBox.ShowTimedCore(request, policy, modal: true, onClosed: null)!.Value,
            request.Owner);
    }

    /// <summary>맨 위에 띄우고 바로 돌아온다. 상자가 닫히면 답이 끝난다.</summary>
    public static Task<TimedConfirmOutcome> ShowAsync(TimedConfirmRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (NoScreen() is { } fallback) return Task.FromResult(fallback(request));
        var policy = TimedConfirmSettings.ResolveNow(request.Kind, request.DefaultSeconds, request.DefaultChoice);
        var done = new TaskCompletionSource<TimedConfirmOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The one-time cancel token is taken on the caller's thread and set again on the UI thread.
        var token = FlowMessageBox.TakeNextCancel();
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                using var next = FlowMessageBox.CancelNextWith(token);
                var immediate = FlowMessageBox.ShowTimedCore(request, policy, modal: false, onClosed: o => done.TrySetResult(o));
                if (immediate is { } outcome) done.TrySetResult(outcome);
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowTimedConfirm), "시간 제한 상자 실패: " + ex.Message);
                done.TrySetException(ex);
            }
        }));
        return done.Task;
    }

    /// <summary>
    /// 고른 쪽(예/아니요)을 그 버튼 구성에 있는 답으로 바꾼다. 확인 상자의 "예"는 확인, "아니요"는 취소,
    /// 확인 하나뿐이면 어느 쪽이든 확인이다.
    /// </summary>
    internal static FlowDialogResult ResultFor(TimedConfirmChoice choice, FlowDialogButtons buttons) => buttons switch
    {
        FlowDialogButtons.None => FlowDialogResult.None,
        FlowDialogButtons.Ok => FlowDialogResult.Ok,
        FlowDialogButtons.OkCancel => choice == TimedConfirmChoice.Yes ? FlowDialogResult.Ok : FlowDialogResult.Cancel,
        _ => choice == TimedConfirmChoice.Yes ? FlowDialogResult.Yes : FlowDialogResult.No,
    };

    /// <summary>WPF 앱이 없거나 멈춘 중이면 상자 대신 정해 둔 답을 준다.</summary>
    private static Func<TimedConfirmRequest, TimedConfirmOutcome>? NoScreen()
    {
        var app = Application.Current;
        if (app is not null && !app.Dispatcher.HasShutdownStarted) return null;
        return r => new TimedConfirmOutcome(ResultFor(r.NoScreenChoice, r.Buttons), true, TimedConfirmReason.NoScreen, r.Kind);
    }
}

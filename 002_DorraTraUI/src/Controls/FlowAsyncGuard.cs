/*
 * Runs UI event-handler work so that its control cannot start it again while it runs. The sender
 * Control is disabled, a process-wide busy count is raised and busy listeners are told, and the
 * finally block undoes both. Exceptions are logged and turned into a friendly message for onError
 * or DefaultErrorSink, so callers never see them thrown. The generic overload returns fallback
 * instead. RunCancellableAsync sends cancellation to onCancel rather than the error path.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Diagnostics;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls
{
    /// <summary>Command 이벤트 핸들러의 공통 가드 — 비활성 무시·IsEnabled false·예외 capture·finally 복원.</summary>
    public static class FlowAsyncGuard
    {
        /// <summary>async Task 형식 작업 실행 래퍼.</summary>
        public static async Task RunAsync(object? sender, Func<Task> work, Action<string>? onError = null)
        {
            ArgumentNullException.ThrowIfNull(work);
            // A disabled sender returns at once, with no busy notification, so a second click
            // during a run starts nothing.
            if (sender is Control { IsEnabled: false }) return;
            // A null or non-Control sender counts as enabled and is never toggled. Because of the
            // guard above, this is true for any Control that reaches here.
            var wasEnabled = (sender as Control)?.IsEnabled ?? true;
            if (sender is Control c) c.IsEnabled = false;
            NotifyBusy(true);
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the finally block sets
                // IsEnabled from the UI thread that started the work.
                await work().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                const string log = nameof(FlowAsyncGuard);
                DorraTra.Core.Logging.DiagLog.Warn(log, $"{(sender as FrameworkElement)?.Name ?? "unknown"} 예외: {ex}");
                // The exception is not rethrown, so the returned Task completes normally and
                // failure shows only through onError or the sink.
                ReportError(onError, ex);
            }
            finally
            {
                if (sender is Control ctrl) ctrl.IsEnabled = wasEnabled;
                NotifyBusy(false);
            }
        }

        /// <summary>결과 반환 작업 — capture시 fallback 반환.</summary>
        public static async Task<T?> RunAsync<T>(object? sender, Func<Task<T>> work, T? fallback = default, Action<string>? onError = null)
        {
            ArgumentNullException.ThrowIfNull(work);
            // A disabled sender gets fallback without running work. The default fallback is
            // default(T), such as null or 0.
            if (sender is Control { IsEnabled: false }) return fallback;
            var wasEnabled = (sender as Control)?.IsEnabled ?? true;
            if (sender is Control c) c.IsEnabled = false;
            NotifyBusy(true);
            try
            {
                return await work().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                const string log = nameof(FlowAsyncGuard);
                DorraTra.Core.Logging.DiagLog.Warn(log, $"{(sender as FrameworkElement)?.Name ?? "unknown"} 예외: {ex}");
                ReportError(onError, ex);
                return fallback;
            }
            finally
            {
                if (sender is Control ctrl) ctrl.IsEnabled = wasEnabled;
                NotifyBusy(false);
            }
        }

        /// <summary>취소 가능한 작업 — OperationCanceledException은 onCancel로 분리.</summary>
        public static async Task RunCancellableAsync(
            object? sender,
            Func<CancellationToken, Task> work,
            Func<CancellationTokenSource> ctsFactory,
            Action<string>? onError = null,
            Action? onCancel = null)
        {
            ArgumentNullException.ThrowIfNull(work);
            ArgumentNullException.ThrowIfNull(ctsFactory);
            if (sender is Control { IsEnabled: false }) return;
            CancellationTokenSource cts;
            try
            {
                // The factory runs before any state changes, so if it throws, the control stays
                // enabled and the busy count is untouched.
                cts = ctsFactory();
            }
            catch (Exception ctsEx)
            {
                const string log = nameof(FlowAsyncGuard);
                DorraTra.Core.Logging.DiagLog.Warn(log, $"{(sender as FrameworkElement)?.Name ?? "unknown"} CTS 생성 실패: {ctsEx}");
                ReportError(onError, ctsEx);
                return;
            }
            var wasEnabled = (sender as Control)?.IsEnabled ?? true;
            if (sender is Control c) c.IsEnabled = false;
            NotifyBusy(true);
            // The using declaration disposes cts when the method exits, after the finally block
            // has restored state.
            using var _ctsScope = cts;
            try
            {
                await work(cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including TaskCanceledException, is neither logged nor reported.
                // With a null onCancel it is silent.
                onCancel?.Invoke();
            }
            catch (Exception ex)
            {
                const string log = nameof(FlowAsyncGuard);
                DorraTra.Core.Logging.DiagLog.Warn(log, $"{(sender as FrameworkElement)?.Name ?? "unknown"} 취소가능 예외: {ex}");
                ReportError(onError, ex);
            }
            finally
            {
                if (sender is Control ctrl) ctrl.IsEnabled = wasEnabled;
                NotifyBusy(false);
            }
        }

        /// <summary>기본 capture 에러 싱크 — onError 미지정 시 토스트. 테스트가 더미로 가로챌 수 있게 가변.</summary>
        public static Action<string> DefaultErrorSink { get; set; } = message =>
            FlowToastHost.Show(message, FlowToastType.Error, 5.0);

        private static void ReportError(Action<string>? onError, Exception ex)
        {
            var message = FriendlyExceptionMessage.Describe(ex);
            try
            {
                // Exceptions from the handler or the sink are caught here, so they cannot escape
                // from the catch blocks of the Run methods.
                if (onError is not null) onError(message);
                else DefaultErrorSink?.Invoke(message);
            }
            catch (Exception ex2)
            {
                const string log = nameof(FlowAsyncGuard);
                DorraTra.Core.Logging.DiagLog.Warn(log, "오류 표시 실패: " + ex2.Message);
            }
        }

        #region busy 통지
        /// <summary>busy 리스너 체인 보호용 락.</summary>
        private static readonly object _busyLock = new();

        /// <summary>busy 알림 리스너 체인.</summary>
        private static Action<bool>? _busyListeners;

        /// <summary>busy 알림 구독.</summary>
        public static void SubscribeBusy(Action<bool> listener)
        {
            if (listener is null) return;

            // Delegates combine, so adding the same listener twice calls it twice, and each
            // unsubscribe removes one copy.
            lock (_busyLock) _busyListeners += listener;
        }

        /// <summary>busy 알림 해제.</summary>
        public static void UnsubscribeBusy(Action<bool> listener)
        {
            if (listener is null) return;

            lock (_busyLock) _busyListeners -= listener;
        }

        /// <summary>현재 진행 중(await) 작업 존재 여부 — 스레드 안전 카운트.</summary>
        public static bool IsBusy => Volatile.Read(ref _busyCount) > 0;

        /// <summary>진행 중 작업 개수 — Increment/Decrement/Exchange로만 변경.</summary>
        private static int _busyCount;

        /// <summary>busy 변화 통지 — 리스너 예외는 삼킴 + DiagLog.</summary>
        private static void NotifyBusy(bool on)
        {
            // The count is clamped so an extra false cannot push it below zero. For example, 0
            // becomes -1 and is reset to 0.
            if (on) Interlocked.Increment(ref _busyCount);
            else if (Interlocked.Decrement(ref _busyCount) < 0)
                Interlocked.Exchange(ref _busyCount, 0); // 짝 불일치 안전망
            Action<bool>? snapshot;
            // The chain is copied under the lock and invoked outside it, so a listener may
            // subscribe or unsubscribe without deadlock.
            lock (_busyLock) snapshot = _busyListeners;
            // A multicast call stops at the first listener that throws, so later listeners miss
            // that notification; the exception is only logged.
            try { snapshot?.Invoke(on); }
            catch (Exception ex)
            {
                const string log = nameof(FlowAsyncGuard);
                DorraTra.Core.Logging.DiagLog.Warn(log, "busy notify 실패: " + ex.Message);
            }
        }
        #endregion
    }
}

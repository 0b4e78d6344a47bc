using System.Runtime.InteropServices;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Autostart;

/// <summary>
/// 부팅 직후 로그온 작업이 셸 등장보다 앞서 실행될 때의 대기·재시도 도구.
/// 셸(탐색기 프로세스와 작업 표시줄 창)이 준비될 때까지 기다리고, 실패한 동작을 몇 번 다시 시도한다.
/// </summary>
public static class BootReadyWaiter {
    private const int RetryAttempts = 3;
    private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromSeconds(1);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindWindow(string? lpClassName, string? lpWindowName);

    // 존재만 확인하고 돌려받은 Process 개체는 바로 해제한다.
    private static bool IsExplorerRunning() {
        System.Diagnostics.Process[]? all = null;
        try {
            all = System.Diagnostics.Process.GetProcessesByName("explorer");
            return all.Length != 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) {
            // What: 이 함수의 계약(false = "셸이 아직 준비 안 됨")을 조용히 위반하지 않는다 — 원문 기록.
            // Why: 권한 부족 등으로 실패하면 미준비로 굳고 호출부가 재시도하는데 원인 흔적이 남지 않는다.
            DiagLog.Warn(nameof(BootReadyWaiter), "explorer 프로세스 조회 실패 — 미준비로 간주: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
        finally {
            // Every Process from the lookup is disposed, including on the path where the check
            // succeeds.
            if (all is not null) foreach (var px in all) px.Dispose();
        }
    }

    /// <summary>쉘 트레이 창까지 준비됐는지(셸 프로세스 존재 + Shell_TrayWnd 창). 조회 실패 시 false.</summary>
    public static bool IsShellReady() {
        try {
            if (!IsExplorerRunning()) return false;
            // The process can exist before the taskbar window does, so both are needed before the
            // shell counts as ready.
            return FindWindow("Shell_TrayWnd", null) != nint.Zero;
        }
        catch {
            // Any exception, including a failed P/Invoke, is reported as not ready, so callers
            // just keep polling.
            return false;
        }
    }

    /// <summary>셸이 준비될 때까지 0.5초 간격으로 기다린다. 제한 시간이 지나면 마지막으로 한 번 더 확인한 결과를 돌려준다.</summary>
    public static bool WaitForShell(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline) {
            if (IsShellReady()) return true;
            Thread.Sleep(500);
        }
        // One last check after the deadline means a zero or negative timeout still tests once.
        return IsShellReady();
    }

    public static async Task<bool> WaitForShellAsync(TimeSpan timeout, CancellationToken ct = default) {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline) {
            ct.ThrowIfCancellationRequested();
            if (IsShellReady()) return true;
            // Cancelling during the delay throws OperationCanceledException rather than returning
            // false.
            await Task.Delay(500, ct).ConfigureAwait(false);
        }
        return IsShellReady();
    }

    /// <summary>
    /// A null delay uses the one-second default, and a negative delay becomes zero so no one waits
    /// with a bad TimeSpan.
    /// </summary>
    private static TimeSpan EffectiveDelay(TimeSpan? delay) => delay is not { } d ? DefaultRetryDelay : d < TimeSpan.Zero ? TimeSpan.Zero : d;

    public static bool Retry(Func<bool> action, int attempts = RetryAttempts, TimeSpan? delay = null)
    {
        var wait = EffectiveDelay(delay);
        // With attempts at zero or below the action never runs and the result is false.
        for (var i = 0; i < attempts; i++) {
            try {
                   if (action()) return true;
            }
            catch (Exception ex) {
                DiagLog.Warn(nameof(BootReadyWaiter) + ".Retry", $"attempt {i + 1}/{attempts}: {ex.Message}");
            }
            // There is no wait after the last attempt, so a failing run takes about (attempts - 1)
            // times the delay.
            if (i < attempts - 1 && wait > TimeSpan.Zero) {
                // 동기 버전이라 호출 스레드를 재운다.
                Thread.Sleep(wait);
            }
        }
        return false;
    }

    public static async Task<bool> RetryAsync(Func<Task<bool>> action, int attempts = RetryAttempts, TimeSpan? delay = null, CancellationToken ct = default) {
        var wait = EffectiveDelay(delay);
        for (var i = 0; i < attempts; i++) {
            // Cancellation is checked before each attempt, but an action that is already running
            // is not interrupted.
            ct.ThrowIfCancellationRequested();
            try {
                if (await action().ConfigureAwait(false)) return true;
            }
            catch (Exception ex) {
                DiagLog.Warn(nameof(BootReadyWaiter) + ".RetryAsync", $"attempt {i + 1}/{attempts}: {ex.Message}");
            }
            if (i < attempts - 1 && wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
        }
        return false;
    }
}

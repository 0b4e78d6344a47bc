using DorraTra.Core.Logging;

namespace DorraTra.Core.Async;

/// <summary>
/// 동일 키 입력 사이의 debounce 유틸.
///
/// <para>사용례: SearchBox 에서 타이핑 시 매 키마다 즉시 runSearch 하면 큰 폴더 검색 노이즈가
/// 많다. 300ms 동안 추가 입력이 없을 때만 한 번 실행. 새 입력이 들어오면 직전 타이머를 취소하고
/// 모델을 갈아끼운다.</para>
///
/// <para>콜백은 `Func&lt;Task&gt;` 로 받아 <c>Task.Run</c> 안에서 await 하며, 지연 작업의 예외는
/// <c>DiagLog.Warn</c> 으로 남기고 삼키므로 UI 스레드에서 크래시하지 않는다.</para>
/// </summary>
public sealed class Debouncer : IDisposable
{
    private const string LogArea = "Debouncer";
    private readonly TimeSpan _delay;
    private readonly object _lock = new();
    private CancellationTokenSource? _cts;
    private Func<Task>? _pending;
    private readonly SynchronizationContext? _context;
    private bool _disposed;

    public Debouncer(TimeSpan delay)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(delay, TimeSpan.Zero);
        _delay = delay;
    }

    /// <summary>
    /// 지정한 SynchronizationContext 를 보관한다.
    /// 타이머 콜백이 그 컨텍스트(UI 스레드 등)에서 실행될 수 있도록 한다.
    /// </summary>
    public Debouncer(TimeSpan delay, SynchronizationContext? context) : this(delay)
    {
        _context = context;
    }

    /// <summary>
    /// 현재 스레드(UI)에서 SynchronizationContext 를 캡처해 Debouncer 를 생성한다.
    /// UI 스레드에서 호출하면 타이머 콜백이 UI 스레드로 마샬링된다.
    /// </summary>
    public static Debouncer ForCurrentContext(TimeSpan delay) =>
        new(delay, SynchronizationContext.Current);

    /// <summary>대기 중인 디바운스 작업이 있는지.</summary>
    public bool IsPending
    {
        get { lock (_lock) return _pending is not null; }
    }

    /// <summary>
    /// 대기 중인 1회 작업을 즉시 실행한다. 예약이 없으면 아무 일도 안 한다.
    /// 화면 이탈 시 호출부가 await 해 실행 완료를 보장할 수 있다. 실행 중 예외는 Warn 후 삼킨다.
    /// Flush(동기) 는 이 메서드를 `.GetAwaiter().GetResult()` 로 감싼 래퍼다.
    /// </summary>
    public async Task FlushAsync()
    {
        // Pending work and its timer are taken under the lock, so the delayed task finds _pending
        // changed and drops its own run; the action runs at most once.
        Func<Task>? action;
        CancellationTokenSource? cts;
        lock (_lock)
        {
            action = _pending;
            _pending = null;
            cts = _cts;
            _cts = null;
        }
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        if (action is null)
        {
            return;
        }
        try
        {
            // Flush runs the action on the caller's thread, not the captured context, unlike the
            // timed path.
            await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(LogArea, $"디바운스 작업(Flush) 예외: {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Flush()
    {
        // Blocks on the async call; if the action needs the calling thread's context, a blocked UI
        // thread can deadlock.
        FlushAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// 이전 타이머를 취소하고 새로 갱신. delay 후 마지막 action 한 번 호출.
    /// UI 스레드 같이 ctx 가 캡처된 경우 그 ctx 로 마샬.
    /// </summary>
    public void Invoke(Action action) => InvokeAsync(() =>
    {
        action();
        return System.Threading.Tasks.Task.CompletedTask;
    });

    /// <summary>
    /// 비동기 메서드그룹/람다를 그대로 넘길 수 있는 오버로드.
    /// <para>사유: <c>Invoke(Action)</c> 에 async 람다를 넘기면 <c>async void</c> 가 되어 예외를
    /// 관찰할 수 없다. <c>Func&lt;Task&gt;</c> 계약은 <c>async Task</c> 를 그대로 받는다.</para>
    /// </summary>
    public void InvokeAsync(Func<Task> asyncAction)
    {
        ArgumentNullException.ThrowIfNull(asyncAction);

        CancellationTokenSource newCts = new();
        CancellationTokenSource? oldCts;
        lock (_lock)
        {
            if (_disposed)
            {
                // After Dispose, new calls are dropped without starting a timer.
                newCts.Dispose();
                return;
            }
            oldCts = _cts;
            _cts = newCts;
            _pending = asyncAction;
        }
        // The old token is cancelled outside the lock, and disposal races are tolerated, because
        // the old task's finally may already have disposed it.
        try { oldCts?.Cancel(); } catch (ObjectDisposedException) { }

        // 결과 Task 는 관찰하지 않고 버린다 — 본문의 예외는 전부 Warn 처리된다.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await System.Threading.Tasks.Task.Delay(_delay, newCts.Token).ConfigureAwait(false);
                // Task.Delay may finish just as Cancel runs; this check closes that gap.
                newCts.Token.ThrowIfCancellationRequested();
                Func<Task>? action;
                lock (_lock)
                {
                    // 대기 중 더 새 Invoke 가 들어왔으면 이 작업은 폐기.
                    if (_cts != newCts || _pending != asyncAction) return;
                    action = _pending;
                    _pending = null;
                }
                if (action is null) return;

                var ctx = _context;
                if (ctx is not null)
                {
                    // 캡처된 컨텍스트에서 실행하고 그 완료(예외 포함)를 기다린다.
                    await RunOnContextAsync(ctx, action).ConfigureAwait(false);
                }
                else
                {
                    await action().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // 이전에는 삼켜져 "목록이 머리 위 로딩 카피에서 멎음"으로만 드러났다. 원인이
                // 로그에 남도록 한다.
                DiagLog.Warn(LogArea, $"디바운스 작업 예외 — 이 1건은 실행되지 않았습니다: {ex.GetType().Name}: {ex.Message}");
                DiagLog.Warn(LogArea, $"작업 예외: {ex.Message}");
            }
            finally
            {
                lock (_lock)
                {
                    // Clears _cts only if no newer call replaced it, so a later timer is not lost.
                    if (_cts == newCts) _cts = null;
                }
                // Each task disposes only its own source; others who hold it catch
                // ObjectDisposedException when they cancel it.
                newCts.Dispose();
            }
        });
    }

    /// <summary>
    /// 지정한 컨텍스트(ctx)에 콜백 실행을 Post 하고, 그 완료(예외 포함)를 Task 로 돌려준다.
    ///
    /// TaskCreationOptions.RunContinuationsAsynchronously — await 복귀가 TrySetResult 를 부른
    /// 스레드에서 인라인으로 실행되지 않도록 한다(데드락 방지).
    /// </summary>
    private static Task RunOnContextAsync(SynchronizationContext ctx, Func<Task> action)
    {
        TaskCompletionSource tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Post does not wait, so tcs carries the completion and any exception back to the awaiting
        // task.
        ctx.Post(async _ =>
        {
            try
            {
                // ConfigureAwait(true) keeps the rest of the action on the captured context.
                await action().ConfigureAwait(true);
                tcs.TrySetResult();
            }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }, null);
        return tcs.Task;
    }

    /// <summary>예약된 작업을 취소 — 이전 Invoke 의 cancellation token 을 호출.</summary>
    public void Cancel()
    {
        CancellationTokenSource? toCancel;
        lock (_lock)
        {
            toCancel = _cts;
            _cts = null;
            _pending = null;
        }
        try { toCancel?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // The flag is set before Cancel so no InvokeAsync can slip in between and start a new
            // timer.
            _disposed = true;
        }
        Cancel();
    }
}

namespace DorraTra.Core.Mvvm;

/// <summary>
/// 비동기 실행 전용 커맨드 — 실행 중 재진입을 막고, 실행 중에는 <c>CanExecute</c> 가 false 가 된다.
/// 핸들러 예외는 onError 콜백, 없으면 <see cref="FlowCommandHooks.ExecuteError"/>, 그것도 없으면 DiagLog 로 보고한다.
/// <para>AutoRequery 기본값은 <c>false</c> 다 — 재평가는 <see cref="RaiseCanExecuteChanged"/> 로 이 커맨드에만 알린다.</para>
/// </summary>
public sealed class AsyncRelayCommand : System.Windows.Input.ICommand
{
    private readonly Func<object?, System.Threading.Tasks.Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private readonly Action<Exception>? _onError;
    /// <summary>
    /// 0 means idle and 1 means running. Only Execute sets it to 1 (with CompareExchange), and only
    /// its finally block sets it back to 0.
    /// </summary>
    private int _runState;
    private EventHandler? _canExecuteChanged;

    public AsyncRelayCommand(Func<System.Threading.Tasks.Task> execute, Func<bool>? canExecute = null, Action<Exception>? onError = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute(), onError) { }

    public AsyncRelayCommand(Func<object?, System.Threading.Tasks.Task> execute, Func<object?, bool>? canExecute = null, Action<Exception>? onError = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        _onError = onError;
    }

    public bool AutoRequery { get; init; } = false;

    public event EventHandler? CanExecuteChanged
    {
        add { _canExecuteChanged += value; if (AutoRequery && value is not null) FlowCommandHooks.AddRequerySuggested?.Invoke(value); }
        remove { _canExecuteChanged -= value; if (AutoRequery && value is not null) FlowCommandHooks.RemoveRequerySuggested?.Invoke(value); }
    }

    /// <summary>
    /// While a run is in progress this returns false whatever the predicate says. Predicate
    /// exceptions are logged without an origin and count as false.
    /// </summary>
    public bool CanExecute(object? parameter) => System.Threading.Volatile.Read(ref _runState) == 0 && CommandOrigin.SafeCan(_canExecute, parameter, null);

    public async void Execute(object? parameter)
    {
        // A second Execute during a run returns at once and drops its parameter. Nothing is
        // queued.
        if (System.Threading.Interlocked.CompareExchange(ref _runState, 1, 0) != 0) return;
        // Raised after the guard is set, so bound controls see CanExecute false for the whole run.
        try { RaiseCanExecuteChanged(); }
        catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("AsyncRelayCommand", "CanExecuteChanged(시작) 핸들러 예외: " + ex.GetType().Name + ": " + ex.Message); DorraTra.Core.Logging.DiagLog.Warn("AsyncRelayCommand", "CanExecuteChanged 핸들러 예외: " + ex.Message); } // 가드 이미 set 이라 실행 자체는 진행한다.

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the finally block raises
            // CanExecuteChanged on that same context.
            await _execute(parameter).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // 정상 취소 — 소비자가 결과(플래그/로그)로 표현한다.
        }
        catch (Exception ex)
        {
            // If onError is supplied, it alone handles the exception. FlowCommandHooks and DiagLog
            // are skipped even when onError itself throws.
            try { _onError?.Invoke(ex); }
            catch (Exception hex) { DorraTra.Core.Logging.DiagLog.Warn("AsyncRelayCommand", $"onError 핸들러 예외: {hex}"); }
            if (_onError is null && !FlowCommandHooks.TryReport(ex, this))
                DorraTra.Core.Logging.DiagLog.Warn("AsyncRelayCommand", $"예외: {ex}");
        }
        finally
        {
            // 가드는 await 의 이어붙이기(continuation) 이후에 풀린다 — 메서드 본체 전체가 실행을 '소유'하는 시간과 일치.
            System.Threading.Volatile.Write(ref _runState, 0);
            // Raised after the guard is cleared so controls re-enable. A throwing handler here
            // cannot leave the command stuck as running.
            try { RaiseCanExecuteChanged(); }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("AsyncRelayCommand", "CanExecuteChanged(종료) 핸들러 예외: " + ex.GetType().Name + ": " + ex.Message); DorraTra.Core.Logging.DiagLog.Warn("AsyncRelayCommand", "CanExecuteChanged 핸들러 예외: " + ex.Message); }
        }
    }

    /// <summary>외부에서 CanExecute 재평가를 요청할 때.</summary>
    public void RaiseCanExecuteChanged()
    {
        _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        // With AutoRequery the app's global re-evaluation also runs, in addition to this command's
        // own subscribers.
        if (AutoRequery) FlowCommandHooks.Requery();
    }
}

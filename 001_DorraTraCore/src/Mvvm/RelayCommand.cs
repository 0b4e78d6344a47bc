namespace DorraTra.Core.Mvvm;

/// <summary>
/// ICommand 구현. Action/Func 기반 단순 생성.
/// </summary>
public class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private EventHandler? _canExecuteChanged;

    /// <summary>
    /// 매개변수 없는 Action/Func 오버로드. 생성 위치(호출자 멤버·파일·줄)를 <see cref="Origin"/> 에 기록한다.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerMember = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? callerFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
    {
        ArgumentNullException.ThrowIfNull(execute);
        // The command parameter is ignored by both wrappers.
        _execute = _ => execute();
        _canExecute = canExecute is null ? null : _ => canExecute();
        // Origin is fixed at construction. For the format, see CommandOrigin.Format.
        Origin = CommandOrigin.Format(callerMember, callerFile, callerLine);
    }

    /// <summary>Action/Func 오버로드 (object? 매개변수)</summary>
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerMember = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? callerFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        Origin = CommandOrigin.Format(callerMember, callerFile, callerLine);
    }

    /// <summary>
    /// <c>true</c> → 구독 시 <see cref="FlowCommandHooks"/> 의 전역 재평가에도 등록한다. <c>false</c>(기본) → <see cref="RaiseCanExecuteChanged"/> 로 이 커맨드만 갱신한다.
    /// </summary>
    public bool AutoRequery { get; init; } = false;

    /// <summary>생성 위치(호출자 멤버·파일·줄) — CanExecute 예외 보고에 쓴다.</summary>
    public string Origin { get; protected init; }

    /// <summary>
    /// <see cref="AutoRequery"/> 가 <c>true</c> 면 구독자가 전역 재평가 신호에도 연결된다.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { _canExecuteChanged += value; if (AutoRequery && value is not null) FlowCommandHooks.AddRequerySuggested?.Invoke(value); }
        remove { _canExecuteChanged -= value; if (AutoRequery && value is not null) FlowCommandHooks.RemoveRequerySuggested?.Invoke(value); }
    }

    /// <summary>
    /// A throwing predicate is logged with Origin and reported as not executable.
    /// </summary>
    public bool CanExecute(object? parameter) => CommandOrigin.SafeCan(_canExecute, parameter, Origin);
    public void Execute(object? parameter)
    {
        // The filter runs TryReport before unwinding. With no ExecuteError hook it returns false,
        // so the exception propagates to the caller unlogged.
        try { _execute(parameter); }
        catch (Exception ex) when (FlowCommandHooks.TryReport(ex, this)) { /* 보고 콜백이 소비 */ }
    }

    /// <summary>외부에서 CanExecute 재평가를 요청할 때.</summary>
    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// 제네릭 ICommand.
/// CanExecute(object?)/Execute(object?)는 T 캐스팅 → 불일치 시 false/무시.
/// </summary>
public class RelayCommand<T> : System.Windows.Input.ICommand
{
    private readonly Action<T> _execute;
    private readonly Predicate<T>? _canExecute;
    private EventHandler? _canExecuteChanged;

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null,
        [System.Runtime.CompilerServices.CallerMemberName] string? callerMember = null,
        [System.Runtime.CompilerServices.CallerFilePath] string? callerFile = null,
        [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        Origin = CommandOrigin.Format(callerMember, callerFile, callerLine);
    }

    /// <summary>
    /// <see cref="RelayCommand"/>과 동일 — <c>true</c> 면 전역 재평가에도 등록, <c>false</c>(기본) 면 <c>RaiseCanExecuteChanged</c>로 이 커맨드만 갱신한다.
    /// </summary>
    public bool AutoRequery { get; init; } = false;

    /// <summary>생성 위치(호출자 멤버·파일·줄) — CanExecute 예외 보고에 쓴다.</summary>
    public string Origin { get; protected init; }

    /// <summary>
    /// <see cref="AutoRequery"/> 가 <c>true</c> 면 구독자가 전역 재평가 신호에도 연결된다.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add { _canExecuteChanged += value; if (AutoRequery && value is not null) FlowCommandHooks.AddRequerySuggested?.Invoke(value); }
        remove { _canExecuteChanged -= value; if (AutoRequery && value is not null) FlowCommandHooks.RemoveRequerySuggested?.Invoke(value); }
    }

    public bool CanExecute(object? parameter)
    {
        // A non-null parameter of the wrong type yields false without calling the predicate.
        if (!TryCast(parameter, out T value)) return false;
        if (_canExecute is null) return true;
        try { return _canExecute(value); }
        catch (Exception ex) { CommandOrigin.ReportCanExecuteError(ex, Origin); return false; } // CanExecute 람다 예외는 보고 후 실행 불가로 표현.
    }

    public void Execute(object? parameter)
    {
        // A mistyped parameter is ignored silently, with no report.
        if (!TryCast(parameter, out T value)) return;
        try { _execute(value); }
        catch (Exception ex) when (FlowCommandHooks.TryReport(ex, this)) { /* 보고 콜백이 소비 */ }
    }
    /// <summary>
    /// This notifies only this command's subscribers. No global requery runs, even with
    /// AutoRequery.
    /// </summary>
    public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// 매개변수 캐스트 — null 은 <c>default(T)</c> 로 통과시키고, 비null 값이 T가 아니면 false.
    /// </summary>
    private static bool TryCast(object? parameter, out T value)
    {
        // Null passes as default(T) even for value types, so RelayCommand<int> runs with 0.
        if (parameter is null) { value = default!; return true; }
        // This is a type test only, with no conversion. The string "5" does not match int.
        if (parameter is T t) { value = t; return true; }
        value = default!;
        return false;
    }
}

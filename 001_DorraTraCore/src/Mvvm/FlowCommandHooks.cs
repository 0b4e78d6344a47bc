namespace DorraTra.Core.Mvvm;

/// <summary>
/// 라이브러리 커맨드 <c>AutoRequery=true</c> 표준 배선 지점 — 앱이 전역 재평가(예: WPF <c>CommandManager</c>)를 연결한다.
/// 미구성 시 no-op(테스트·비UI에서 무동작).
/// </summary>
public static class FlowCommandHooks
{
    /// <summary>
    /// All hooks are null by default, so add, remove and requery do nothing until the app wires
    /// them.
    /// </summary>
    public static Action<EventHandler>? AddRequerySuggested { get; set; }
    public static Action<EventHandler>? RemoveRequerySuggested { get; set; }
    public static Action? InvalidateRequerySuggested { get; set; }

    /// <summary>
    /// 커맨드가 핸들러 예외를 잡은 직후 호출되는 선택 콜백(로그·상태바 등 앱 소유 처리).
    /// 설정돼 있으면 예외는 이 콜백이 처리한 것으로 본다.
    /// </summary>
    public static Action<Exception, System.Windows.Input.ICommand>? ExecuteError { get; set; }

    public static void Requery()
    {
        // Only InvalidOperationException is swallowed here. Any other exception from the hook
        // reaches the caller.
        try { InvalidateRequerySuggested?.Invoke(); }
        catch (InvalidOperationException ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowCommandHooks", "Requery 실패: " + ex.Message); }
    }

    /// <summary>
    /// <see cref="RelayCommand.Execute"/>/<see cref="AsyncRelayCommand"/> 가 핸들러 예외를 잡은 직후 부른다 — 앱별 보고 콜백에 넘긴다.
    /// 콜백이 없으면 false 를 반환하고, 콜백이 던진 예외는 DiagLog 로 남긴다.
    /// </summary>
    internal static bool TryReport(Exception ex, System.Windows.Input.ICommand command)
    {
        // Copying the delegate to a local means a concurrent reset to null between the check and
        // the call cannot fault.
        var report = ExecuteError;
        if (report is null) return false;
        try { report(ex, command); }
        catch (Exception rex) { DorraTra.Core.Logging.DiagLog.Warn("FlowCommandHooks", $"{nameof(ExecuteError)} 처리기 예외: {rex.GetType().Name}: {rex.Message} (원래 예외: {ex.GetType().Name}: {ex.Message})"); }
        // This returns true even when the callback threw, so callers treat the exception as
        // handled and do not report it again.
        return true;
    }
}

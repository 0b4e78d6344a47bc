namespace DorraTra.Core.Async;

/// <summary>
/// 호출 스레드에서 동기 실행하는 <see cref="IProgress{T}"/>.
///
/// <para><see cref="System.Progress{T}"/> 는 생성 시 캡처한 SynchronizationContext(없으면
/// ThreadPool)로 핸들러를 Post 한다 — WinForms 에서 UI 스레드 Control.BeginInvoke 로 돌기 때문에
/// UI 스레드가 차단되면 보고가 지연돼 대기 중인 쪽이 무한 대기할 수 있다.</para>
///
/// <para>ViewerSearch 의 보고 핸들러는 그 자체로 스레드 안전(토글 상태 잠금 + UI 브리지 BeginInvoke)
/// 이므로 호출 스레드 진행이 계약과 일치한다. onError 가 null 이면 예외는 호출 스레드로 전파된다
/// — 호출부가 보고 핸들러 측 예외 격리(try/catch → Warn)를 이미 갖는 구조에서는 지정한다.</para>
/// </summary>
public sealed class InlineProgress<T> : IProgress<T>
{
    private readonly Action<T> _onReport;
    private readonly Action<Exception>? _onError;

    public InlineProgress(Action<T> onReport, Action<Exception>? onError = null)
    {
        _onReport = onReport ?? throw new ArgumentNullException(nameof(onReport));
        _onError = onError;
    }

    public void Report(T value)
    {
        // With no onError, handler exceptions, cancellation included, reach whoever called Report.
        if (_onError is null)
        {
            _onReport(value);
            return;
        }
        try { _onReport(value); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _onError(ex); }
    }
}

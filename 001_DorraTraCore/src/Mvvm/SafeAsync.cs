using Microsoft.Extensions.Logging;

namespace DorraTra.Core.Mvvm;

/// <summary>
/// async void 패턴용 안전 래퍼.
///
/// 배경: `async void Method() { ... }` 형식은 이벤트 핸들러 등에서 사용하지만,
/// 안에서 던져진 예외를 호출 스택이 못 받아 **앱 프로세스 크래시**를 유발한다.
///
/// 사용법:
///   SafeAsync.FireAndForget(() => DoAsync(), logger);
///
/// 이 래퍼는 try/catch + 로깅을 강제하므로 **무음 실패 불가**.
/// logger 인자는 optional 이며, 지정 여부와 관계없이 DiagLog.Warn 에도 기록한다.
/// </summary>
public static class SafeAsync
{
    /// <summary>
    /// Task를 fire-and-forget으로 실행하며 예외를 logger(선택)와 DiagLog.Warn으로 로깅.
    /// </summary>
    public static async void FireAndForget(
        Func<Task> taskFunc,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        string? contextDescription = null)
    {
        try
        {
            // taskFunc is invoked inside the try, so a synchronous throw before the first await is
            // caught too.
            await taskFunc().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // 정상 취소 — 소비자가 결과(플래그/로그)로 표현한다.
        }
        catch (Exception ex)
        {
            // The leading space is deliberate, giving " (load)". With no description it is empty
            // and the template still gets a value.
            var ctx = contextDescription is null ? "" : $" ({contextDescription})";
            logger?.LogError(ex, "비동기 작업 예외{Context}: {Message}", ctx, ex.Message);
            // This always writes the full exception, stack included, to DiagLog, whether or not a
            // logger was given.
            DorraTra.Core.Logging.DiagLog.Warn("SafeAsync", $"{ctx} {ex}");
            // fire-and-forget 특성상 예외를 다시 던지지 않는다(async void 에서 다시 던지면 프로세스 크래시).
            // 호출자가 결과를 원하면 TryOrDefaultAsync를 사용할 것.
        }
    }

    /// <summary>
    /// 비동기 작업을 실행하고 예외 시 기본값 반환 (예외 무음 삼키기 방지).
    /// </summary>
    public static async Task<T> TryOrDefaultAsync<T>(
        Func<Task<T>> taskFunc,
        T fallback,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        string? contextDescription = null)
    {
        try
        {
            // The catch runs on the captured context because of ConfigureAwait(true).
            return await taskFunc().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // 취소는 실패가 아니다 — 호출자에게 전파한다.
            throw;
        }
        catch (Exception ex)
        {
            // Only the type and message go to DiagLog here, unlike FireAndForget, which writes the
            // full exception.
            var ctx = contextDescription is null ? "" : $" ({contextDescription})";
            logger?.LogWarning(ex, "비동기 작업 실패{Context}: {Message}", ctx, ex.Message);
            DorraTra.Core.Logging.DiagLog.Warn("SafeAsync.TryOrDefault", $"{ctx} {ex.GetType().Name}: {ex.Message}");
            return fallback;
        }
    }
}

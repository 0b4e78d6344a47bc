using DorraTra.Core.Logging;

namespace DorraTra.Core.IO;

/// <summary>
/// 이름 있는 뮤텍스 — 프로세스 사이의 상호 배제. 뮤텍스는 잡은 스레드에서 풀어야 하므로
/// <see cref="Acquire"/> 의 결과는 같은 스레드에서 Dispose 한다.
/// </summary>
public static class NamedMutexLock
{
    private const string LogArea = "NamedMutexLock";

    /// <summary>이름 있는 뮤텍스를 만들거나 연다(잡지는 않는다). 기다리기·풀기는 호출자의 몫이다.</summary>
    public static Mutex OpenLegacy(string name) => new(false, name);

    /// <summary>
    /// 뮤텍스를 <paramref name="timeout"/> 안에 잡으면 Dispose 때 풀어 주는 손잡이를 준다. 앞 소유자가 풀지 않고
    /// 끝났으면(abandoned) 잡은 것으로 본다. 잡지 못하거나 뮤텍스를 열지 못하면 <paramref name="policy"/> 대로 —
    /// ReturnNull·ProceedUnlocked 는 <c>null</c>, Throw 는 <see cref="TimeoutException"/>.
    /// </summary>
    public static IDisposable? Acquire(string name, TimeSpan timeout, LockTimeoutPolicy policy)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        Mutex mutex;
        try { mutex = OpenLegacy(name); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            return NotAcquired(name, policy, $"열기 실패: {ex.Message}", ex);
        }

        bool got;
        try { got = mutex.WaitOne(timeout); }
        catch (AbandonedMutexException) { got = true; }
        if (got) return new Held(mutex);
        mutex.Dispose();
        return NotAcquired(name, policy, $"{timeout.TotalMilliseconds:0}ms 안에 잡지 못함", null);
    }

    private static IDisposable? NotAcquired(string name, LockTimeoutPolicy policy, string why, Exception? inner)
    {
        if (policy == LockTimeoutPolicy.Throw)
            throw new TimeoutException($"잠금을 잡지 못했습니다({why}): {name}", inner);
        if (policy == LockTimeoutPolicy.ProceedUnlocked)
            DiagLog.Warn(LogArea, $"잠금 없이 진행({why}): {name}");
        return null;
    }

    private sealed class Held(Mutex mutex) : IDisposable
    {
        private Mutex? _mutex = mutex;

        public void Dispose()
        {
            var m = Interlocked.Exchange(ref _mutex, null);
            if (m is null) return;
            try { m.ReleaseMutex(); }
            finally { m.Dispose(); }
        }
    }
}

using System.Security.Cryptography;
using System.Text;

namespace DorraTra.Core.IO;

/// <summary>
/// 파일 하나에 대한 프로세스 사이 잠금 — 전체 경로(대문자)의 해시로 이름 지은 뮤텍스를 잡는다.
/// 잠금은 쓰는 쪽끼리의 약속이다: 읽기는 잠그지 않는다(<see cref="AtomicFile"/> 가 완전한 내용만 남긴다).
/// </summary>
public static class FileLock
{
    /// <summary>
    /// <paramref name="path"/> 의 잠금을 잡는다. 시간 초과는 <paramref name="policy"/> 대로:
    /// ReturnNull 은 <c>null</c>, Throw 는 <see cref="TimeoutException"/>, ProceedUnlocked 는 <c>null</c>(잠금 없이 진행).
    /// </summary>
    public static IDisposable? Acquire(string path, TimeSpan timeout, LockTimeoutPolicy policy)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        return NamedMutexLock.Acquire(MutexName(path), timeout, policy);
    }

    /// <summary>이름으로 잠금을 잡는다. 시간 초과나 뮤텍스를 만들·열 수 없으면 <c>null</c>.</summary>
    public static IDisposable? AcquireNamed(string name, TimeSpan timeout) =>
        NamedMutexLock.Acquire(name, timeout, LockTimeoutPolicy.ReturnNull);

    /// <summary>경로별 뮤텍스 이름 — 대소문자와 상대 경로 차이를 지운다.</summary>
    internal static string MutexName(string path)
    {
        var norm = Path.GetFullPath(path).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(norm));
        return "Local\\DorraTra.FileLock." + Convert.ToHexString(hash.AsSpan(0, 12));
    }
}

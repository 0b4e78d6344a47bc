using System.Security.Cryptography;
using System.Text;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Settings;

/// <summary>
/// 설정 JSON 파일을 *공유 허용*으로 읽고, DorraTra 전용 명명 Mutex 로 감싸는 공용 도우미.
/// 다른 앱과 DorraTra 이 같은 폴더를 보지만, Mutex 이름은 우리 것이다.
///
/// 잠금 범위는 "상태 1개의 갱신"까지다 — 외부 부작용(네트워크, 로컬 서버)은 Mutex 밖에서.
/// </summary>
internal static class SharedSettingsFile
{
    /// <summary>
    /// Exists is true on failure too, because a file we could not read is not known to be missing.
    /// </summary>
    internal readonly record struct ReadResult(string? Text, bool Exists, bool Failed);

    /// <summary>
    /// 공유 허용으로 읽는다. 못 여는 잠깐은 흔하고, 그때는 Failed 로 알려
    /// 호출자가 직전 메모리 상태를 유지하게 한다.
    /// </summary>
    public static ReadResult Read(string path)
    {
        try
        {
            // Any status other than Ok or NotFound counts as a failed read, so the caller keeps
            // its previous state.
            return SharedFile.TryReadAllText(path, out var text) switch
            {
                SharedReadStatus.Ok => new ReadResult(text, Exists: true, Failed: false),
                SharedReadStatus.NotFound => new ReadResult(null, Exists: false, Failed: false),
                _ => new ReadResult(null, Exists: true, Failed: true),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            DiagLog.Warn(nameof(SharedSettingsFile) + ".Read", path + ": " + e.Message);
            // A thrown I/O, access or security error is reported the same way as a failed status.
            return new ReadResult(null, Exists: true, Failed: true);
        }
    }

    /// <summary>수정 시각+길이. 다른 프로세스가 고쳐 쓴 것이 잡히게 길이를 함께 본다.</summary>
    public static (DateTime ModifiedUtc, long Size)? Stamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file gives null. Two missing-file stamps compare equal, so a cached
            // default stays valid.
            return info.Exists ? (info.LastWriteTimeUtc, info.Length) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            DiagLog.Warn(nameof(SharedSettingsFile) + ".Stamp", path + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// 상태 1개 갱신용. 잠금을 못 잡아도(타임아웃·생성/열기 거부) 작업은 한다 —
    /// 잠금은 동시성 완화지 정확성 보증이 아니고, 못 잡았을 때 아무것도 안 하는 쪽이 더 나쁘다.
    /// </summary>
    public static void WithLock(string path, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // This lock is held only around the single state update; side effects belong outside it.
        var handle = FileLock.AcquireNamed(LockName(path), TimeSpan.FromSeconds(3));
        if (handle is null)
            DiagLog.Warn(nameof(SharedSettingsFile), "잠금을 못 잡음(3초 초과 또는 생성·열기 거부) — 잠금 없이 진행: " + path);
        // The action runs even when handle is null. finally releases the mutex even if the action
        // throws.
        try { action(); }
        finally { handle?.Dispose(); }
    }

    /// <summary>경로 해시 기반 Mutex 이름(대소문자/경로 차이 무시).</summary>
    internal static string LockName(string path)
    {
        var full = Path.GetFullPath(path).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        // Same normalisation as SettingsMutexName, but with a different prefix.
        return "DorraTra.SharedFile." + Convert.ToHexString(hash)[..32];
    }
}

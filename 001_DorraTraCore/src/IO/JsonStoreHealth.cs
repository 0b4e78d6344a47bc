using System.Collections.Concurrent;
using DorraTra.Core.Logging;

namespace DorraTra.Core.IO;

/// <summary>
/// JSON 상자의 읽기 상태를 말해 주는 곳 — 읽지 못한 경로에 이름을 올리고
/// (통째 저장 막기), 밖에서 점검할 수 있게 물음을 내주며, 그 변화를 알림으로
/// 내보낸다.
/// </summary>
/// <remarks>
/// <para><b>저장 막기</b>: 경로가 읽지 못한 칸으로 올라 있는 동안
/// <see cref="JsonFileStore{T}.Save"/>가 <see cref="JsonStoreReadFailedException"/>으로
/// 막힌다 — 기본값이 멀쩡한 파일을 덮어쓰는 일을 막는다. 다시 읽히면 이름이
/// 내려간다.</para>
///
/// <para><b>다시 읽어 보기</b>: <see cref="JsonFileStore{T}"/> 는 읽기가 막히면
/// <see cref="ReadRetryDelaysMs"/> 만큼 기다려 다시 읽은 뒤에야 이 칸에 이름을 올린다.</para>
///
/// <para><b>알림</b>:
/// <list type="bullet">
///   <item><term><see cref="ReadFailed"/></term><description>
///   경로가 읽지 못한 칸에 이름이 올랐을 때.</description></item>
///   <item><term><see cref="SaveBlocked"/></term><description>
///   통째 저장이 막혔을 때.</description></item>
///   <item><term><see cref="Recovered"/></term><description>
///   경로가 읽지 못한 칸에서 풀렸을 때.</description></item>
/// </list>
/// 처리기가 예외를 던지면 <b>로그만 남기고 삼킨다</b>.
/// </para>
/// </remarks>
public static class JsonStoreHealth
{
    /// <summary>읽기 실패 뒤 다시 읽기 전의 기다림 — 첫째는 200ms, 둘째는 1000ms.</summary>
    internal static int[] ReadRetryDelaysMs { get; set; } = { 200, 1000 };

    /// <summary>
    /// Keys are full paths compared without case, so "C:\a.json" and "c:\A.JSON" share one block
    /// entry; that matches Windows but merges distinct files on case-sensitive file systems.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> s_unreadable = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>읽지 못한 칸에 이름이 올라간 일(경로·이유).</summary>
    public static event EventHandler<JsonStoreHealthEventArgs>? ReadFailed;

    /// <summary>읽지 못한 칸이라 통째 저장이 막혔을 때.</summary>
    public static event EventHandler<JsonStoreHealthEventArgs>? SaveBlocked;

    /// <summary>경로가 읽지 못한 칸에서 풀렸을 때.</summary>
    public static event EventHandler<JsonStoreHealthEventArgs>? Recovered;

    /// <summary>이 경로가 읽지 못한 칸으로 이름 올라 있나.</summary>
    public static bool IsUnreadable(string path)
        => !string.IsNullOrEmpty(path) && s_unreadable.ContainsKey(Normalize(path));

    /// <summary>읽지 못한 칸으로 이름 오른 경로들.</summary>
    public static IReadOnlyList<string> UnreadablePaths => s_unreadable.Keys.ToList();

    /// <summary>경로를 읽지 못한 칸으로 이름 올린다 — 통째 저장이 막힌다.</summary>
    public static void MarkUnreadable(string path, string reason)
    {
        var key = Normalize(path);
        // A new reason overwrites the old one, and ReadFailed fires on every failed load, not only
        // the first.
        s_unreadable[key] = reason;
        Raise(ReadFailed, key, reason);
    }

    /// <summary>이름을 덜어 낸다(다시 읽힘. 올라 있던 칸만 알림).</summary>
    public static void MarkReadable(string path)
    {
        var key = Normalize(path);
        // Recovered fires only when an entry really existed, so a normal successful load raises no
        // event.
        if (s_unreadable.TryRemove(key, out _)) Raise(Recovered, key, "read ok");
    }

    /// <summary>읽지 못한 칸이면 통째 저장을 막는다.</summary>
    /// <exception cref="JsonStoreReadFailedException">경로가 읽지 못한 칸으로 이름 올라 있을 때.</exception>
    public static void ThrowIfUnreadable(string path)
    {
        var key = Normalize(path);
        if (!s_unreadable.TryGetValue(key, out var reason)) return;
        // SaveBlocked is raised before the throw, and a handler exception cannot replace the
        // JsonStoreReadFailedException.
        Raise(SaveBlocked, key, reason);
        throw new JsonStoreReadFailedException(key, reason);
    }

    /// <summary>시험용 — 이름 올림을 전부 덜어 낸다.</summary>
    public static void ResetForTests() => s_unreadable.Clear();

    private static string Normalize(string path)
    {
        // GetFullPath resolves against the current directory, so a relative path marked before a
        // directory change can name a different entry afterwards.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path; // 정규화할 수 없는 경로는 그대로 쓴다
        }
    }

    // 알림 처리기의 예외는 로그만 남기고 삼킨다.
    private static void Raise(EventHandler<JsonStoreHealthEventArgs>? h, string path, string reason)
    {
        if (h is null) return;
        // Handlers run on whichever thread loads or saves, with a null sender, since this class is
        // static.
        try { h(null, new JsonStoreHealthEventArgs(path, reason)); }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(JsonStoreHealth), $"알림 처리기 예외(무시): {ex.GetType().Name}: {ex.Message}");
        }
    }
}

/// <summary>읽지 못한 칸으로 이름 오른 일(또는 풀림)의 알림 보퉁이.</summary>
public sealed class JsonStoreHealthEventArgs : EventArgs
{
    /// <summary>알림 보퉁이를 만든다.</summary>
    /// <param name="path">경로.</param>
    /// <param name="reason">이유.</param>
    public JsonStoreHealthEventArgs(string path, string reason)
    {
        Path = path;
        Reason = reason;
    }

    /// <summary>알림이 가리키는 경로.</summary>
    public string Path { get; }

    /// <summary>이유(예외의 글줄 등).</summary>
    public string Reason { get; }
}

/// <summary>읽지 못한 칸이라 저장이 막혔을 때의 예외.</summary>
public sealed class JsonStoreReadFailedException : IOException
{
    public JsonStoreReadFailedException() { }

    public JsonStoreReadFailedException(string message) : base(message) { }

    public JsonStoreReadFailedException(string message, Exception inner) : base(message, inner) { }

    /// <summary>
    /// 읽지 못한 칸에서 저장이 막힌 경로로 만든다.
    /// </summary>
    public JsonStoreReadFailedException(string path, string reason)
        : base($"파일을 읽지 못한 상태라 저장하지 않습니다(덮어쓰면 기존 내용이 사라짐): {path} ({reason})")
    {
        FilePath = path;
    }

    /// <summary>읽기 실패 칸의 경로.</summary>
    public string? FilePath { get; }
}

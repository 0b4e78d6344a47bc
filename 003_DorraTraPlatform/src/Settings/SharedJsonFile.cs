using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorraTra.Core.IO;
using DorraTra.Core.Json;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Settings;

/// <summary>
/// 인스톨러 데스크톱과 MirerioIME.exe 가 같은 파일(sound-feedback.json)을 동시에 저장했을 때
/// 서로의 값을 되돌리지 않도록, 프로세스 간 잠금(이름 있는 Mutex) 아래에서
/// *읽은 JSON 트리에 자기 키만* 넣고 *그 트리를 그대로* 저장한다.
/// (기존 SoundFeedbackSettings 의 read→변경→write 패턴이 다른 키를 0으로 덮던 문제 차단)
/// UI 에서 부르는 법:
///   await Task.Run(() => SharedJsonFile.Update(path, root => { root["key"] = value; return true; }));
/// ⚠ UI 스레드에서 직접 부르지 말 것(잠금 경합 시 최대 3초 대기).
/// </summary>
public static class SharedJsonFile
{
    /// <summary>
    /// Log area name shared by every warning from this class.
    /// </summary>
    private const string LogArea = "SharedJsonFile";

    /// <summary>
    /// Written and FirstRun mean the file changed (FirstRun: it did not exist before); ReadFailed
    /// and Corrupt both leave the file on disk as it was.
    /// </summary>
    public enum UpdateResult
    {
        Written,
        Unchanged,
        ReadFailed,
        Corrupt,
        FirstRun,
        /// <summary><see cref="Written"/> 의 다른 이름.</summary>
        Success = Written,
    }

    /// <summary>
    /// 설정 파일을 원자적으로 갱신한다. 잠금을 먼저 잡고, 파일을 JSON 트리로 읽어,
    /// mutate 가 true 를 돌려줬을 때만 저장한다. 저장은 항상 읽은 트리(원본) 기반.
    /// 깨진/읽기 실패는 빈 트리로 덮지 않는다(ReadFailed/Corrupt).
    /// 단, 파일이 존재하지만 JSON이 손상된 경우 <paramref name="replaceCorrupt"/> 가 true 면
    /// 사용자의 실전 설정(예: sound-feedback.json)이 0바이트/손상되어 있을 때
    /// 새 설정값을 반영할 수 없는 고착을 막기 위해 빈 객체에 mutate 를 적용해 저장한다.
    /// </summary>
    public static UpdateResult Update(
        string path,
        Func<JsonObject, bool> mutate,
        JsonSerializerOptions? serializerOptions = null,
        bool replaceCorrupt = false,
        bool createBackup = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(mutate);
        // Stays Unchanged if the lambda returns before setting a value.
        var result = UpdateResult.Unchanged;

        // The whole read, mutate and write runs inside one lock, so another holder cannot write
        // between our read and our write.
        WithSettingsLock(path, () =>
        {
            JsonObject root;
            // Up to 5 tries, 50 ms apart, because another process may briefly hold the file open.
            var readStatus = SharedFile.TryReadAllText(path, out var content,
                attempts: 5, pauseMs: 50);
            // A missing file and a whitespace-only file both start from an empty object; there are
            // no other keys to keep.
            if (readStatus == SharedReadStatus.NotFound || (readStatus == SharedReadStatus.Ok && string.IsNullOrWhiteSpace(content)))
            {
                root = new JsonObject();
            }
            else if (readStatus == SharedReadStatus.Ok)
            {
                JsonNode? node;
                try { node = JsonNode.Parse(content, JsonOptions.SettingsDocument); }
                catch (JsonException ex)
                {
                    // 파싱 실패: replaceCorrupt 가 아니면 기존 방식대로 중단(파일 보호). 
                    // true 이면 아래 공통 흐름(null 케이스)으로 떨어져 빈 객체에 mutate 를 적용한 뒤 저장한다.
                    node = null;
                    // Without replaceCorrupt, a file that will not parse is left alone, so other
                    // keys in it are not wiped out.
                    if (!replaceCorrupt)
                    {
                        DiagLog.Warn(LogArea, "JSON 이 깨져 고치지 않음(덮어 지우지 않으려고): " + path + " — " + ex.Message);
                        result = UpdateResult.Corrupt;
                        return;
                    }
                }

                // Valid JSON whose top level is an array or a scalar counts as corrupt, just like
                // text that does not parse.
                if (node is JsonObject obj)
                    root = obj;
                else if (replaceCorrupt)
                {
                    DiagLog.Warn(LogArea, "깨진 파일을 새로 씀(지킬 다른 칸 없음): " + path);
                    root = new JsonObject();
                }
                else
                {
                    DiagLog.Warn(LogArea, "JSON 최상위가 객체가 아니라 고치지 않음: " + path);
                    result = UpdateResult.Corrupt;
                    return;
                }
            }
            else
            {
                // Any other read status (locked, denied and so on) aborts, so unreadable content
                // is never replaced by a near-empty tree.
                DiagLog.Warn(LogArea, $"설정 파일을 읽지 못해 고치지 않음({readStatus}): {path}");
                result = UpdateResult.ReadFailed;
                return;
            }

            // The callback returns false when it changed nothing, which skips the disk write
            // entirely.
            if (!mutate(root))
            {
                result = UpdateResult.Unchanged;
                return;
            }

            // The tree we read is written back, so keys the callback never touched are kept as
            // they were.
            var json = root.ToJsonString(serializerOptions ?? JsonOptions.Settings);
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // createBackup: 덮기 전의 파일을 .bak 으로 남긴다.
            if (createBackup && readStatus == SharedReadStatus.Ok)
                File.Copy(path, path + ".bak", overwrite: true);
            // Written atomically, so another reader never sees a half-written file.
            AtomicFile.WriteAllText(path, json);
            result = readStatus == SharedReadStatus.NotFound ? UpdateResult.FirstRun : UpdateResult.Written;
        });

        return result;
    }

    /// <summary>
    /// 호출자가 이미 들고 있는 읽기→결정→저장 흐름(다른 값을 보존하지 않는 통째 쓰기도 포함)을 같은 Mutex 로 묶는 방어막.
    /// 새 코드는 가능하면 <see cref="Update"/> 를 쓴다 — 이건 마이그레이션 중 기존 호출자를 잠근 채 감쌀 수 있게 남겨 둔 것이다.
    /// </summary>
    public static void WithSettingsLock(string path, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // AcquireSettingsLock can return null; using accepts null, so the action still runs
        // without the lock.
        using (AcquireSettingsLock(path))
            action();
    }

    /// <summary>
    /// 설정 파일별 잠금 핸들을 잡아준다.
    /// 시간 초과·생성 거부(ACL/경로/디스크 문제까지 IO 예외 대신 잠금 없는 진행으로 다룸)는 null 로
    /// 돌려주어 잠금 없이 진행하게 하고, DiagLog.Warn 으로 원인을 남긴다.
    /// </summary>
    public static IDisposable? AcquireSettingsLock(string path, TimeSpan? timeout = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var mutexName = SettingsMutexName(path);
        // The wait defaults to 3 seconds, which is why callers should keep this off the UI thread.
        var handle = FileLock.AcquireNamed(mutexName, timeout ?? TimeSpan.FromSeconds(3));
        if (handle is null)
            DiagLog.Warn(LogArea, "설정 잠금을 못 잡음(시간 초과 또는 생성·열기 거부) — 잠금 없이 진행: " + path);
        return handle;
    }

    /// <summary>경로 해시 기반 이름 있는 Mutex 이름(대소문자/경로 차이 무시).</summary>
    public static string SettingsMutexName(string path)
    {
        // The path is made absolute and upper-cased first, so "a.json" and "C:\X\A.JSON" can map
        // to the same mutex.
        var full = Path.GetFullPath(path).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(full));
        // Only the first 32 hex characters (128 bits) of the hash are used. This prefix is not the
        // one SharedSettingsFile.LockName uses, so one path yields two different mutexes.
        return "DorraTra.Settings." + Convert.ToHexString(hash)[..32];
    }
}

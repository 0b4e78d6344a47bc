using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security;

/// <summary>
/// AI 서비스 API 키 저장소 — C++ AiApiKeyStore 와 1:1. DpapiProtector("FlowSuite.AiKeys.v1",
/// CurrentUser). 파일 %APPDATA%\FlowSuite\ai-keys.json 은 JSON 객체
/// {"OpenAi": "&lt;base64 blob&gt;", ...} — 슬롯 값만 DPAPI 로 감싸서, 다른 계정·머신에서
/// 복호화할 수 없다. FLOWRPA_SUITE_DIR 가 있으면 그 폴더를 쓴다(smoke 가 실기 키를
/// 건드리지 않게).
///
/// Set 규칙(C++ 과 동일): placeholder 는 빈 값으로 정규화한다. newKey 가 비면 항목을
/// 지우고, 기존 값과 같으면 다시 쓰지 않으며, 다르면 저장 후 Changed 를 쏜다.
/// 이벤트는 FileLock 해제 이후에 발행해 리스너(디스패처 마샬링 등)가 락을 잡은 채
/// 기다리는 일이 없게 한다.
/// </summary>
public static class AiApiKeyStore
{
    public const string EntropyTag = "FlowSuite.AiKeys.v1";

    /// <summary>저장소 경로(%APPDATA%\FlowSuite\ai-keys.json).</summary>
    public static string FilePath
    {
        get
        {
            // A non-empty FLOWRPA_SUITE_DIR replaces the whole FlowSuite folder, not only its
            // parent.
            var smoke = Environment.GetEnvironmentVariable("FLOWRPA_SUITE_DIR");
            var suiteDir = !string.IsNullOrEmpty(smoke)
                ? smoke
                : Path.Combine(Core.Paths.FlowFolders.RoamingRoot, "FlowSuite");
            return Path.Combine(suiteDir, "ai-keys.json");
        }
    }

    /// <summary>저장소 파일 읽기. 기본은 실기 경로(<see cref="FilePath"/>)를 읽는다 —
    /// 쓰기 시맨틱은 그대로 두고 읽기만 주입할 수 있게 한다. 기본(실기)
    /// 조회 경로에서는 바뀌지 않는다.</summary>
    internal static Func<string, string> ReadText { get; set; } = File.ReadAllText;

    public static event Action<AiKeySlot>? Changed;

    private static readonly DpapiProtector Protector = new(EntropyTag, DataProtectionScope.CurrentUser);
    private static readonly object Gate = new();

    // forWrite=false 는 절대 파일을 덮어쓰지 않는다(깨진 JSON → 빈 딕셔너리).
    // 읽기 스냅숏 도중 다른 창이 저장하다 그럴 수 있고, 그걸로 백업/덮어쓰기 하면
    // 정상 저장을 밀어낼 수 있다.
    // forWrite=true 인데 읽기 자체에 실패(다른 창이 원자적 파일 교체 중 등 일시
    // 사유)하면 빈 딕셔너리를 반환하지 않고 예외로 전파한다 — 빈 값으로 Set 해
    // 다른 키를 지우는 일을 막기 위해서다(Get/GetOrEmpty 는 영향 없음).
    // 파싱 깨짐은 .bad-* 백업 + 빈 딕셔너리로 복구를 강제한다.
    private static Dictionary<string, string> ReadAll(string path, bool forWrite = false)
    {
        // A missing file counts as an empty store, never as an error, in both read and write mode.
        if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.Ordinal);
        string text;
        try
        {
            text = ReadText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("AiKeys", $"키 파일을 못 읽음({ex.GetType().Name}: {ex.Message})"
                + (forWrite ? " — 다른 키를 지우지 않게 저장하지 않음" : ""));
            // Throwing here stops Set from saving a dictionary that holds only the new slot and
            // would erase every other key.
            if (forWrite) throw new IOException("ai-keys.json read failed: " + ex.Message, ex);
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        try
        {
            // A file holding the JSON literal null gives an empty store rather than a parse error.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(text)
                   ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (JsonException ex)
        {
            if (!forWrite)
            {
                DiagLog.Warn("AiKeys", $"키 파일이 깨짐(키를 다시 넣어야 함): {ex.Message}");
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
            // The suffix has second precision and Move overwrites, so two corrupt files within one
            // second keep only the later backup.
            var preserved = path + ".bad-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                File.Move(path, preserved, true);
            }
            catch (Exception moveEx) when (moveEx is IOException or UnauthorizedAccessException)
            {
                // 손상 원본을 치우지 못하면 계속 진행해 Save 가 덮어쓰게 하지 않고 실패한다.
                throw new IOException("ai-keys.json is corrupt and could not be preserved: " + moveEx.Message, moveEx);
            }
            DiagLog.Warn("AiKeys", $"깨진 키 파일을 보존하고 새로 씀: {preserved} ({ex.Message})");
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    public static string? Get(AiKeySlot slot, out bool unreadable)
    {
        unreadable = false;
        lock (Gate)
        {
            var stored = ReadAll(FilePath).GetValueOrDefault(slot.ToString());
            if (string.IsNullOrEmpty(stored)) return null;
            // An empty decrypt result is treated as undecryptable, so a stored value that decrypts
            // to an empty string is reported as unreadable.
            var plain = Protector.DecryptString(stored);
            if (plain.Length == 0)
            {
                // C++ 에는 없는 보강: 값은 있는데 DPAPI 로 못 푼다(다른 계정·머신
                // 이전 등). null 로만 두면 "키 없음"과 구분이 안 된다.
                unreadable = true;
                return null;
            }
            return plain;
        }
    }

    /// <summary>
    /// This form cannot tell a missing key from an undecryptable one; use the out overload when
    /// that matters.
    /// </summary>
    public static string? Get(AiKeySlot slot) => Get(slot, out _);

    public static string GetOrEmpty(AiKeySlot slot) => Get(slot) ?? "";
    public static bool Has(AiKeySlot slot) => !string.IsNullOrEmpty(Get(slot));

    /// <summary>슬롯 값을 저장한다(빈 값이면 지움).</summary>
    public static void Set(AiKeySlot slot, string key)
    {
        // Normalizing happens before the lock; a key that normalizes to empty means the slot is
        // deleted.
        var normalized = Normalize(key);
        lock (Gate)
        {
            var path = FilePath;
            // FileLock.Acquire(5s 타임아웃) 는 타임아웃 때 예외를 던지므로
            // IOException 으로 환원한다.
            IDisposable fileLock;
            try
            {
                fileLock = FileLock.Acquire(path, TimeSpan.FromSeconds(5), LockTimeoutPolicy.Throw);
            }
            catch (TimeoutException timeoutEx)
            {
                throw new IOException("ai-keys.json lock timeout", timeoutEx);
            }
            using (fileLock)
            {
                var all = ReadAll(path, forWrite: true);
                var slotKey = slot.ToString();
                bool unchanged;
                // Clearing a slot that is already absent counts as unchanged, so nothing is
                // written and Changed does not fire.
                if (normalized.Length == 0) unchanged = !all.Remove(slotKey);
                else
                {
                    // If the old value cannot be decrypted, prev is empty and any non-empty new
                    // key is saved over it.
                    var prev = all.TryGetValue(slotKey, out var stored) && !string.IsNullOrEmpty(stored)
                        ? Protector.DecryptString(stored)
                        : "";
                    unchanged = string.Equals(prev, normalized, StringComparison.Ordinal);
                }
                // Returning here still disposes the file lock and skips Changed.
                if (unchanged) return;
                if (normalized.Length > 0)
                {
                    try
                    {
                        // CryptographicException 을 IOException 으로 환원 — 호출자는
                        // 예외로 실패 처리한다.
                        all[slotKey] = Protector.EncryptString(normalized);
                    }
                    catch (CryptographicException dpapiEx)
                    {
                        throw new IOException("DPAPI: " + dpapiEx.Message, dpapiEx);
                    }
                }
                var dir = Path.GetDirectoryName(path)!;
                Directory.CreateDirectory(dir);
                AtomicFile.WriteAllText(path, JsonSerializer.Serialize(all));
            }
        }
        // Raised after both the file lock and Gate are released, and only when the file was
        // written.
        Changed?.Invoke(slot);
    }

    /// <summary>
    /// Whitespace is trimmed, then quotes, then whitespace again: "  'sk-abc' " becomes "sk-abc".
    /// </summary>
    public static string Normalize(string? key) =>
        (key ?? "").Trim().Trim('"', '\'').Trim();

    /// <summary>표시용 마스킹 — 긴 키는 앞 6 + … + 끝 4. C++ mask 와 1:1.</summary>
    public static string Mask(string? key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        // Keys of 8 characters or fewer are fully hidden, so no end characters are shown.
        if (key.Length <= 8) return new string('•', key.Length);
        // For a 10-character key, Min(6, 6) shows 6 + "…" + 4; for a 9-character key it shows 5 +
        // "…" + 4, so the two parts never overlap.
        return key[..Math.Min(6, key.Length - 4)] + "…" + key[^4..];
    }
}

/*
 * Finds the local FlowSage agent and how to reach it, from its settings.json under the roaming
 * profile and from its per-user uninstall registry entries. ReadSettings walks the candidate
 * folders and hands each file's text to ParseSettings, which turns the JSON into a snapshot with
 * an optional loopback endpoint, the last model key and the offline flag. Stored API keys marked
 * with the DPAPI prefix are decrypted through DecryptKey, or through a delegate passed in by the
 * caller. FindExe and ExeFromUninstallString recover the executable path, and IsLoopback checks
 * whether a URL points at this machine.
 */
using System.IO;
using System.Net;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;
using DorraTra.Platform.Security;

namespace DorraTra.Platform.Ai;

// FlowSage 에이전트 위치·연결 정보 찾기.
public static class SageLocator
{
    // DPAPI CurrentUser 로 보호된 키의 접두어. 접두어 없는 키는 문자열 그대로 쓴다.
    private const string DpapiPrefix = "dpapi:";

    /// <summary>
    /// Used when settings enable the local API but give no usable port.
    /// </summary>
    public const int DefaultPort = 1235;

    // settings.json 위치. 표준은 "FlowSage" 폴더, 변형은 FlowSage* 이름 폴더에 저장된다.
    public static SageSettingsRead ReadSettings()
    {
        var roaming = FlowFolders.RoamingRoot;
        // The standard folder is always tried first, even if it does not exist, so enumeration
        // below only appends the variant folders.
        var dirs = new List<string> { Path.Combine(roaming, "FlowSage") };
        try
        {
            // Variants are sorted case-insensitively, so the order does not depend on how the file
            // system enumerates. The exact "FlowSage" name is excluded here because it is already
            // first in the list.
            dirs.AddRange(Directory.EnumerateDirectories(roaming, "FlowSage*")
                .Where(d => !string.Equals(Path.GetFileName(d), "FlowSage", StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If enumeration fails, the search goes on with the standard folder alone.
            DiagLog.Warn(nameof(SageLocator), $"FlowSage 폴더 찾기 실패: {ex.Message}");
        }
        bool anyFound = false;
        SageSettingsSnapshot? fallback = null;
        foreach (var dir in dirs)
        {
            var file = Path.Combine(dir, "settings.json");
            if (!File.Exists(file)) continue;
            anyFound = true;
            try
            {
                string text;
                // The share flags let the agent keep writing, replacing or deleting the file while
                // it is read here.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(fs))
                    text = reader.ReadToEnd();
                var snapshot = ParseSettings(text, DecryptKey);
                // The first file that parses is kept as the fallback, even when its API is off.
                fallback ??= snapshot;
                // The first folder whose settings enable the local API wins, and later folders are
                // not read.
                if (snapshot.Endpoint is not null)
                    return new(snapshot, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // A file that cannot be read or is not valid JSON is logged and skipped, so one
                // broken variant does not hide the others.
                DiagLog.Warn(nameof(SageLocator), $"FlowSage 설정 읽기 실패({file}): {ex.Message}");
            }
        }
        // The snapshot may be null while the flag is true, when files existed but none parsed.
        return new(fallback, anyFound);
    }

    private static string? DecryptKey(string protectedBase64)
    {
        try
        {
            // Any exception from decryption is logged and becomes null, so a key that cannot be
            // read gives an endpoint with no key rather than a failed parse.
            return new DpapiProtector("FlowSage.Settings.v1").DecryptString(protectedBase64);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(SageLocator), $"API 키 풀기 실패: {ex.Message}");
            return null;
        }
    }

    // 설정 JSON에서 API 접속 정보·모델명을 뽑는다. 키 풀기 함수는 주입할 수 있다.
    // settingsJson: FlowSage settings.json 원문. 설정이 Data 아래에 중첩돼 있으면 풀어낸다.
    // 주석과 끝 쉼표를 허용해 파싱한다.
    // decrypt: "dpapi:" 접두어를 뗀 값을 받아 평문 키를 반환(빈 문자열/실패=null). 실 호출부는 DecryptKey 사용.
    public static SageEndpoint? ParseEndpoint(string settingsJson, Func<string, string?> decrypt)
        => ParseSettings(settingsJson, decrypt).Endpoint;

    /// <summary>
    /// Uses the real DecryptKey.
    /// </summary>
    public static SageEndpoint? ParseEndpoint(string settingsJson)
        => ParseSettings(settingsJson).Endpoint;

    public static SageSettingsSnapshot ParseSettings(string settingsJson)
        => ParseSettings(settingsJson, DecryptKey);

    public static SageSettingsSnapshot ParseSettings(string settingsJson, Func<string, string?> decrypt)
    {
        // With these options, settings with comments or trailing commas still parse. Other
        // malformed text throws JsonException, which ReadSettings catches.
        var options = new JsonDocumentOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };
        using var doc = JsonDocument.Parse(settingsJson, options);
        var root = doc.RootElement;

        // 설정 실체가 Data 아래로 래핑된 형태면 그쪽을 쓴다. 루트에 바로 펼쳐진 형태도 허용한다.
        if (root.ValueKind == JsonValueKind.Object &&
            !root.TryGetProperty("LocalApiEnabled", out _) &&
            root.TryGetProperty("Data", out var dataNested) &&
            dataNested.ValueKind == JsonValueKind.Object)
            root = dataNested;

        // A root that is an array or a scalar gives an empty snapshot instead of an exception.
        if (root.ValueKind != JsonValueKind.Object)
            return new SageSettingsSnapshot(null, null);

        string? lastModelKey = root.TryGetProperty("LastModelKey", out var modelEl) && modelEl.ValueKind == JsonValueKind.String
            ? modelEl.GetString()
            : null;
        // Only a JSON true counts. A string "true" or a number leaves offline false.
        bool offline = root.TryGetProperty("OfflineMode", out var offlineEl) && offlineEl.ValueKind == JsonValueKind.True;

        SageEndpoint? endpoint = null;
        // The endpoint exists only when LocalApiEnabled is literally true. Otherwise it stays
        // null, which ReadSettings treats as "keep searching".
        if (root.TryGetProperty("LocalApiEnabled", out var enabledEl) && enabledEl.ValueKind == JsonValueKind.True)
        {
            // The port must be an integer from 1 to 65535. For example, 70000 or 0 falls back to
            // 1235.
            int port = root.TryGetProperty("LocalApiPort", out var portEl) && portEl.TryGetInt32(out var p) && p > 0 && p < 65536
                ? p
                : DefaultPort;
            string? apiKey = null;
            if (root.TryGetProperty("LocalApiKey", out var keyEl) && keyEl.ValueKind == JsonValueKind.String)
            {
                var raw = keyEl.GetString();
                if (!string.IsNullOrEmpty(raw))
                {
                    // For example, "dpapi:QUJD" passes "QUJD" to decrypt.
                    apiKey = raw.StartsWith(DpapiPrefix, StringComparison.Ordinal)
                        ? decrypt(raw[DpapiPrefix.Length..])
                        : raw; // 테스트/다른 저장 방식 대비: 접두어 없으면 평문으로 간주.
                    // A blank or whitespace decryption result is treated the same as no key.
                    if (string.IsNullOrWhiteSpace(apiKey)) apiKey = null;
                }
            }
            endpoint = new SageEndpoint($"http://127.0.0.1:{port}/v1", apiKey, port);
        }

        return new SageSettingsSnapshot(endpoint, lastModelKey, offline);
    }

    // HKCU Uninstall 키(FlowSage, FlowSage2, FlowSage3) UninstallString → 경로 풀이.
    public static string? FindExe()
    {
        string[] subKeys = { "FlowSage", "FlowSage2", "FlowSage3" };
        foreach (var sub in subKeys)
        {
            try
            {
                // Opened read-only. A missing key gives null and moves on to the next name.
                using var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{sub}", false);
                if (key?.GetValue("UninstallString") is not string uninstall || string.IsNullOrWhiteSpace(uninstall))
                    continue;
                var candidate = ExeFromUninstallString(uninstall);
                // A path is accepted only if the file still exists, so stale entries fall through
                // to the next key.
                if (candidate is not null && File.Exists(candidate))
                    return candidate;
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // An access or IO error on one key is logged and the next key is tried.
                DiagLog.Warn(nameof(SageLocator), $"{sub} 등록 읽기 실패: {ex.Message}");
            }
        }
        return null;
    }

    public static string? ExeFromUninstallString(string s)
    {
        s = s.Trim();
        // A quoted path may contain spaces. For example, "\"C:\\a b\\s.exe\" /u" gives C:\a
        // b\s.exe.
        if (s.StartsWith('"'))
        {
            int close = s.IndexOf('"', 1);
            // A missing closing quote (close is -1) or an empty pair of quotes (close is 1) gives
            // null.
            if (close <= 1) return null;
            return s[1..close];
        }
        int space = s.IndexOf(' ');
        // Without quotes, the text is cut at the first space. For example, "C:\\s.exe /S" gives
        // C:\s.exe, and text with no space is returned whole.
        return space <= 0 ? s : s[..space];
    }

    // loopback 주소 판정(localhost/127.0.0.1/::1, 0.0.0.0 제외).
    public static bool IsLoopback(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        // Uri.Host keeps the brackets around an IPv6 address, so they are trimmed before parsing.
        // IPAddress.IsLoopback accepts any 127.x address and ::1 but not 0.0.0.0.
        return IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip);
    }
}

using System.IO;
using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.Platform.Settings;

/// <summary>
/// 사운드 피드백 등 "앱 설정" 값을 %APPDATA%\DorraTra\ 에 저장/불러오기.<br/>
/// DesktopShell 과 MirerioIME.exe 두 프로세스가 같은 파일을 본다 — 다른 프로세스가 고치면 Reload 로 캐시를 버린다.
/// </summary>
public static class SoundFeedbackSettings
{
    /// <summary>기본값: 켜짐.</summary>
    public const bool DefaultEnabled = true;

    /// <summary>
    /// Guards _cached inside this process only; it does not coordinate with other processes.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// null means not loaded yet, or dropped by Reload.
    /// </summary>
    private static bool? _cached;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string FilePath => Path.Combine(FlowFolders.RoamingRoot, "DorraTra", "sound-feedback.json");

    public static bool IsEnabled()
    {
        lock (Lock)
        {
            // Once cached, the value is not read from disk again until Reload clears it.
            if (_cached is { } c) return c;
            _cached = LoadFromDisk();
            return _cached.Value;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        lock (Lock)
        {
            // The cache is updated before the write, so this process keeps the new value even if
            // saving fails.
            _cached = enabled;

            try
            {
                var path = FilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // The payload contains only "enabled"; the whole file is replaced with it.
                var json = JsonSerializer.Serialize(new Payload { enabled = enabled }, JsonOptions);
                AtomicFile.WriteAllText(path, json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // 보안 예외(제한된 환경)는 IOException/UnauthorizedAccessException 계열이 아니라 따로 잡는다.
                DiagLog.Warn("SoundFeedbackSettings.SetEnabled", ex.Message ?? "");
            }
        }
    }

    // 다른 프로세스(MirerioIME.exe)가 같은 파일을 고쳤을 때 캐시를 버려 다시 읽게 한다.
    public static void Reload()
    {
        lock (Lock) { _cached = null; }
    }

    private static bool LoadFromDisk()
    {
        var path = FilePath;
        try
        {
            // A missing file means "enabled" (DefaultEnabled), not an error.
            if (!File.Exists(path))
                return DefaultEnabled;

            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
                return DefaultEnabled;

            // Deserialised without options, so the property name must match "enabled" exactly.
            var payload = JsonSerializer.Deserialize<Payload>(json);
            return payload?.enabled ?? DefaultEnabled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException)
        {
            // 접근 거절과 보안 예외(제한된 환경)도 '파일을 못 읽어 기본값'으로 되돌린다.
            DiagLog.Warn("SoundFeedbackSettings.Load", ex.Message ?? "");
            // Unreadable, denied or malformed files all fall back to the default and are not
            // rewritten.
            return DefaultEnabled;
        }
    }

    private sealed class Payload
    {
        /// <summary>
        /// Keeps the default when the JSON omits the property.
        /// </summary>
        public bool enabled { get; set; } = DefaultEnabled;
    }
}

using System.IO;
using System.Security;
using System.Text.Json;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.Platform.Settings;

// 전역 토스트(시간 절약 등) 토글 — C++ FlowSettings::LoadGlobalToastEnabled/
// SaveGlobalToastEnabled (FlowTray/FlowSettings.cpp) 와 동일한 저장소·계약.
//
// 저장 위치: %APPDATA%\DorraTra\update-toast.json
//   예) {"enabled": false}
// roaming 이라 PC 를 바꿔도 따라온다.
public static class UpdateToastSettings
{
    public const bool DefaultEnabled = false;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static readonly object Lock = new();
    private static bool? _cached;
    // 이 프로세스/다른 창이 마지막으로 읽은/쓴 시점의 파일 stamp.
    private static (DateTime Utc, long Length)? _cachedStamp;

    public static string FilePath => Path.Combine(FlowFolders.RoamingRoot, "DorraTra", "update-toast.json");

    public static bool IsEnabled()
    {
        lock (Lock)
        {
            var path = FilePath;
            var stamp = SharedSettingsFile.Stamp(path);
            // The stamp is the file's write time and length, so a save from another window
            // invalidates this cache without any explicit Reload.
            if (_cached.HasValue && Nullable.Equals(stamp, _cachedStamp)) return _cached.Value;
            var fresh = LoadFromDisk(path, out var failed);
            // On a read failure, keep the last known value; with no cache yet, fresh is false,
            // which equals DefaultEnabled.
            if (failed) return _cached ?? fresh;
            _cached = fresh;
            // The stamp is taken again after loading because LoadFromDisk may have just created
            // the default file.
            _cachedStamp = SharedSettingsFile.Stamp(path);
            return fresh;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        lock (Lock)
        {
            // As in the toast sound setting, the cached value changes even if the write below
            // fails.
            _cached = enabled;
            var path = FilePath;
            SharedSettingsFile.WithLock(path, () =>
            {
                try
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    var json = JsonSerializer.Serialize(new Payload { enabled = enabled }, JsonOptions);
                    AtomicFile.WriteAllText(path, json);
                    // 다른 창이 다시 읽어 stale 캐시로 돌아가지 않도록 이 쓰기를
                    // 현재 파일 버전으로 기록한다(IsEnabled 참고).
                    _cachedStamp = SharedSettingsFile.Stamp(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    DiagLog.Warn("UpdateToastSettings.SetEnabled", ex.Message ?? "");
                }
            });
        }
    }

    public static void Reload()
    {
        lock (Lock)
        {
            _cached = null;
            _cachedStamp = null;
        }
    }

    // 가정: 호출자가 Lock 을 들고 있다(IsEnabled 임계 구역 안).
    private static bool LoadFromDisk(string path, out bool failed)
    {
        failed = false;
        // 한 번 읽는다. 파일이 없을 때만 기본값을 만들기 위해 공유 락 안에서
        // 다시 확인한다 — 파일이 없다는 판단은 락 밖에서는 어느 창의 저장을
        // 덮어쓸 수 있어 안전하지 않다(C++ FlowSettings.cpp 동일).
        var outcome = SharedSettingsFile.Read(path);
        if (outcome.Failed)
        {
            // 못 읽으면 마지막으로 알던 값을 유지한다(호출자 참고).
            failed = true;
            return default;
        }
        if (!outcome.Exists)
        {
            SharedSettingsFile.WithLock(path, () =>
            {
                try
                {
                    // Another window may have created the file between the unlocked read and
                    // taking the lock; never overwrite its value.
                    if (File.Exists(path)) return;
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    AtomicFile.WriteAllText(path, JsonSerializer.Serialize(new Payload { enabled = DefaultEnabled }, JsonOptions));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    DiagLog.Warn("UpdateToastSettings.CreateDefault", ex.Message ?? "");
                }
            });
            // 만들었을 수 있는 파일을 다시 읽어 그 값을 쓴다 —
            // 다른 창이 먼저 만들었다면 거기 들어 있던 값을 따른다.
            outcome = SharedSettingsFile.Read(path);
            if (outcome.Failed)
            {
                failed = true;
                return default;
            }
            return Parse(outcome.Text);
        }
        return Parse(outcome.Text);
    }

    private static bool Parse(string? text)
    {
        // An empty or whitespace file, JSON null, or broken JSON all fall back to DefaultEnabled
        // (off).
        if (string.IsNullOrWhiteSpace(text)) return DefaultEnabled;
        try
        {
            return JsonSerializer.Deserialize<Payload>(text)?.enabled ?? DefaultEnabled;
        }
        catch (JsonException ex)
        {
            DiagLog.Warn("UpdateToastSettings.Load", ex.Message ?? "");
            return DefaultEnabled;
        }
    }

    private sealed class Payload { public bool enabled { get; set; } }
}

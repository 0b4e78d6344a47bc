using System.IO;
using System.Security;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.Platform.Settings;

// 트레이 토스트 알림음 토글 — C++ FlowSettings::LoadToastSoundEnabled/SaveToastSoundEnabled
// (FlowTray/FlowSettings.cpp) 와 동일한 저장소·계약.
//
// 저장 위치: %APPDATA%\DorraTra\sound_prefs.txt — roaming 이라 PC 를 바꿔도 따라온다.
//
// 기본값 ON: 파일이 없거나 읽을 수 없으면 켜짐으로 본다. 조용한 토스트가 "알림음을
// 껐다"는 오해를 만들지 않도록 켜 두고, UpdateToastSettings(기본 OFF)와 대비된다.
// 내용은 "0" 일 때만 끄고, 그 외에는 전부 켜짐으로 본다(C++ 과 동일한 너그러운 규칙).
public static partial class ToastSoundSettings
{
    public const bool DefaultEnabled = true;

    private static readonly object Lock = new();
    private static bool? _cached;

    public static string FilePath => Path.Combine(FlowFolders.RoamingRoot, "DorraTra", "sound_prefs.txt");

    /// <summary>
    /// The first call reads the file once; later calls return the cached value until Reload clears
    /// it, so edits made by another process are not seen before then.
    /// </summary>
    public static bool IsEnabled()
    {
        lock (Lock)
        {
            if (_cached.HasValue) return _cached.Value;
            _cached = LoadFromDisk();
            return _cached.Value;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        lock (Lock)
        {
            // The cache is updated before the write, so a failed write still changes the value for
            // this process; it only logs a warning.
            _cached = enabled;
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                AtomicFile.WriteAllText(FilePath, enabled ? "1" : "0");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                DiagLog.Warn("ToastSoundSettings.SetEnabled", ex.Message ?? "");
            }
        }
    }

    /// <summary>
    /// This forces the next IsEnabled to read from disk again.
    /// </summary>
    public static void Reload()
    {
        lock (Lock) _cached = null;
    }
}

using System.Security;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Settings;

public static partial class ToastSoundSettings
{
    /// <summary>파일 내용이 "0" 일 때만 꺼짐. 파일이 없거나 읽지 못하면 <see cref="DefaultEnabled"/>.</summary>
    private static bool LoadFromDisk()
    {
        try
        {
            return !File.Exists(FilePath) || File.ReadAllText(FilePath).Trim() != "0";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            DiagLog.Warn("ToastSoundSettings.LoadFromDisk", ex.Message ?? "");
            return DefaultEnabled;
        }
    }
}

using System.Diagnostics;
using DorraTra.Core.Logging;

namespace DorraTra.Core.Versioning;

/// <summary>
/// 파일 버전 보조 판독 — <strong>표시·비교의 표준 소유자는 아니다</strong>. 표시·비교의 표준은
/// <see cref="Versioning.FlowVersion"/>. 이 판독기는 디스크에 있는 이진 파일의 버전을 볼 때 쓴다.
/// </summary>
public static class FileVersionReader
{
    /// <summary>
    /// 파일이 없거나 읽을 수 없으면 <c>null</c>. 없는 값을 <c>0.0.0.0</c> 같은 가짜 버전으로 채우지 않는다.
    /// 실제 진단(사유/경로/타입)은 <see cref="DiagLog"/> 에 남기고 null 을 돌려준다.
    /// <c>ProductVersion</c> 이 우선이다.
    /// </summary>
    public static string? Read(string path)
    {
        // A missing path returns null without logging; only read failures get to DiagLog.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try
        {
            // Other exception types pass through, because the filter catches only IO, access and
            // argument errors.
            var info = FileVersionInfo.GetVersionInfo(path);
            // ProductVersion 이 없을 때만 FileVersion.
            return FlowVersion.StripMetadata(info.ProductVersion) ?? FlowVersion.StripMetadata(info.FileVersion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            DiagLog.Warn(nameof(FileVersionReader), $"{path}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}

/*
 * Builds the standard per-app diagnostic log path and collects the folders and files a log listing
 * should show. Standard either defers to FlowAppData when no root is given or joins root, appId,
 * "logs" and the file name, and StandardFolder reuses it with a placeholder file name and keeps
 * only the directory. FoldersToRead puts the standard folder first and then adds legacy folders,
 * while FilesNewestFirst lists matching files across folders. A folder or candidate that fails a
 * check is written to Trace and skipped rather than thrown.
 */
using System.Diagnostics;

namespace DorraTra.Core.Logging;

/// <summary>
/// 앱별 진단 로그의 표준 경로와, 로그 일람에 쓸 폴더·파일 목록.
/// </summary>
public static class DiagLogPaths
{
    public const string LogsFolderName = "logs";

    /// <summary>표준 진단 로그 경로 — 파일명 기본값은 "&lt;appid 소문자&gt;-diag.log".</summary>
    public static string Standard(string appId, string? fileName = null, string? localAppDataRoot = null)
    {
        if (string.IsNullOrWhiteSpace(appId)) throw new ArgumentException("appId 가 비었습니다.", nameof(appId));
        // With appId "Flow" and no file name, this gives "flow-diag.log"; a given fileName is used
        // as is.
        var name = string.IsNullOrWhiteSpace(fileName) ? appId.ToLowerInvariant() + "-diag.log" : fileName;
        if (string.IsNullOrWhiteSpace(localAppDataRoot))
            return DorraTra.Core.Paths.FlowAppData.ForOtherApp(appId, null).LogFile(name);
        // Example: root "D:\Data", appId "Flow" gives "D:\Data\Flow\logs\flow-diag.log"; appId
        // keeps its original case here.
        return Path.Combine(localAppDataRoot, appId, LogsFolderName, name);
    }

    /// <summary>표준 진단 로그 폴더.</summary>
    public static string StandardFolder(string appId, string? localAppDataRoot = null)
        => Path.GetDirectoryName(Standard(appId, "x.log", localAppDataRoot))!;

    /// <summary>표준 폴더 + 존재하는 옛 폴더(중복 제외).</summary>
    public static string[] FoldersToRead(string appId, string? localAppDataRoot = null, params string[] legacyFolders)
    {
        // The standard folder is added first without an existence check, so it is in the result
        // even when it does not exist yet.
        var folders = new List<string> { StandardFolder(appId, localAppDataRoot) };
        foreach (var legacy in legacyFolders ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(legacy)) continue;
            try
            {
                // Trimming the trailing separator lets "D:\old\" and "D:\old" compare equal in the
                // duplicate check.
                var full = Path.GetFullPath(legacy).TrimEnd(Path.DirectorySeparatorChar);
                if (!Directory.Exists(full)) continue;
                // Stored entries are trimmed too, and case is ignored, so a legacy folder naming
                // the standard folder is not added twice.
                if (folders.Exists(x => string.Equals(x.TrimEnd(Path.DirectorySeparatorChar), full, StringComparison.OrdinalIgnoreCase))) continue;
                folders.Add(full);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Trace.WriteLine($"[DiagLogPaths] 옛 폴더 확인 실패({legacy}): {ex.Message}");
            }
        }
        return folders.ToArray();
    }

    /// <summary>여러 폴더의 파일을 최근 수정 순으로 — 패턴 기본값 "*.log".</summary>
    public static string[] FilesNewestFirst(string? searchPattern, params string[] folders)
    {
        var files = new List<FileInfo>();
        foreach (var folder in folders ?? Array.Empty<string>())
        {
            try
            {
                // A missing folder is skipped quietly, and a blank pattern falls back to "*.log".
                if (Directory.Exists(folder))
                    files.AddRange(new DirectoryInfo(folder).GetFiles(string.IsNullOrWhiteSpace(searchPattern) ? "*.log" : searchPattern));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                Trace.WriteLine($"[DiagLogPaths] 폴더 읽기 실패({folder}): {ex.Message}");
            }
        }
        // Comparing b to a sorts descending, so the most recently written file comes first.
        files.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
        return files.ConvertAll(f => f.FullName).ToArray();
    }

    /// <summary>후보 중 실제로 있는 옛 로그 파일만.</summary>
    public static string[] LegacyFiles(params string[] candidates)
    {
        var existing = new List<string>();
        foreach (var candidate in candidates ?? Array.Empty<string>())
        {
            try
            {
                // Blank or nonexistent candidates are dropped; the rest keep their input order.
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate)) existing.Add(candidate);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Trace.WriteLine($"[DiagLogPaths] 옛 로그 확인 실패({candidate}): {ex.Message}");
            }
        }
        return existing.ToArray();
    }
}

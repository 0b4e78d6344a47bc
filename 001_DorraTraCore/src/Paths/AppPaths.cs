/*
 * Resolves the application's data root and creates it with its Logs and Cache subfolders. The root
 * is either a "Data" folder beside the executable or a per-app folder under FlowFolders.LocalRoot.
 * All the work happens in the constructor: pick the mode, create the root, fall back once from the
 * portable folder to the local one, rethrow if the root still cannot be made, then create the
 * subfolders on a best-effort basis. TryCreateDirectory returns expected filesystem errors instead
 * of throwing them, so the constructor can branch on them.
 */
using DorraTra.Core.Logging;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;

namespace DorraTra.Core.Paths;

public sealed class AppPaths
{
    public string Root { get; }
    public string LogsDir { get; }
    public string CacheDir { get; }
    public bool IsPortable { get; }
    public string AppName { get; }

    /// <summary>
    /// 포터블 모드에서 명시적으로 실행 폴더가 아닌 %LocalAppData%로 폴백했을 때 그 이유(없으면 null).
    /// </summary>
    public string? PortableFallbackReason { get; }

    /// <summary>생성을 포기(계속 진행)한 디렉터리 목록(로그/캐시). Root 생성 실패는 예외로 전파된다.</summary>
    public IReadOnlyList<string> UnavailableDirectories { get; } = System.Array.Empty<string>();

    public AppPaths(string appName, PathMode mode = PathMode.Auto)
    {
        if (string.IsNullOrWhiteSpace(appName))
            throw new System.ArgumentException("appName은 비어있을 수 없습니다.", nameof(appName));

        AppName = appName;
        // An explicit Portable always wins and an explicit AppData always disables portable mode;
        // only Auto defers to PortableMode.IsActive.
        IsPortable = mode is PathMode.Portable || (mode is not PathMode.AppData && PortableMode.IsActive);

        var localAppRoot = Path.Combine(FlowFolders.LocalRoot, appName);
        Root = IsPortable
            ? Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Data")
            : localAppRoot;

        // 루트는 필수: 실제 원인을 담아 빠르게 실패한다(가능하다고 주장하지 않음).
        var rootFailure = TryCreateDirectory(Root);

        // 포터블 루트(실행 폴더) 생성 실패 → 이유를 기록하고 %LocalAppData%로 1회 폴백한다.
        if (rootFailure is not null && IsPortable && !string.Equals(Root, localAppRoot, System.StringComparison.OrdinalIgnoreCase) &&
            TryCreateDirectory(localAppRoot) is null)
        {
            // Reached only when the portable root failed, differs from the local root, and the
            // local root was created. If the local attempt also fails, the original portable
            // failure is kept and rethrown below.
            PortableFallbackReason =
                $"포터블 데이터 폴더를 만들 수 없어 %LocalAppData% 로 폴백: {Root}: {rootFailure.GetType().Name}: {rootFailure.Message}";
            DiagLog.WarnWithTrace("AppPaths", nameof(AppPaths), PortableFallbackReason);
            Root = localAppRoot;
            IsPortable = false;
            rootFailure = null;
        }

        if (rootFailure is not null)
        {
            DiagLog.Error("AppPaths", $"Root 디렉터리 생성 실패: {Root}: {rootFailure.GetType().Name}: {rootFailure.Message}");
            // Writing to Trace as well means the failure still surfaces somewhere before the throw
            // when DiagLog has no sink yet.
            if (!DiagLog.IsConfigured)
                System.Diagnostics.Trace.WriteLine($"[AppPaths] Root 디렉터리 생성 실패: {Root}: {rootFailure.GetType().Name}: {rootFailure.Message}");
            // Rethrowing through ExceptionDispatchInfo keeps the original exception type and stack
            // trace.
            ExceptionDispatchInfo.Capture(rootFailure).Throw();
        }

        LogsDir = Path.Combine(Root, "Logs");
        CacheDir = Path.Combine(Root, "Cache");

        var unavailable = new List<string>();
        foreach (var dir in new[] { LogsDir, CacheDir })
        {
            var dirFailure = TryCreateDirectory(dir);
            if (dirFailure is not null)
            {
                unavailable.Add(dir);
                DiagLog.WarnWithTrace("AppPaths", nameof(AppPaths), $"디렉터리 생성 실패(계속 진행): {dir}: {dirFailure.GetType().Name}: {dirFailure.Message}");
            }
        }
        UnavailableDirectories = unavailable;
    }

    /// <summary>디렉터리 생성을 시도해 실패 원인을 반환한다(성공이면 null). 호출부가 가능·불가/이유를 구분할 수 있게 한다.</summary>
    private static System.Exception? TryCreateDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            return null;
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.ArgumentException or System.NotSupportedException)
        {
            return ex;
        }
    }

    /// <summary>
    /// Path.Combine returns fileName unchanged when it is an absolute path, so such names bypass
    /// the resolved folders.
    /// </summary>
    public string GetFile(string fileName)      => Path.Combine(Root,     fileName);
    public string GetLogFile(string fileName)   => Path.Combine(LogsDir,  fileName);
    public string GetCacheFile(string fileName) => Path.Combine(CacheDir, fileName);

    public string GetSubDirectory(string name)
    {
        var path = Path.Combine(Root, name);
        // Unlike the constructor, this lets creation exceptions propagate to the caller.
        Directory.CreateDirectory(path);
        return path;
    }
}

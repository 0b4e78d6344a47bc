/*
 * Works out an app's roaming and local data folders, plus logs, crashes and cache folders under
 * local. Resolve picks one layout in priority order: an isolation root from an environment
 * variable, then a portable Data folder beside the executable, then the user's application-data
 * folders. For and ForOtherApp supply the live environment, while Resolve's parameters let tests
 * or callers pass the roots directly. An instance builds file paths, creates folders on demand and
 * lists log folders to read, including legacy ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace DorraTra.Core.Paths;

public sealed class FlowAppData
{
    
    public const string IsolationEnvVar = "FLOWRPA_SUITE_DIR";
    public const string LogsFolderName = "logs";
    public const string LegacyLogsFolderName = "Logs";
    public const string CrashesFolderName = "Crashes";
    public const string CacheFolderName = "Cache";
    public const string PortableFolderName = "Data";
    public const string RoamingFolderName = "Roaming";
    public const string LocalFolderName = "Local";

    public string AppId { get; }

    public string InstanceSuffix { get; }

    /// <summary>
    /// For example, app id "Flow" with suffix "-2" gives "Flow-2", which keeps parallel instances
    /// in separate folders.
    /// </summary>
    public string FolderName => AppId + InstanceSuffix;

    public string Roaming { get; }

    public string Local { get; }

    public string Logs => Path.Combine(Local, LogsFolderName);

    public string Crashes => Path.Combine(Local, CrashesFolderName);

    public string Cache => Path.Combine(Local, CacheFolderName);

    public bool IsPortable { get; }

    public bool IsIsolated { get; }

    private FlowAppData(string appId, string suffix, string roaming, string local, bool portable, bool isolated)
    {
        AppId = appId;
        InstanceSuffix = suffix;
        Roaming = roaming;
        Local = local;
        IsPortable = portable;
        IsIsolated = isolated;
    }

    public static FlowAppData For(string appId, string? instanceSuffix = null)
        => Resolve(
            appId,
            instanceSuffix,
            IsolatedRootFromEnvironment(),
            PortableMode.IsActive,
            AppDomain.CurrentDomain.BaseDirectory,
            roamingRoot: null,
            localRoot: null);

    /// <summary>
    /// Portable layout is never used here, so another app's data is looked up in isolated or
    /// per-user folders even when this process runs portable.
    /// </summary>
    public static FlowAppData ForOtherApp(string appId, string? instanceSuffix = null)
        => Resolve(appId, instanceSuffix, IsolatedRootFromEnvironment(), portable: false, null, null, null);

    public static FlowAppData Resolve(string appId, string? instanceSuffix,
                                      string? isolatedRoot, bool portable,
                                      string? executableDirectory,
                                      string? roamingRoot, string? localRoot)
    {
        if (string.IsNullOrWhiteSpace(appId))
        {
            throw new ArgumentException("appId 가 비었습니다.", nameof(appId));
        }

        var suffix = instanceSuffix ?? string.Empty;
        var folderName = appId + suffix;

        // Isolation outranks portable mode: everything lives under isolatedRoot/folderName, Local
        // becomes a subfolder of Roaming, and IsPortable is false.
        if (!string.IsNullOrWhiteSpace(isolatedRoot))
        {
            var root = Path.Combine(isolatedRoot!, folderName);
            return new FlowAppData(appId, suffix, root, Path.Combine(root, LocalFolderName), portable: false, isolated: true);
        }

        // Without a non-blank executable directory, portable mode falls through to the per-user
        // folders.
        if (portable && !string.IsNullOrWhiteSpace(executableDirectory))
        {
            var dataRoot = Path.Combine(executableDirectory!, PortableFolderName);

            // A suffixless app whose Data folder already holds entries but no Roaming or Local
            // subfolders keeps using Data itself for both roaming and local.
            if (suffix.Length == 0 && IsLegacyPortableLayout(dataRoot))
            {
                return new FlowAppData(appId, suffix, dataRoot, dataRoot, portable: true, isolated: false);
            }

            // Here the suffix goes on the subfolder names rather than the app id, for example
            // Data/Roaming-2 and Data/Local-2.
            return new FlowAppData(
                appId,
                suffix,
                Path.Combine(dataRoot, RoamingFolderName + suffix),
                Path.Combine(dataRoot, LocalFolderName + suffix),
                portable: true,
                isolated: false);
        }

        var roaming = Path.Combine(roamingRoot ?? FlowFolders.RoamingRoot, folderName);
        var local = Path.Combine(localRoot ?? FlowFolders.LocalRoot, folderName);
        return new FlowAppData(appId, suffix, roaming, local, portable: false, isolated: false);
    }
    
    /// <summary>
    /// Returns true only when dataRoot exists, has neither subfolder and contains at least one
    /// entry. An empty folder counts as the new layout, and access errors give false.
    /// </summary>
    internal static bool IsLegacyPortableLayout(string dataRoot)
    {
        try
        {
            if (!Directory.Exists(dataRoot))
            {
                return false;
            }

            if (Directory.Exists(Path.Combine(dataRoot, RoamingFolderName)) ||
                Directory.Exists(Path.Combine(dataRoot, LocalFolderName)))
            {
                return false;
            }

            using var entries = Directory.EnumerateFileSystemEntries(dataRoot).GetEnumerator();
            return entries.MoveNext();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }

    public static string? IsolatedRootFromEnvironment()
        => Environment.GetEnvironmentVariable(IsolationEnvVar) is { Length: > 0 } v ? v : null;

    public string RoamingFile(string fileName)
        => Path.Combine(Roaming, fileName);

    public string LocalFile(string fileName)
        => Path.Combine(Local, fileName);

    public string LogFile(string? fileName = null)
        => Path.Combine(Logs, string.IsNullOrWhiteSpace(fileName) ? AppId.ToLowerInvariant() + "-diag.log" : fileName);

    /// <summary>
    /// Creates the folder and returns its path; unlike EnsureCreated, I/O errors propagate to the
    /// caller.
    /// </summary>
    public string RoamingDir(string name) => Create(Path.Combine(Roaming, name));

    public string LocalDir(string name) => Create(Path.Combine(Local, name));

    /// <summary>
    /// Each of the four folders is tried on its own, and the returned list holds the ones that
    /// could not be created.
    /// </summary>
    public IReadOnlyList<string> EnsureCreated()
    {
        var failed = new List<string>();

        foreach (var dir in new[] { Roaming, Local, Logs, Crashes })
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                failed.Add(dir);
                Trace.WriteLine("[" + nameof(FlowAppData) + "] 폴더를 만들지 못함(" + dir + "): " + ex.Message);
            }
        }

        return failed;
    }

    public string[] LogFoldersToRead(params string[]? extraLegacyFolders)
    {
        // The current Logs folder always comes first and is added without checking that it exists.
        var folders = new List<string> { Logs };

        // The legacy capitalised Logs folder under Roaming is included only if it exists.
        AddIfExisting(Path.Combine(Roaming, LegacyLogsFolderName), folders);

        foreach (var extra in extraLegacyFolders ?? System.Array.Empty<string>())
        {
            AddIfExisting(extra, folders);
        }

        return folders.ToArray();
    }

    private static string Create(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void AddIfExisting(string? folder, List<string> folders)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return;
        }

        try
        {
            // The path is normalised to a full path without a trailing separator, then compared
            // case-insensitively, so a folder already in the list is not added twice.
            var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(full))
            {
                return;
            }

            if (folders.Exists(x => string.Equals(x.TrimEnd(Path.DirectorySeparatorChar), full, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            folders.Add(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Trace.WriteLine("[" + nameof(FlowAppData) + "] 옛 로그 폴더 확인 실패(" + folder + "): " + ex.Message);
        }
    }
}

/*
 * Detects an existing setup so nothing is downloaded again: it checks for Blender, finds bash.exe
 * from fixed candidate paths, sizes parallel Blender slots, and validates or searches for a
 * project root, with GuessProjectRoot relying on ProjectProblem returning null for a usable
 * folder.
 */
using System.IO;

namespace PelbeDex;

/// <summary>已有一套装好的环境：能不下载就不下载。</summary>
public static class Probe
{
    public const string BlenderFolder = "blender-4.2.3-windows-x64";

    /// <summary>项目根下装好的 Blender；有就足够。</summary>
    public static bool HasBlender(string home) => File.Exists(Path.Combine(BlenderDir(home), "blender.exe"));

    /// <summary>
    /// Under a home folder the project lives in "ws", so this path differs from HasProjectBlender,
    /// which is given the project root itself.
    /// </summary>
    public static string BlenderDir(string home) => Path.Combine(home, "ws", "Pipeline", "external", BlenderFolder);

    /// <summary>找到 bash.exe（Git for Windows 自带）；没有返回 null——提示用户'先装 Git'比重试的把戏稳。</summary>
    public static string? FindBash(string home)
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] cands =
        [
            @"C:\Program Files\Git\bin\bash.exe", @"C:\Program Files (x86)\Git\bin\bash.exe",
            Path.Combine(pf, "Programs", "Git", "bin", "bash.exe"),
            Path.Combine(home, "git", "bin", "bash.exe"),
        ];
        // Candidates are tried in array order and the first existing file wins; if none exists the
        // result is null.
        return cands.FirstOrDefault(File.Exists);
    }

    /// <summary>这台机同时能带几个 Blender？1 个任务约吃 4G 内存、约 3/4 个核；都归到 1..16。</summary>
    public static int SuggestSlots(int cores, long ramMb) =>
        Math.Clamp(Math.Min(cores * 3 / 4, (int)(ramMb / 4096)), 1, 16);

    /// <summary>项目根下 Pipeline/external 里的 Blender 是否已经在。</summary>
    public static bool HasProjectBlender(string root) =>
        File.Exists(Path.Combine(root, "Pipeline", "external", BlenderFolder, "blender.exe"));

    /// <summary>这个目录能不能拿来做项目根：null=能；否则是说明原因的短键。</summary>
    public static string? ProjectProblem(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) return "role.err.no_root";
        // Any exception from path resolution or enumeration is reported as root_missing.
        try
        {
            var full = Path.GetFullPath(root);
            if (!Directory.Exists(full)) return "role.err.root_missing";
            if (!File.Exists(Path.Combine(full, "Pipeline", "bl.sh"))) return "role.err.no_pipeline";
            var games = Path.Combine(full, "Games");
            if (!Directory.Exists(games)) return "role.err.no_games";
            // Games is accepted if it has default.txt or at least one subfolder containing
            // project.json; otherwise the result is the same key as a missing Games folder.
            if (!File.Exists(Path.Combine(games, "default.txt")) &&
                !Directory.EnumerateDirectories(games).Any(d => File.Exists(Path.Combine(d, "project.json"))))
                return "role.err.no_games";
            return null;
        }
        catch { return "role.err.root_missing"; }
    }

    /// <summary>从某个目录往上找：这台机上已经有的项目就不用再让人指。</summary>
    public static string? GuessProjectRoot(string from)
    {
        try
        {
            // Walks from the starting folder up to the drive root and returns the first folder,
            // the start included, that passes ProjectProblem.
            for (var d = new DirectoryInfo(from); d is not null; d = d.Parent)
                if (ProjectProblem(d.FullName) is null) return d.FullName;
            // The desktop folder is tried only after no ancestor qualified.
            var desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MirerioProject");
            if (ProjectProblem(desk) is null) return desk;
        }
        catch { }
        return null;
    }
}

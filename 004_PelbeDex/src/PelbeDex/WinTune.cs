/*
 * Adds Windows Defender exclusions for a fixed set of work folders and programs, removes them
 * again, and provides small helpers that stop a long-running machine from indexing a folder or
 * going to sleep. Targets builds the folder and program lists, AddDefender turns them into one
 * Add-MpPreference command run through Elevated, and on success saves them to defender.json under
 * home. RemoveDefender reads that record back, so it removes only what was recorded. Because the
 * elevated launch uses shell execute, its output cannot be redirected, so Elevated learns the
 * outcome only from a signal file that the script writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace PelbeDex;

/// <summary>
/// 노트북을 24시간 돌릴 때 쓰는 Windows 쪽 설정 (ON/OFF + 되돌리기).
/// </summary>
public static class WinTune
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, so the record's keys are
    /// paths, procs and at.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpt = new(JsonSerializerDefaults.Web);

    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// Holds exactly the lists passed to Add-MpPreference; At is the UTC time of that success.
    /// </summary>
    public sealed class DefenderRecord
    {
        public string[] Paths { get; set; } = System.Array.Empty<string>();
        public string[] Procs { get; set; } = System.Array.Empty<string>();
        public System.DateTime At { get; set; }
    }

    public static string RecordPath(string home) => Path.Combine(home, "defender.json");
    public static string FailedPath(string home) => Path.Combine(home, "defender.failed");

    public static DefenderRecord? Record(string home)
    {
        // Returns null when the file is missing, unreadable or not valid JSON, and RemoveDefender
        // then treats the exclusions as never added.
        try { return File.Exists(RecordPath(home)) ? JsonSerializer.Deserialize<DefenderRecord>(File.ReadAllText(RecordPath(home)), JsonOpt) : null; }
        catch { return null; }
    }

    /// <summary>
    /// 예외 대상: 폴더(home\ws · 앱 폴더 · root가 home 밖이면 Blender 폴더),
    /// 프로그램(blender.exe · Blender의 python.exe · bash).
    /// </summary>
    public static (string[] paths, string[] procs) Targets(string home, string appDir, string root, string bashPath)
    {
        var blender = Path.Combine(root, "Pipeline", "external", "blender-4.2.3-windows-x64");
        // The Blender folder joins the list only when root's text does not begin with home. Each
        // path is made absolute, has trailing backslashes trimmed and is deduplicated
        // case-insensitively, so the same folder written with a different case or a trailing slash
        // appears once.
        var paths = new[] { Path.Combine(home, "ws"), appDir }
            .Concat(root.StartsWith(home, StringComparison.OrdinalIgnoreCase) ? System.Array.Empty<string>() : new[] { blender })
            .Select(p => Path.GetFullPath(p).TrimEnd('\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The Blender programs are listed even when their folder is left out of paths, and an
        // empty or null bashPath is dropped.
        var procs = new[] { Path.Combine(blender, "blender.exe"), Path.Combine(blender, "4.2", "python", "bin", "python.exe"), bashPath }
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return (paths, procs);
    }

    /// <summary>
    /// Wraps the value as a PowerShell single-quoted literal, where an embedded quote is written
    /// twice: O'Brien becomes 'O''Brien'. PowerShell also reads ‘ ’ ‚ ‛ as single quotes, so they
    /// are doubled the same way.
    /// </summary>
    private static string Ps(string s) => "'" + System.Text.RegularExpressions.Regex.Replace(s, "['\u2018-\u201B]", "$0$0") + "'";

    /// <summary>관리자 상승 PowerShell을 한 번 띄우고, 완료 신호 파일을 본다(기본 2분).</summary>
    private static bool Elevated(string cmd, string doneFile, int timeoutSec = 120)
    {
        // Removes a leftover signal file so an earlier "ok" cannot be read as this run's result.
        try { File.Delete(doneFile); } catch { }
        // -EncodedCommand takes Base64 of UTF-16LE text. With ErrorActionPreference set to Stop,
        // cmdlet errors reach the catch block, which writes "fail: message" instead of ok.
        var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            $"$ErrorActionPreference='Stop'; try {{ {cmd}; " +
            $"Set-Content -LiteralPath {Ps(doneFile)} -Value ok }} catch {{ Set-Content -LiteralPath {Ps(doneFile)} -Value ('fail: ' + $_.Exception.Message) }}"));
        // Shell execute with the runas verb is what raises the UAC prompt.
        var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -EncodedCommand {b64}")
        { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return false;
            // The default 120 seconds becomes 120000 ms. On timeout the process is killed and the
            // call fails, whatever the script has done.
            if (!p.WaitForExit(timeoutSec * 1000)) { try { p.Kill(); } catch { } return false; }
        }
        catch (System.ComponentModel.Win32Exception) { return false; } // 사용자가 UAC를 거절
        // Only the exact text ok, after trimming, counts as success. A missing file or a "fail:"
        // message gives false, and the message is dropped.
        try { return File.Exists(doneFile) && File.ReadAllText(doneFile).Trim() == "ok"; }
        catch { return false; }
    }

    public static string AddDefender(string home, string appDir, string root, string bashPath, System.Action<string>? log = null)
    {
        Directory.CreateDirectory(home);
        var (paths, procs) = Targets(home, appDir, root, bashPath);
        // Creates each target folder so the exclusion names an existing path. Errors are ignored.
        foreach (var p in paths) { try { Directory.CreateDirectory(p); } catch { } }
        var cmd = $"Add-MpPreference -ExclusionPath @({string.Join(",", paths.Select(Ps))}) " +
                  $"-ExclusionProcess @({string.Join(",", procs.Select(Ps))})";
        log?.Invoke("Windows Defender 검사 예외 넣기(관리자 확인 창이 한 번 뜸): 폴더 "
            + string.Join(" · ", paths) + " / 프로그램 " + string.Join(" · ", procs.Select(Path.GetFileName)));
        var ok = Elevated(cmd, Path.Combine(home, "defender.done"));
        try { File.Delete(Path.Combine(home, "defender.done")); } catch { }
        if (ok)
        {
            // The record is written only after a confirmed success. This write is not guarded, so
            // an I/O error here reaches the caller.
            File.WriteAllText(RecordPath(home), JsonSerializer.Serialize(new DefenderRecord { Paths = paths, Procs = procs, At = System.DateTime.UtcNow }, JsonOpt));
            try { File.Delete(FailedPath(home)); } catch { }
            return "ok";
        }
        // 실패한 시각을 남긴다.
        try { File.WriteAllText(FailedPath(home), System.DateTime.Now.ToString("s")); } catch { }
        // Any false result from Elevated lands here, including a script that ran but failed.
        return "declined"; // 사용자가 UAC를 거절했거나 시간이 지났다.
    }

    /// <summary>기록된 예외를 지운다.</summary>
    public static bool RemoveDefender(string home)
    {
        var r = Record(home);
        if (r == null) return true; // 넣은 적이 없으면 할 일이 없다.
        var cmd = $"Remove-MpPreference" +
                  (r.Paths.Length > 0 ? $" -ExclusionPath @({string.Join(",", r.Paths.Select(Ps))})" : "") +
                  (r.Procs.Length > 0 ? $" -ExclusionProcess @({string.Join(",", r.Procs.Select(Ps))})" : "");
        // Uses a random name in the temp folder rather than in home; the 8 hex characters come
        // from a new GUID.
        var done = Path.Combine(Path.GetTempPath(), "rkst-defender-" + System.Guid.NewGuid().ToString("N")[..8] + ".done");
        var ok = Elevated(cmd, done);
        try { File.Delete(done); } catch { }
        // The record is kept when removal fails, so a later call retries the same lists.
        if (ok) { try { File.Delete(RecordPath(home)); } catch { } }
        return ok;
    }

    /// <summary>Defender가 아닌 백신(SecurityCenter2에 등록된 것). 없으면 빈 배열.</summary>
    public static string[] OtherAntivirus()
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct -ErrorAction SilentlyContinue).displayName\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var txt = p.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full pipe cannot block the child.
            // Standard error is redirected but never read.
            p.WaitForExit(20000);
            // Each product name is on its own line. Names containing Defender are filtered out,
            // and any exception gives an empty array.
            return txt.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.Contains("Defender", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToArray();
        }
        catch { return System.Array.Empty<string>(); }
    }

    /// <summary>폴더를 검색 색인에서 뺀다.</summary>
    public static void NoIndex(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var di = new DirectoryInfo(dir);
            // OR keeps the folder's other attributes. Any error is swallowed.
            di.Attributes |= FileAttributes.NotContentIndexed;
        }
        catch { }
    }

    /// <summary>시스템이 잠들지 않도록 한 번 알린다.</summary>
    public static void PokeAwake()
    {
        // Without the continuous flag this only resets the idle timer once, so callers must repeat
        // it to keep the system awake.
        try { SetThreadExecutionState(ES_SYSTEM_REQUIRED); } catch { }
    }
}

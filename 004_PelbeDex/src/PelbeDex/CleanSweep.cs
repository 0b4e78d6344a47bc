/*
 * Finds and removes what this program has left on the PC: its processes, app folders and their
 * sibling leftovers, temp staging files, scheduled tasks, HKCU Run and uninstall entries,
 * shortcuts, a recorded Defender exclusion and the data home folder. Scan only reads the file
 * system, the registry and schtasks queries, and turns a CleanScope into a list of CleanItem rows;
 * Global widens the search to other install folders and pre-rename names. Run acts only on rows
 * whose On flag is set: it stops processes first, then removes every other row and reports each
 * one through a callback. Path rows that fail can be queued for the next sign-in with DeferName,
 * and CancelDeferred withdraws such entries. Remaining rescans and returns the selected rows that
 * are still present. All path comparisons go through Full, Same and Under, which ignore case.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PelbeDex;

/// Clean Sweep — everything the station has left on this PC (app, data, settings,
/// logs, caches). Deliberately narrow: only paths this program owns.
public static class CleanSweep
{
    /// <summary>
    /// Per-user uninstall root; Scan tests for subkeys named by the ids, and Run deletes the same
    /// subkeys.
    /// </summary>
    const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Both the RunOnce value names and the script file names begin with this prefix, and
    /// CancelDeferred only looks at values that start with it.
    /// </summary>
    public const string DeferPrefix = "PelbeDexCleanup-";
    /// <summary>
    /// Marker file written into a deferred folder; the script removes the folder only while the
    /// marker exists, so deleting the marker disarms the deferral.
    /// </summary>
    public const string DeferMark = ".rk-delete-me";
    public const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

    /// <summary>
    /// Earlier names, used only in Global scope, for tasks, Run values, shortcuts, uninstall keys
    /// and LocalAppData traces.
    /// </summary>
    static readonly string[] OldNames = { "MirerioWorker", "MirerioFarm", "MirerioRenderWorker" };

    /// <summary>
    /// Makes the path absolute and drops a trailing separator, so "C:\a\" and "C:\a" normalize to
    /// the same string.
    /// </summary>
    static string Full(string p)
    {
        return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Compares the two normalized paths without regard to case.
    /// </summary>
    static bool Same(string a, string b)
    {
        return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when f lies strictly inside dir. The added separator stops "C:\app2\x" from
    /// matching dir "C:\app", and f equal to dir gives false. f itself is not normalized, so
    /// callers must pass full paths.
    /// </summary>
    static bool Under(string f, string dir)
    {
        return f.StartsWith(Full(dir) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase);
    }


    /// Recursive size — reparse points (links/junctions) are not followed.
    public static long SizeOf(string path)
    {
        // A file gives its length and a missing path gives 0. The result is -1 only if the outer
        // setup throws; subfolders that can't be read are skipped, so the total can come out low.
        try
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (!Directory.Exists(path)) return 0;
            long n = 0;
            // Uses an explicit stack of folders to visit instead of recursion.
            var stack = new Stack<string>();
            stack.Push(path);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                try
                {
                    foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                    {
                        // Skipping reparse points stops a junction from pulling another tree, or a
                        // loop, into the total.
                        if (e.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                        if (e is FileInfo f) n += f.Length;
                        else stack.Push(e.FullName);
                    }
                }
                catch { }
            }
            return n;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Runs schtasks.exe from the System folder and returns its exit code and text. The code is -1
    /// if the process could not start and -2 on timeout.
    /// </summary>
    static (int code, string err) Schtasks(bool elevated, params string[] args)
    {
        try
        {
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                   "schtasks.exe");
            // The runas verb needs shell execute, which cannot redirect output, so err stays
            // empty. Arguments are joined into one string, and any argument with a space is
            // wrapped in quotes.
            if (elevated)
            {
                var si = new ProcessStartInfo(exe,
                    string.Join(' ', args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)))
                {
                    UseShellExecute = true, Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using var p = Process.Start(si);
                // Waits 60 s; on timeout it returns -2 and leaves the process running.
                bool ok = p!.WaitForExit(60000);
                return ok ? (p.ExitCode, "") : (-2, "timeout");
            }
            else
            {
                var si = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                // ArgumentList quotes each argument itself, so no manual quoting is needed here.
                foreach (var a in args) si.ArgumentList.Add(a);
                using var p = Process.Start(si)!;
                // Both streams are read asynchronously before waiting, so a full pipe can't stall
                // the child while the wait runs.
                var so = p.StandardOutput.ReadToEndAsync();
                var se = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(30000))
                {
                    try { p.Kill(); } catch { }
                    return (-2, "timeout");
                }
                return (p.ExitCode, (so.Result + se.Result).Trim());
            }
        }
        catch (Exception e) { return (-1, e.Message); }
    }

    /// Processes running a file from any of our folders — including the tray (which has
    /// no window and no taskbar button). The setup runs FROM the app folder, so its own
    /// pid must never land here or the uninstall would kill itself.
    static IEnumerable<(Process p, string exe)> StationProcs()
    {
        // Matches by process name, then keeps only processes whose main module path could be read;
        // Scan compares that path against the install roots.
        foreach (var p in Process.GetProcessesByName("PelbeDex")
                                 .Concat(Process.GetProcessesByName("PelbeDexTray")))
        {
            string? file = null;
            // Its own pid leaves file null, so that process is never yielded.
            try { if (p.Id != Environment.ProcessId) file = p.MainModule?.FileName; }
            catch { /* access denied — another user instance; not ours to stop */ }
            if (file != null) yield return (p, file);
        }
    }
    /// <summary>
    /// Builds the rows in display order: processes, app folders and leftovers, temp, tasks, Run
    /// values, shortcuts, uninstall keys, Defender, then data.
    /// </summary>
    public static List<CleanItem> Scan(CleanScope s)
    {
        var items = new List<CleanItem>();

        // Adds a row only if the path exists. Bytes comes from SizeOf, so it is -1 when the size
        // could not be measured.
        void Dir(string kind, string path)
        {
            if (Directory.Exists(path) || File.Exists(path))
                items.Add(new CleanItem { Kind = kind, Target = path, Bytes = SizeOf(path) });
        }

        string appDir = Full(s.AppDir);
        string home = Full(s.Home);

        // ── processes (listed first so the user sees what would be stopped) ──
        var roots = new List<string> { appDir };
        // The registered app folder becomes a second root only if it differs from appDir and still
        // holds an install manifest.
        string? boundTo = Registration.Registered(s.RegId).AppDir;
        if (!string.IsNullOrEmpty(boundTo) && !Same(boundTo, appDir)
            && File.Exists(InstallManifest.PathOf(boundTo)))
            roots.Add(Full(boundTo));          // what the task actually runs
        string adjacentOld = Path.Combine(home, "app");
        // Every process inside our roots, or inside the legacy home\app folder, goes into one
        // "proc" row; others are grouped by folder, and only in Global scope.
        var me = new CleanItem { Kind = "proc" };
        var foreign = new Dictionary<string, CleanItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var (p, exe) in StationProcs())
        {
            if (roots.Any(r => Under(exe, r)) || Under(exe, adjacentOld))
            { me.Pids.Add(p.Id); me.Count++; continue; }
            if (!s.Global) continue;
            string dir = Path.GetDirectoryName(exe)!;
            if (!foreign.TryGetValue(dir, out var g))
                foreign[dir] = g = new CleanItem { Kind = "proc_other", Target = dir };
            g.Pids.Add(p.Id); g.Count++;
        }
        // The "proc" row is listed only when it caught at least one pid.
        if (me.Count > 0) { me.Target = appDir; items.Add(me); }
        items.AddRange(foreign.Values);

        // ── our own app folder (+ .prev siblings, + the manifest-recorded previous app) ──
        Dir("app", appDir);
        // Skip(1) because roots[0] is appDir, which is already listed as "app".
        foreach (var r in roots.Skip(1)) Dir("app_other", r);
        foreach (var r in roots)
        {
            string parent = Path.GetDirectoryName(r)!;
            string name = Path.GetFileName(r);
            if (parent == null || !Directory.Exists(parent)) continue;
            // For root "C:\X\PelbeDex" this takes "PelbeDex.prev", "PelbeDex.new-…" and
            // "PelbeDex.old-…"; another suffix such as ".bak" is left alone. Cutting off the name
            // leaves part starting with the dot.
            foreach (var sib in Directory.EnumerateDirectories(parent, name + ".*"))
            {
                string part = Path.GetFileName(sib).Substring(name.Length);
                if (part == ".prev" || part.StartsWith(".new-", StringComparison.Ordinal)
                    || part.StartsWith(".old-", StringComparison.Ordinal))
                    Dir("app_leftover", sib);
            }
        }
        // The legacy folder and its .prev copy sit inside home itself.
        Dir("legacy_app", adjacentOld);                                  // legacy adjacent layout
        Dir("legacy_app", adjacentOld + ".prev");
        Dir("update_tmp", Path.Combine(home, "update"));

        // ── %TEMP% staging leftovers and pre-rename traces ──
        if (s.Global)
        {
            // Only OUR staging dirs, never a wholesale %TEMP% prefix sweep (that would
            // take a containing dir out from under every other app).
            try
            {
                // Only entries that match our own prefixes are listed. A failure to list temp
                // drops both temp patterns.
                foreach (var d in Directory.EnumerateFileSystemEntries(Path.GetTempPath(), "rkst-*"))
                    Dir("temp", d);
                foreach (var d in Directory.EnumerateFiles(Path.GetTempPath(),
                             "PelbeDex-setup-whatif*.log"))
                    Dir("temp", d);
            }
            catch { }
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Checks both LocalAppData and LocalAppData\Programs for each old name.
            foreach (string old in OldNames)                     // pre-rename installs
            {
                Dir("old_trace", Path.Combine(localAppData, old));
                Dir("old_trace", Path.Combine(localAppData, "Programs", old));
            }
        }

        // ── autostart task ──
        var tasks = new List<string> { s.RegId, s.RegId + "-Boot" };
        // In Global scope each old name adds its plain task and its -Boot task.
        if (s.Global) foreach (var o in OldNames)
        { tasks.Add(o); tasks.Add(o + "-Boot"); }   // pre-rename autostart
        // An exit code of 0 from /Query means the task exists. Distinct stops duplicate rows when
        // RegId equals an old name.
        foreach (var t in tasks.Distinct())
            if (Schtasks(false, "/Query", "/TN", t).code == 0)
                items.Add(new CleanItem { Kind = "task", Target = t });

        // Per-user autostart (HKCU Run) — this user's, no elevation needed.
        try
        {
            // Opened read-only; it is null when the key is absent, hence the null-conditional
            // lookup.
            using var ck = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // Same name set as the uninstall keys: RegId alone, or RegId plus the old names in
            // Global scope.
            var runNames = s.Global
                ? (IEnumerable<string>)OldNames.Prepend(s.RegId)
                : new[] { s.RegId };
            foreach (string rn in runNames.Distinct())
            {
                if (ck?.GetValue(rn) != null)
                    items.Add(new CleanItem { Kind = "run", Target = rn });
            }
        }
        catch { /* registry unreadable — nothing to surface */ }

        // ── shortcuts (manifest-recorded + name-pattern catch-all) ──
        var sm = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Shortcuts and the Start Menu folder recorded in each root's manifest count only if they
        // still exist.
        foreach (var r in roots)
        {
            var m = InstallManifest.Load(r);
            if (m == null) continue;
            foreach (var lnk in m.Shortcuts)
                if (File.Exists(lnk)) sm.Add(lnk);
            if (m.StartMenuDir != null && Directory.Exists(m.StartMenuDir))
                sm.Add(m.StartMenuDir);
        }

        // Scope overrides come first, which lets callers point the search at other folders.
        string programs = s.ProgramsRoot
            ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        string desktop = s.DesktopRoot
            ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // In this-instance scope the default name's wildcard must not take named instances.
        bool OtherInstance(string p) => !s.Global && s.RegId == "PelbeDex"
            && Path.GetFileName(p).StartsWith("PelbeDex (", StringComparison.OrdinalIgnoreCase);
        // Name patterns: Global uses "PelbeDex" plus the old names. Otherwise only this instance
        // is searched, so RegId "Lab" gives "PelbeDex (Lab)". With the default RegId, "PelbeDex*"
        // would also match "PelbeDex (Lab)", and OtherInstance drops those.
        foreach (var nm in s.Global
            ? OldNames.Prepend("PelbeDex").ToArray()
            : new[] { s.RegId == "PelbeDex" ? "PelbeDex"
                                                 : $"PelbeDex ({s.RegId})" })
        {
            try { foreach (var d in Directory.EnumerateDirectories(programs, nm + "*")) if (!OtherInstance(d)) sm.Add(d); }
            catch { }
            try { foreach (var f in Directory.EnumerateFiles(programs, nm + "*.lnk")) if (!OtherInstance(f)) sm.Add(f); }
            catch { }
            try { foreach (var f in Directory.EnumerateFiles(desktop, nm + "*.lnk")) if (!OtherInstance(f)) sm.Add(f); }
            catch { }
            // Startup shortcuts become rows straight away instead of entering sm, so the folder
            // folding below never applies to them.
            if (s.Global)
                try
                {
                    foreach (var f in Directory.EnumerateFiles(
                                 Environment.GetFolderPath(Environment.SpecialFolder.Startup), nm + "*.lnk"))
                        items.Add(new CleanItem { Kind = "startup", Target = f });
                }
                catch { }
        }

        // A folder already on the list takes its contents with it — list the folder,
        // not every .lnk inside it (that double-deletion was visible as one "failed").
        var top = sm.Where(Directory.Exists).ToList();
        // If sm holds the folder "…\PelbeDex" and "…\PelbeDex\App.lnk", only the folder becomes a
        // row. Count is the number of .lnk files directly in a folder, or 1 for a single file.
        foreach (var d in sm.OrderBy(x => x))
            if (!top.Any(x => !Same(x, d) && Under(d, x)))
                items.Add(new CleanItem
                {
                    Kind = "shortcut", Target = d,
                    Count = Directory.Exists(d) ? Directory.EnumerateFiles(d, "*.lnk").Count() : 1
                });

        // ── Windows "Apps & features" entry — our own id plus pre-rename ids ──
        try
        {
            // Missing keys are skipped, and a failure to read the registry lists none of them.
            using var key = Registry.CurrentUser.OpenSubKey(UninstallRoot);
            var ids = s.Global
                ? (IEnumerable<string>)OldNames.Prepend(s.RegId)
                : new[] { s.RegId };
            foreach (var k in ids.Distinct())
                if (key?.OpenSubKey(k) != null)
                    items.Add(new CleanItem { Kind = "uninstall_key", Target = k });
        }
        catch { }

        // ── Defender exclusion ──
        var rec = WinTune.Record(home);
        // WinTune.Record returns the exclusions recorded for this home. The row names each path
        // and each process file name, joined with " · ", and Count totals both.
        if (rec != null)
            items.Add(new CleanItem { Kind = "defender",
                Target = string.Join(" · ", rec.Paths.Concat(rec.Procs.Select(Path.GetFileName))),
                Count = rec.Paths.Length + rec.Procs.Length });

        // ── data & settings ──
        if (Directory.Exists(home))
        {
            // The sizes are taken before the settings loop, which skips these folders.
            string ws = Path.Combine(home, "ws"), logs = Path.Combine(home, "logs");
            long wsSz = Directory.Exists(ws) ? SizeOf(ws) : 0;
            long logSz = Directory.Exists(logs) ? SizeOf(logs) : 0;

            // settings & caches: everything in the home folder EXCEPT the project
            // workspaces and logs (own rows, default OFF) and the app/update folders.
            long settingsSz = 0;
            bool hasSettings = false;
            try
            {
                // The settings row covers every top-level entry apart from ws, logs, the legacy
                // app folders and update. Math.Max drops the -1 of entries that could not be
                // measured. A zero-byte entry still sets hasSettings.
                foreach (var e in new DirectoryInfo(home).EnumerateFileSystemInfos())
                {
                    if (Same(e.FullName, ws) || Same(e.FullName, logs)
                        || Same(e.FullName, adjacentOld)
                        || Same(e.FullName, adjacentOld + ".prev")
                        || Same(e.FullName, Path.Combine(home, "update"))) continue;
                    hasSettings = true;
                    settingsSz += Math.Max(0, SizeOf(e.FullName));   // file or dir
                }
            }
            catch { }
            // These three rows are optional. Settings starts selected; workspaces and logs start
            // unselected.
            if (hasSettings)
                items.Add(new CleanItem { Kind = "data_settings", Target = home,
                    Bytes = settingsSz, Choice = true, On = true });

            if (Directory.Exists(ws))
                items.Add(new CleanItem { Kind = "data_ws", Target = ws, Bytes = wsSz,
                    Choice = true, On = false });
            if (Directory.Exists(logs))
                items.Add(new CleanItem { Kind = "data_logs", Target = logs, Bytes = logSz,
                    Choice = true, On = false });
        }

        // Nothing has been changed at this point; the rows only describe what Run would remove.
        return items;
    }

    // ───────────────────────────────── removal ─────────────────────────────────

    /// Deletes a file or folder tree (read-only bits are cleared first). Returns null
    /// on success, otherwise the first entry that could not be removed.
    static string? Remove(string path, string? keep = null)
    {
        // A path that doesn't exist counts as success and returns null.
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return null;
            }
            if (!Directory.Exists(path)) return null;
            // The kept path (if any) is spared; whatever stays locked is reported.
            Registration.DeleteTree(path, keep);
            // Without keep: null if the folder is gone, else the first locked file, or the folder
            // path itself when every file went but the folder stayed. With keep, the folder is
            // expected to remain, so only FirstLocked's answer is returned.
            return keep != null || !Directory.Exists(path) ? (keep == null ? null : FirstLocked(path, keep))
                 : (FirstLocked(path, null) ?? path);
        }
        catch (Exception e) { return path + " — " + e.Message; }
    }

    /// Retries every remaining file (except the kept path) and reports the first one
    /// that still cannot be deleted.
    static string? FirstLocked(string dir, string? keep)
    {
        try
        {
            // Tries to delete every file left in the tree, skipping keep and anything under it. It
            // returns the first failure with the first line of its message; folders are not
            // removed here.
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                if (keep != null && (Under(f, keep) || Same(f, keep))) continue;
                try
                {
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                }
                catch (Exception e) { return f + " — " + e.Message.Split('\n')[0]; }
            }
        }
        catch (Exception e) { return dir + " — " + e.Message; }
        return null;
    }

    /// Stops the selected processes first, then removes every other selected row,
    /// reporting each one through <paramref name="say"/>.
    public static void Run(List<CleanItem> items, CleanScope s, Action<string, CleanItem?> say)
    {
        // Normalizes home so the ws and logs comparisons and the signal file paths agree.
        string home = Full(s.Home);

        // ── processes ──
        var procs = items.Where(i => i.On && (i.Kind == "proc" || i.Kind == "proc_other")).ToList();
        // Processes are handled before any file row, so locked files in the app folder are freed
        // first.
        if (procs.Count > 0)
        {
            // Announces the stop phase to the caller with no item attached.
            say("stop", null);
            string exe = Registration.MainExe(Full(s.AppDir));
            // The program's own "stop" command runs only when a "proc" row is selected and the
            // main exe exists. It gets 60 s, after which its whole process tree is killed.
            if (procs.Any(i => i.Kind == "proc") && File.Exists(exe))
            {
                try
                {
                    var si = new ProcessStartInfo(exe)
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                        WorkingDirectory = Full(s.AppDir)
                    };
                    foreach (var a in new[] { "stop", "--home", home }) si.ArgumentList.Add(a);
                    using var p = Process.Start(si);
                    if (p != null && !p.WaitForExit(60000))
                    {
                        try { p.Kill(true); } catch { }
                    }
                }
                catch { }
            }
            // ask the tray to quit on its own
            try
            {
                // home is created first because it may not exist. The tray.exit file signals the
                // tray to quit.
                Directory.CreateDirectory(home);
                File.WriteAllText(Path.Combine(home, "tray.exit"), DateTime.Now.ToString("s"));
            }
            catch { }
            // Gives the processes 1.5 s to exit on their own before any are killed.
            Thread.Sleep(1500);
            foreach (var it in procs)
            {
                // left counts the pids that could not be killed or that outlived the 15 s wait. A
                // pid that is already gone throws ArgumentException and counts as success.
                int left = 0;
                foreach (int pid in it.Pids)
                {
                    try
                    {
                        using var p = Process.GetProcessById(pid);
                        if (p.HasExited) continue;
                        p.Kill(true);
                        if (!p.WaitForExit(15000)) left++;
                    }
                    catch (ArgumentException) { /* already gone */ }
                    catch (Exception e) { left++; it.Why = e.Message; }
                }
                it.Result = left == 0 ? "ok" : "fail";
                // ??= keeps an exception message captured earlier and fills in the count only when
                // none was set.
                if (left > 0) it.Why ??= left + " still running";
                say("item", it);
            }
            // Both files are removed after every kill has been tried.
            try { File.Delete(Path.Combine(home, "tray.exit")); } catch { }
            try { File.Delete(Path.Combine(home, "stopped.user")); } catch { }
        }

        // ── everything else ──
        foreach (var it in items.Where(i => i.Kind != "proc" && i.Kind != "proc_other"))
        {
            // Unselected rows are still reported, marked "skip".
            if (!it.On)
            {
                it.Result = "skip";
                say("item", it);
                continue;
            }
            try
            {
                switch (it.Kind)
                {
                    case "task":
                    {
                        // First a plain delete; if it fails while the task still exists, the
                        // delete is retried with elevation. The result comes from a fresh query,
                        // not the exit code, and since the elevated call has no text, Why falls
                        // back to "schtasks <code>".
                        var r = Schtasks(false, "/Delete", "/TN", it.Target, "/F");
                        if (r.code != 0 && Schtasks(false, "/Query", "/TN", it.Target).code == 0)
                            r = Schtasks(true, "/Delete", "/TN", it.Target, "/F");
                        it.Result = Schtasks(false, "/Query", "/TN", it.Target).code == 0 ? "fail" : "ok";
                        if (it.Result == "fail")
                            it.Why = r.err.Length > 0 ? r.err.Split('\n')[0] : "schtasks " + r.code;
                        break;
                    }
                    case "run":
                    {
                        using var k = Registry.CurrentUser.OpenSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                        // Passing false means a missing value raises no error, so the row always
                        // ends as "ok".
                        k?.DeleteValue(it.Target, false);
                        it.Result = "ok";
                        break;
                    }
                    case "defender":
                        // Success depends on WinTune.RemoveDefender; a failure gets a fixed hint
                        // pointing to the Windows Security exclusions list.
                        it.Result = WinTune.RemoveDefender(home) ? "ok" : "fail";
                        if (it.Result == "fail")
                            it.Why = "관리자 확인 창을 거절했거나 실패 — Windows 보안 › 바이러스 및 위협 방지 › 제외에서 직접 빼세요";
                        break;
                    case "uninstall_key":
                    {
                        using var k = Registry.CurrentUser.OpenSubKey(UninstallRoot, true);
                        // Deletes the whole subkey tree; false tolerates an id that is already
                        // missing.
                        k?.DeleteSubKeyTree(it.Target, false);
                        it.Result = "ok";
                        break;
                    }
                    case "data_settings":
                    {
                        string? err = null;
                        // Removes each top-level entry of home except ws, logs and the running
                        // program's own folder. After the first error no further entries are
                        // tried, and that error becomes Why.
                        foreach (var e in new DirectoryInfo(home).EnumerateFileSystemInfos())
                        {
                            if (Same(e.FullName, Path.Combine(home, "ws"))
                                || Same(e.FullName, Path.Combine(home, "logs"))
                                || Same(e.FullName, AppContext.BaseDirectory)) continue;
                            if (err == null) err = Remove(e.FullName);
                        }
                        it.Why = err;
                        it.Result = err == null ? "ok" : "fail";
                        break;
                    }
                    default:
                        // Every path-based kind (app, leftovers, temp, traces, shortcuts, startup,
                        // ws, logs) goes through Remove.
                        it.Why = Remove(it.Target);
                        it.Result = it.Why == null ? "ok" : "fail";
                        break;
                }
            }
            catch (Exception e)
            {
                // Any throw in a case turns the row into "fail" with the first line of the
                // message.
                it.Result = "fail";
                it.Why = e.Message.Split('\n')[0];
            }

            // files and folders still pinned go at the next sign-in
            if (it.Result == "fail" && s.DeferFailed
                && it.Kind is not ("task" or "run" or "uninstall_key" or "data_settings" or "defender")
                && Defer(it.Target))
                it.Result = "later";
            // This is reported after the deferral attempt, so a path row queued for the next
            // sign-in shows "later" instead of "fail".
            say("item", it);
        }

        try
        {
            // home is removed only once it is empty, for example after settings, ws and logs were
            // all removed.
            if (Directory.Exists(home) && !Directory.EnumerateFileSystemEntries(home).Any())
                Directory.Delete(home);
        }
        catch { }
    }

    /// <summary>
    /// Holds the deferred .cmd scripts, named after their RunOnce values.
    /// </summary>
    static string DeferDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "PelbeDexCleanup");

    /// <summary>
    /// Uses the same path formula as DeferName, so a caller can find a script from its value name.
    /// </summary>
    public static string DeferScript(string name)
    {
        return Path.Combine(DeferDir, name + ".cmd");
    }

    /// <summary>
    /// True when DeferName registered a RunOnce entry.
    /// </summary>
    public static bool Defer(string path)
    {
        return DeferName(path) != null;
    }

    /// <summary>
    /// Queues removal of a path at the next sign-in (a RunOnce entry running a
    /// self-deleting script).  Returns the RunOnce value name (prefix+hash), or null
    /// when nothing was registered.
    /// </summary>
    public static string? DeferName(string path)
    {
        try
        {
            // Normalized first, so the hash and the script text match what CancelDeferred
            // rebuilds.
            path = Full(path);
            string act;
            if (Directory.Exists(path))
            {
                // If the marker can't be written, the catch returns null and nothing is queued.
                File.WriteAllText(Path.Combine(path, DeferMark), DateTime.Now.ToString("s"));
                // Percent signs are doubled because cmd expands %…% inside batch files.
                string q = path.Replace("%", "%%");
                act = $"if exist \"{q}\\{DeferMark}\" rmdir /s /q \"{q}\"";
            }
            else if (File.Exists(path)) act = "del /f /q \"" + path.Replace("%", "%%") + "\"";
            else return null;

            // The value name is a 32-bit rolling hash of the lower-cased full path, so the same
            // path always maps to the same RunOnce value and re-deferring overwrites rather than
            // duplicates. Overflow just wraps; the int is formatted as eight hex digits, for
            // example "PelbeDexCleanup-0a1b2c3d".
            string name = DeferPrefix + path.ToLowerInvariant().Aggregate(17, (h, c) => h * 31 + c)
                .ToString("x8");
            // One script per value name, so deferring the same path again overwrites its script.
            Directory.CreateDirectory(DeferDir);
            string script = Path.Combine(DeferDir, name + ".cmd");
            // Deletes the target (a folder only while its marker is still there), then
            // deletes the script itself.
            File.WriteAllText(script,
                "@echo off\r\nchcp 65001 >nul\r\n" + act +
                "\r\n(goto) 2>nul & del /f /q \"%~f0\"\r\n", new System.Text.UTF8Encoding(false));
            // /d makes cmd skip its AutoRun commands.
            string value = "cmd.exe /d /c \"" + script + "\"";
            // A value longer than 255 characters returns null, and no RunOnce entry is written.
            if (value.Length > 255) return null;                         // RunOnce limit
            using var k = Registry.CurrentUser.CreateSubKey(RunOnceKey)!;
            k.SetValue(name, value);
            return name;
        }
        catch { return null; }
    }

    /// Cancel pending deferred removals for these folders.  Matches on the path
    /// stored in the .cmd (unambiguous), not a re-hash; returns how many were cancelled.
    public static int CancelDeferred(params string[] dirs)
    {
        int n = 0;
        try
        {
            // Withdraws only values that carry the defer prefix and whose script names one of the
            // given folders.
            using var k = Registry.CurrentUser.OpenSubKey(RunOnceKey, true);
            if (k != null)
                foreach (var v in k.GetValueNames().Where(
                             x => x.StartsWith(DeferPrefix, StringComparison.Ordinal)))
                {
                    var script = Path.Combine(DeferDir, v + ".cmd");
                    // Reads the script when it exists, otherwise the RunOnce command text.
                    var cmd = File.Exists(script) ? File.ReadAllText(script)
                                              : k.GetValue(v) as string ?? "";
                    // Checks the quoted path form (file deletion) and the quoted path\marker form
                    // (folder deletion). Each dir is normalized and has % doubled just as
                    // DeferName did, so the text can match.
                    if (!dirs.Select(d => Full(d).Replace("%", "%%"))
                             .Any(d => cmd.Contains("\"" + d + "\"", StringComparison.OrdinalIgnoreCase)
                                    || cmd.Contains("\"" + d + "\\" + DeferMark + "\"",
                                                    StringComparison.OrdinalIgnoreCase))) continue;
                    k.DeleteValue(v, false);
                    try { File.Delete(script); } catch { }
                    n++;
                }
        }
        catch { }
        // Deleting the marker disarms any folder deferral even if its RunOnce value was not found.
        // Each deleted marker also adds to n, so one folder can count twice.
        foreach (var d in dirs)
        {
            try
            {
                var marker = Path.Combine(d, DeferMark);
                if (File.Exists(marker)) { File.Delete(marker); n++; }
            }
            catch { }
        }
        return n;
    }

    /// <summary>
    /// Rescans and returns the rows that were selected for removal but are still
    /// present.
    /// </summary>
    public static List<CleanItem> Remaining(List<CleanItem> done, CleanScope s)
    {
        // Runs a full new Scan and keeps the rows whose Kind and Target (ignoring case) match a
        // row that was On. The returned rows come from the rescan and carry fresh sizes.
        var now = Scan(s);
        return now.Where(n => done.Any(d => d.On && d.Kind == n.Kind
                                         && string.Equals(d.Target, n.Target, StringComparison.OrdinalIgnoreCase)))
                  .ToList();
    }
}

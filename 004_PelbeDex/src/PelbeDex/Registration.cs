// 레이아웃 매니페스트 + 제거가 지워도 되는 것을 만드는 유일한 곳 (window-remove 패턴).
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace PelbeDex;

/// 설치 레이아웃의 단일 진실 ({appDir}\install.json) — 설치·제거·UI가 이것만 본다.
public sealed class InstallManifest
{
    public const string FileName = "install.json";
    public string RegId { get; set; } = "PelbeDex";
    public string DisplayName { get; set; } = "PelbeDex";
    public string Home { get; set; } = "";                 // {home}
    public string AppDir { get; set; } = "";               // {appdir} — Home과 분리
    public string Version { get; set; } = "";
    public string Lang { get; set; } = "ko";
    public DateTime InstalledAt { get; set; }
    public List<string> Shortcuts { get; set; } = new();   // 설치가 만든 정확한 경로만 제거
    public string? StartMenuDir { get; set; }              // 제거 대상 폴더(비어 있으면 제거)

    public static string PathOf(string appDir) => Path.Combine(appDir, FileName);

    public static InstallManifest? Load(string appDir)
    {
        // JSON Web defaults read camelCase names case-insensitively. A missing file, a read error
        // or a parse error all give null, so callers treat a broken manifest the same as no
        // install.
        try { var f = PathOf(appDir); return File.Exists(f) ? JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(f), new JsonSerializerOptions(JsonSerializerDefaults.Web)) : null; }
        catch (Exception) { return null; }   // 손상됐어도 실패하지 않음
    }
    public void Save()
    {
        // The folder is created first so the manifest can be written before any app files have
        // been copied.
        Directory.CreateDirectory(AppDir);
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        File.WriteAllText(PathOf(AppDir), JsonSerializer.Serialize(this, o));
    }
}

/// 바로가기 이름과 설명(언어별).
public sealed record ShortcutTexts(string Main, string MainTip, string Status, string StatusTip, string Uninstall, string UninstallTip);

/// 윈도우 등록·바로가기·Run 키·제거 — 설치기(설치 시)와 트레이(refresh/제거, self-heal)가 함께 쓴다.
public static class Registration
{
    public const string DefaultId = "PelbeDex";
    public const string Publisher = "Mirerio";
    const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The app folder sits under LocalApplicationData\Programs and the data home directly under
    /// LocalApplicationData, so the two stay apart by default.
    /// </summary>
    public static string DefaultAppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", DefaultId);
    public static string DefaultHome => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultId);

    /// <summary>
    /// Wraps a path in double quotes so spaces in it keep it as one command-line argument.
    /// </summary>
    static string Q(string s) => "\"" + s + "\"";
    /// 제거 문자열은 시작프로그램 Run 키·재설치로 굳으므로 Home 지정을 보존.
    static string HomeArg(InstallManifest m) =>
        string.Equals(Path.GetFullPath(m.Home).TrimEnd('\\'), Path.GetFullPath(DefaultHome).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            ? "" : " --home " + Q(m.Home);

    public static string TrayExe(string appDir) => Path.Combine(appDir, "PelbeDexTray.exe");
    public static string MainExe(string appDir) => Path.Combine(appDir, "PelbeDex.exe");

    /// 제거 문자열 — 트레이 uninstall + Home 지정.
    public static string UninstallCommand(InstallManifest m) => Q(TrayExe(m.AppDir)) + " uninstall" + HomeArg(m);

    public static void Register(InstallManifest m, ShortcutTexts t, bool desktop, string? programsRoot = null, string? desktopRoot = null)
    {
        programsRoot ??= Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        desktopRoot ??= Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // 이전 레이아웃의 바로가기 정리(재설치·업그레이드 겸용)
        var old = InstallManifest.Load(m.AppDir);
        // The previous manifest is read from the same file that Save overwrites later in this
        // method, so its shortcut list must be consumed here first.
        if (old != null) foreach (var p in old.Shortcuts) TryDelete(p);

        var dir = Path.Combine(programsRoot, m.DisplayName);
        Directory.CreateDirectory(dir);
        var tray = TrayExe(m.AppDir);
        var icon = MainExe(m.AppDir) + ",0";

        // Clearing the list before creating links means the saved manifest lists only the links
        // made in this run, which Unregister later deletes.
        m.Shortcuts.Clear();
        string Link(string path, string args, string tip)
        {
            CreateShortcut(path, tray, args, m.AppDir, icon, tip);
            m.Shortcuts.Add(path);
            return path;
        }
        // Each invalid filename character becomes '_', so a label "A:B" is saved as "A_B.lnk".
        string Safe(string n) => string.Concat(n.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // HomeArg yields an empty string when Home resolves to DefaultHome (full paths, trailing
        // backslash trimmed, compared case-insensitively), and otherwise " --home" plus the quoted
        // path. Trimming drops that leading space, so the default layout gives plain "tray" and a
        // custom one gives tray --home "D:\x".
        var homeArg = HomeArg(m).Trim();   // compose가 띄어쓰기를 붙이므로 공백-시작은 인수 경계를 깨뜨린다
        Link(Path.Combine(dir, Safe(t.Main) + ".lnk"), ("tray " + homeArg).Trim(), t.MainTip);
        Link(Path.Combine(dir, Safe(t.Status) + ".lnk"), ("tray --show " + homeArg).Trim(), t.StatusTip);
        Link(Path.Combine(dir, Safe(t.Uninstall) + ".lnk"), ("uninstall " + homeArg).Trim(), t.UninstallTip);
        // The desktop link is named after DisplayName, not the localized main label, and shares
        // the main link's arguments.
        if (desktop) Link(Path.Combine(desktopRoot, Safe(m.DisplayName) + ".lnk"), ("tray " + homeArg).Trim(), t.MainTip);

        // InstalledAt is set before Save and WriteUninstallKey so the manifest and the key's
        // InstallDate carry the same time.
        m.StartMenuDir = dir;
        m.InstalledAt = DateTime.Now;
        m.Save();
        WriteUninstallKey(m);
    }

    /// 제거 키의 단일 작성부 — 설치와 재등록 복구(refresh)가 공유.
    public static void WriteUninstallKey(InstallManifest m)
    {
        // CreateSubKey opens the key or creates it under HKCU, so a rewrite replaces values in
        // place without any machine-wide rights.
        using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallRoot + @"\" + m.RegId);
        k.SetValue("DisplayName", m.DisplayName);
        k.SetValue("DisplayVersion", m.Version);
        k.SetValue("Publisher", Publisher);
        k.SetValue("DisplayIcon", MainExe(m.AppDir) + ",0");
        k.SetValue("InstallLocation", m.AppDir);
        // Written as yyyyMMdd.
        k.SetValue("InstallDate", m.InstalledAt.ToString("yyyyMMdd"));
        k.SetValue("UninstallString", UninstallCommand(m));
        // The quiet variant is the normal uninstall command with --quiet appended.
        k.SetValue("QuietUninstallString", UninstallCommand(m) + " --quiet");
        // DirSizeKb returns a long; it is clamped to int.MaxValue before the cast so a huge folder
        // cannot wrap to a negative DWORD.
        k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, DirSizeKb(m.AppDir)), Microsoft.Win32.RegistryValueKind.DWord);
        // NoModify and NoRepair set to 1 hide the Modify and Repair options in the Windows
        // programs list.
        k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        k.SetValue("Comments", m.Lang == "ko" ? "남는 시간에 Mirerio 분산 렌더링에 참여하는 앱" : "Helps Mirerio renders in this PC's spare time");
        // Registered reads this value back to recover the data home of an existing install.
        k.SetValue("PelbeDexHome", m.Home);
    }

    /// 업그레이드 후 첫 시작: 레이아웃·버전을 현재 폴더로 갱신(이동=갱신) + 제거 키 복구(드리프트 감지).
    public static bool Refresh(string appDir, string version)
    {
        var m = InstallManifest.Load(appDir);
        // Without a manifest in appDir nothing is recorded to refresh, so the method reports no
        // change.
        if (m is null) return false;
        appDir = Path.GetFullPath(appDir).TrimEnd('\\');
        // A move is detected by comparing the stored AppDir with the normalized current folder.
        // For example, a stored C:\Apps\X\ and a current c:\apps\x are equal, so only a version
        // change marks it dirty.
        bool dirty = m.Version != version
            || !string.Equals(m.AppDir.TrimEnd('\\'), appDir, StringComparison.OrdinalIgnoreCase);
        using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRoot + @"\" + m.RegId))
            if (k is null || k.GetValue("DisplayVersion") as string != version) dirty = true;  // 키 유실 복구
        if (!dirty) return false;
        // Save writes the manifest into the new AppDir, and the uninstall key is then rewritten
        // from it.
        m.Version = version; m.AppDir = appDir; m.Save();
        WriteUninstallKey(m);
        // 바로가기는 트레이 시작 시점이라 이번 실행엔 갱신이 지연됨 — 다음 실행이 정상화(수용).
        return true;
    }

    /// 제거 전담(기록된 경로만). 반환: 지운 항목 목록 — 로그용.
    public static List<string> Unregister(InstallManifest m)
    {
        var removed = new List<string>();
        // Only paths recorded at install time are touched, and a path is logged only when the file
        // existed and its deletion succeeded.
        foreach (var p in m.Shortcuts) if (TryDelete(p)) removed.Add(p);
        // The Start Menu folder is removed only when it is empty after the links are gone, so
        // files added there by anyone else keep it in place.
        if (m.StartMenuDir != null && Directory.Exists(m.StartMenuDir) && !Directory.EnumerateFileSystemEntries(m.StartMenuDir).Any())
        {
            try { Directory.Delete(m.StartMenuDir); removed.Add(m.StartMenuDir); } catch (Exception) { }
        }
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (run?.GetValue(m.RegId) != null) { run.DeleteValue(m.RegId, false); removed.Add(@"HKCU\" + RunKey.Replace(@"Software\", @"Software\") + " : " + m.RegId); }
        }
        catch (Exception) { }
        try
        {
            using var un = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRoot, true);
            // DeleteSubKeyTree drops the whole uninstall entry, including its custom home value.
            if (un?.OpenSubKey(m.RegId) != null) { un.DeleteSubKeyTree(m.RegId, false); removed.Add(@"HKCU\" + UninstallRoot + @"\" + m.RegId); }
        }
        catch (Exception) { }
        return removed;
    }

    /// 즉시 실행 언체크 시: 이번 세션이 다음 로그온에 다시 뜨지 않게 Run 값(이 장치의 Home)만 제거.
    public static void RemoveRunValue(string regId)
    {
        // A missing Run key or value is ignored.
        try { using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true); run?.DeleteValue(regId, false); } catch (Exception) { }
    }

    /// 등록된 설치 레이아웃 — (AppDir, Version, Home). 없으면 (null, null, null).
    public static (string? AppDir, string? Version, string? Home) Registered(string regId)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRoot + @"\" + regId);
            // Each element is null when the key is absent or the value is missing or not a string.
            return (k?.GetValue("InstallLocation") as string, k?.GetValue("DisplayVersion") as string, k?.GetValue("PelbeDexHome") as string);
        }
        catch (Exception) { return (null, null, null); }
    }
    public static bool KeyExists(string regId)
    {
        try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRoot + @"\" + regId); return k != null; }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Returns true only if the file existed and was deleted; a missing file or any failure gives
    /// false.
    /// </summary>
    static bool TryDelete(string f)
    { try { if (File.Exists(f)) { File.Delete(f); return true; } } catch (Exception) { } return false; }

    public static long DirSizeKb(string dir)
    {
        // Sizes of all files in all subfolders are summed and integer-divided by 1024, so
        // 1,536,000 bytes gives 1500. A missing folder or any enumeration error gives 0.
        try { return Directory.Exists(dir) ? new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024 : 0; }
        catch (Exception) { return 0; }
    }

    /// WScript.Shell — COM 의존성 없음(reflection).
    public static void CreateShortcut(string path, string target, string args, string workDir, string icon, string description)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The shell object is created by ProgID and driven through late-bound reflection calls.
        // Its absence throws before anything is created.
        var t = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell");
        object? shell = null, lnk = null;
        try
        {
            shell = Activator.CreateInstance(t)!;
            // CreateShortcut only builds an in-memory shortcut object; nothing is written to disk
            // until Save.
            lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path })!;
            var lt = lnk.GetType();
            void Set(string n, object v) => lt.InvokeMember(n, System.Reflection.BindingFlags.SetProperty, null, lnk, new[] { v });
            Set("TargetPath", target);
            Set("Arguments", args);
            Set("WorkingDirectory", workDir);
            Set("IconLocation", icon);
            // The description is cut to its first 250 characters.
            Set("Description", description.Length > 250 ? description[..250] : description);
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
        }
        finally
        {
            // Both COM objects are released in finally, so a failing property set or Save does not
            // leak them.
            if (lnk != null && System.Runtime.InteropServices.Marshal.IsComObject(lnk)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(lnk);
            if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// 파일 잠금을 실제 원인으로 설명: 이 레이아웃에서 도는 프로세스.
    public static List<Process> RunningUnder(string dir)
    {
        // The trailing backslash keeps a sibling such as C:\App2 from matching C:\App as a prefix.
        dir = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        var ps = new List<Process>();
        foreach (var p in Process.GetProcessesByName("PelbeDex").Concat(Process.GetProcessesByName("PelbeDexTray")))
        {
            // The current process is skipped. Reading MainModule can throw for processes that have
            // exited or are not accessible, and those are simply left out.
            try { if (p.Id == Environment.ProcessId) continue; if (p.MainModule?.FileName is { } f && f.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) ps.Add(p); }
            catch (Exception) { }
        }
        return ps;
    }

    /// 전부 지우기(선택 옵션). keep — 재파생에서 제자리에 둘 하위 경로(오버레이 캐시).
    public static void DeleteTree(string dir, string? keep = null)
    {
        if (!Directory.Exists(dir)) return;
        // The keep path is normalized the same way as the entry names so the two compare equal
        // regardless of case or a trailing backslash.
        string? keepFull = keep == null ? null : Path.GetFullPath(keep).TrimEnd('\\');
        void Walk(string d)
        {
            foreach (var e in new DirectoryInfo(d).EnumerateFileSystemInfos())
            {
                var full = e.FullName.TrimEnd('\\');
                if (keepFull != null && string.Equals(full, keepFull, StringComparison.OrdinalIgnoreCase)) continue;  // 캐시=대용량 파생물, 보존
                bool reparse = e.Attributes.HasFlag(FileAttributes.ReparsePoint);
                if (e is DirectoryInfo sub)
                {
                    // A normal subfolder is emptied first, then deleted only if it is empty and is
                    // not an ancestor of keep. With keep D:\h\cache\ov, D:\h\cache survives while
                    // its siblings are removed.
                    if (reparse) Retry(() => sub.Delete(false));   // 정션/심링크는 속 파일을 따라가지 말고 링크만 제거
                    else { Walk(full); if (keepFull == null || !keepFull.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)) Retry(() => { if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any()) Directory.Delete(full, false); }); }
                }
                else Retry(() => { e.Attributes = FileAttributes.Normal; e.Delete(); });
            }
        }
        Walk(dir);
        // The root is removed last, and only when it is empty and does not contain the keep path.
        if (keepFull == null || !keepFull.StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            Retry(() => { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false); });
    }

    /// 파일 잠금 재시도(일괄 닫힘·Defender 스캔·인덱서 경합)
    static void Retry(Action a)
    {
        // The action is tried up to 11 times with 300 ms pauses, about 3 s of waiting. After the
        // last failure the error is swallowed, so callers never see an exception.
        for (int i = 0; ; i++)
        {
            try { a(); return; }
            catch (Exception) when (i < 10) { Thread.Sleep(300); }
            catch (Exception) { return; }
        }
    }

}

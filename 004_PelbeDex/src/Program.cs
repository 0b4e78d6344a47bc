// PelbeDex-Setup.exe — 설치/제거 (WPF, 인스톨러 WPF 디자인시스템, 내장 en/ko).
using System.IO;
using System.Runtime.InteropServices;
using DorraTra.Installer;
using DorraTra.UI.Services;
using PelbeDex;
using PelbeDexSetup;

/// <summary>
/// Parses the command line into setup choices, then runs one of four modes: snapshot, login
/// self-test, silent install, or the WPF window.
/// </summary>
static class Program
{
    [DllImport("kernel32")] static extern uint SetErrorMode(uint mode);

    [STAThread]
    static int Main(string[] a)
    {
        // Runs before any other work, and a failing call is ignored so setup still proceeds.
        Quiet();
        // Returns the value after the first occurrence of a flag, or null when the flag is absent
        // or is the last argument.
        string? Arg(string n) { int i = Array.IndexOf(a, n); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null; }
        var L = new SetupLang(SetupLang.Pick(Arg("--lang")));

        // Paths are made absolute up front. An invalid or missing --max-slots becomes 0, any role
        // other than "main" becomes "render", and --clean-only also sets Clean.
        var c = new SetupChoices
        {
            Lang = L.Code,
            AppDir = Path.GetFullPath(Arg("--install-dir") ?? Registration.DefaultAppDir),
            Home = Path.GetFullPath(Arg("--home") ?? Registration.DefaultHome),
            RegId = Arg("--reg-id") ?? "PelbeDex",
            ProgramsRoot = Arg("--programs-dir") is {} prg ? Path.GetFullPath(prg) : null,
            DesktopRoot = Arg("--desktop-dir") is {} dsk ? Path.GetFullPath(dsk) : null,
            AutoStart = !a.Contains("--no-autostart"),
            Overlay = !a.Contains("--no-overlay"),
            Desktop = a.Contains("--desktop"),
            MaxSlots = int.TryParse(Arg("--max-slots"), out var ms) ? ms : 0,
            WhatIf = a.Contains("--whatif"),
            NoTray = a.Contains("--no-tray"),
            Role = Arg("--role") == "main" ? "main" : "render",
            LocalRoot = Arg("--local-root") is {} lr ? Path.GetFullPath(lr) : null,
            User = Arg("--user"),
            Clean = a.Contains("--clean") || a.Contains("--clean-only"),
            CleanOnly = a.Contains("--clean-only"),
        };
        if (Arg("--clean-data") is { } cd)
        {
            // The list is matched case-insensitively and unknown entries are ignored; for example
            // "Logs, ws" sets CleanLogs and CleanWs, and "all" sets all three.
            var set = new HashSet<string>(cd.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => x.ToLowerInvariant()));
            bool all = set.Contains("all");
            c.CleanSettings = all || set.Contains("settings");
            c.CleanWs = all || set.Contains("ws");
            c.CleanLogs = all || set.Contains("logs");
        }
        if (Arg("--simulate-missing") is { } sm)
            foreach (var g in sm.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                c.SimulateMissing.Add(g);
        // Without an explicit --install-dir, a non-empty InstallLocation from an existing
        // uninstall entry replaces the default, so a reinstall lands in the folder already
        // registered.
        if (Arg("--install-dir") == null && Registration.Registered(c.RegId) is { Item1: { Length: > 0 } loc })
            c.AppDir = loc;

        // Snapshot and self-test modes return before the payload is located.
        if (Arg("--snapshot") is { } snapPath)
            return Snapshots.Run(Path.GetFullPath(snapPath), L, c);
        if (a.Contains("--selftest-login"))
            return SelfTest.Login(L);

        var p = Payload.Find(Environment.ProcessPath);
        if (a.Contains("--password-stdin"))            // 스틸스 설치 배치(별칭+비번)
            c.Password = Console.In.ReadLine()?.TrimStart('\uFEFF');
        if (a.Contains("--silent"))
            return Silent(p, c, L, Arg("--log"));

        var app = InstallerHost.Ensure(AppTheme.Dark);
        var w = new SetupWindow(p, c, L) { };
        // The app shuts down when its last window closes (a language switch replaces the window), so
        // Run returns and Main exits with 0 whatever the window's outcome was.
        app.ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
        w.Window.Show();
        app.Run();
        return 0;
    }

    static void Quiet()
    {
        try { SetErrorMode(0x0001 | 0x0002 | 0x8000); } catch { }
    }

    static int Silent(Payload? p, SetupChoices c, SetupLang L, string? log)
    {
        var lines = new List<string>();
        // Each line is timestamped, kept in memory and, when --log is given, appended to that
        // file; log write failures are ignored.
        void Out(string s) { lines.Add($"[{DateTime.Now:HH:mm:ss}] {s}"); if (log != null) try { File.AppendAllText(log, lines[^1] + Environment.NewLine); } catch { } }
        // Exit code 2 means no payload, 1 a failed run and 0 success.
        if (p == null) { Out(L["nopay.title"] + " — " + L["nopay.text"]); return 2; }
        Out($"payload={p.Source} station={p.Info.Station.Version} servers={string.Join(",", p.Info.Servers)} tokenUses={p.Info.TokenUses} expires={p.Info.TokenExpiresAt:o}");
        var run = new SetupRun(p, c, L);
        run.OnLog += Out;
        // Silent mode blocks on the async run until it completes.
        bool ok = run.RunAsync().GetAwaiter().GetResult();
        Out(ok ? (c.CleanOnly ? L["clean.only_done"] : c.WhatIf ? L["silent.whatif_done"] : L["silent.done"]) : L.F("silent.failed", run.Error, run.Hint));
        return ok ? 0 : 1;
    }
}

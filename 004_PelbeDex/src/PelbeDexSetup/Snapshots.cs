/*
 * Renders each state of the setup window to a PNG file in outDir without showing it, feeding the
 * windows fake payloads, demo server results, step lists and cleanup items instead of running a
 * real install. Run builds two SetupInfo variants, one with a token and one without, then walks
 * the options, login, progress, result, no-payload and cleanup screens in a fixed order,
 * force-closing each window before the next is built. The local Shot helper writes each image and
 * records its path, and the collected paths go to snapshots.txt at the end. The options and
 * cleanup screens are rendered in two languages, the rest only in L.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using PelbeDex;
using DorraTra.Installer;
using DorraTra.UI.Services;

namespace PelbeDexSetup;

// Headless UI snapshot driver — renders every UI state to PNG without showing
// the window.
static class Snapshots
{
    /// <summary>
    /// Returns 0 on every path shown. CreateDirectory does nothing if outDir already exists.
    /// </summary>
    public static int Run(string outDir, SetupLang L, SetupChoices c)
    {
        Directory.CreateDirectory(outDir);
        // Runs once with the dark theme before any window below is constructed.
        InstallerHost.Ensure(AppTheme.Dark);
        // TokenExpiresAt is taken from the current UTC time, so the expiry is 71 hours ahead
        // whenever the snapshots are taken.
        var info = new SetupInfo
        {
            Servers = new() { "http://192.168.0.34:18090", "https://station-host.example:15212" },
            TokenExpiresAt = DateTime.UtcNow.AddHours(71),
            TokenUses = 2,
            HasToken = true,
            Station = new SetupInfo.Rel { Version = "0.4.1", Size = 70254592 },
            Blender = new SetupInfo.Rel { Version = "4.2.3", Size = 361758720 },
        };
        // Shares the same Servers list object as info and leaves the token expiry and use count at
        // their defaults. It is used for the login and cleanup screens.
        var noToken = new SetupInfo
        {
            Servers = info.Servers,
            HasToken = false,
            Station = info.Station,
            Blender = info.Blender,
        };
        // 8코어/16GB PC 사양.
        var facts = new PcFacts { Cores = 8, RamMb = 16 * 1024, Bash = null, Blender = false };
        var shots = new List<string>();
        // Each image goes to outDir/name.png, for example "1-options-ko.png". The shots list keeps
        // call order, which becomes the line order of snapshots.txt.
        void Shot(Window w, string name)
        {
            string p = Path.Combine(outDir, name + ".png");
            InstallerHost.Snapshot(w, p);
            shots.Add(p);
        }

        var demoSrv = new List<(string url, bool ok, string status)>
        {
            ("http://192.168.0.34:18090", true, "200"),
            ("https://station-host.example:15212", true, "200") };
        // Pairs L with the other of en/ko. If L.Code is "en", the second pass uses "ko" with
        // suffix "-ko"; otherwise it uses "en" with suffix "-en". Unsuffixed file names belong to
        // L.
        foreach (var (lang, sfx) in new[] { (L, ""), (new SetupLang(L.Code == "en" ? "ko" : "en"), "-" + (L.Code == "en" ? "ko" : "en")) })
        {
            var optionsSetup = new SetupWindow(Payload.Fake(info), c, lang, true, facts, null);
            optionsSetup.DemoServers(demoSrv);
            Shot(optionsSetup.Window, "1-options" + sfx);
            optionsSetup.Window.ForceClose();
            // The login states are rendered only in the first pass, so only in L.
            if (sfx.Length == 0)
            {
                // 토큰 없음 — 서버 로그인이 필요한 상태.
                var loginSetup = new SetupWindow(Payload.Fake(noToken), c, lang, true, facts, null);
                // Unlike demoSrv, the second server is reported as a timeout here.
                loginSetup.DemoServers(new() { ("http://192.168.0.34:18090", true, "200"),
                    ("https://station-host.example:15212", false, "timeout") });
                Shot(loginSetup.Window, "1b-options-login");
                // 서버 로그인 창.
                var loginDialog = loginSetup.LoginDialog("http://192.168.0.34:18090");
                Shot(loginDialog, "2-login");
                loginDialog.Close();
                // A fresh dialog is opened for the error state after the plain one is closed, so
                // the two shots do not share dialog state.
                var loginErrorDialog = loginSetup.LoginDialog("http://192.168.0.34:18090");   // 오류 표시 상태
                loginErrorDialog.DemoStatus(lang["lg.err.bad_login"], true);
                Shot(loginErrorDialog, "2b-login-error");
                loginErrorDialog.Close();
                loginSetup.Window.ForceClose();
            }
        }

        // 진행·결과는 토큰 있는 판으로.
        var payload = Payload.Fake(info);
        var progressSetup = new SetupWindow(payload, c, L, true, facts, null);
        // The same run object is passed to DemoProgress and later given its finished state, so the
        // progress and done shots share it.
        var doneRun = new SetupRun(payload, c, L);
        // Ten (status, text) pairs: seven with text and three waiting entries with null text.
        var steps = new[]
        {
            ("ok", L.F("d.extracted", c.AppDir)),
            ("ok", L.F("d.registered", 3)),
            ("ok", "http://192.168.0.34:18090 (" + L["lan"] + ")"),
            ("ok", L["demo.spec"]), ("ok", L["demo.enrolled"]),
            ("skip", L["demo.git"]), ("run", L["demo.download"]),
            ("wait", null), ("wait", null), ("wait", null),
        };
        string[] logLines =
        {
            "=== 설치 시작 — PelbeDex 판 0.4.3",
            L["step.extract"] + ": " + L["st.ok"],
            L["step.register"] + ": " + L["st.ok"],
            L["step.server"] + ": " + L["st.ok"] + " — http://192.168.0.34:18090",
            L["step.enroll"] + ": " + L["st.ok"],
            L["step.git"] + ": " + L["st.skip"],
            "  https://download.blender.org/release/Blender4.2/blender-4.2.3-windows-x64.zip",
        };
        progressSetup.DemoProgress(doneRun, steps, 0.41, 205, logLines);
        Shot(progressSetup.Window, "3-progress");
        // The results are drawn into the same window progressSetup in turn, so each shot must come before the
        // next DemoResult.
        doneRun.DemoSet(true, null, null, L["demo.spec"]);
        progressSetup.DemoResult(doneRun, true);
        Shot(progressSetup.Window, "4-done");
        // The failed and cancelled results each get their own SetupRun, and only the cancelled one
        // passes cancelled: true.
        var failedRun = new SetupRun(payload, c, L);
        failedRun.DemoSet(false, L["demo.fail_err"], L["demo.fail_hint"], "");
        progressSetup.DemoResult(failedRun, false);
        Shot(progressSetup.Window, "5-failed");
        var cancelledRun = new SetupRun(payload, c, L);
        cancelledRun.DemoSet(false, L["err.cancelled"], L["hint.cancelled"], "", cancelled: true);
        progressSetup.DemoResult(cancelledRun, false);   // 취소 상태
        Shot(progressSetup.Window, "5b-cancelled");
        progressSetup.Window.ForceClose();

        // Payload 없음 — 독립 실행 상태.
        var noPayloadSetup = new SetupWindow(null, c, L, true, facts, null);
        // A null payload renders the standalone state.
        Shot(noPayloadSetup.Window, "0-nopayload");
        noPayloadSetup.Window.ForceClose();

        // 정리 on — 기존 설치의 정리 항목.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Sizes are in bytes, and the L suffix makes each product long arithmetic, e.g.
        // 1460L*1024*1024 = 1,530,920,960. Only the data_* items set Choice, and of those only
        // data_settings is left with its default On.
        var cleanItems = new List<PelbeDex.CleanItem>
        {
            new() { Kind="proc", Target=c.AppDir, Count=2 },
            new() { Kind="app", Target=c.AppDir, Bytes=171L*1024*1024 },
            new() { Kind="app_leftover", Target=c.AppDir + ".prev", Bytes=168L*1024*1024 },
            new() { Kind="update_tmp", Target=Path.Combine(c.Home,"update"), Bytes=78L*1024*1024 },
            new() { Kind="task", Target="PelbeDex" },
            new() { Kind="shortcut", Target=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PelbeDex") },
            new() { Kind="uninstall_key", Target="PelbeDex" },
            new() { Kind="old_trace", Target=Path.Combine(home,"MirerioFarm"), Bytes=12L*1024*1024 },
            new() { Kind="data_settings", Target=c.Home, Bytes=3L*1024*1024, Choice=true },
            new() { Kind="data_ws", Target=Path.Combine(c.Home,"ws"), Bytes=1460L*1024*1024, Choice=true, On=false },
            new() { Kind="data_logs", Target=Path.Combine(c.Home,"logs"), Bytes=9L*1024*1024, Choice=true, On=false },
        };
        // 정리 화면을 두 언어로.
        foreach (var (lang, sfx) in new[] { (L, ""), (new SetupLang(L.Code == "en" ? "ko" : "en"), "-" + (L.Code == "en" ? "ko" : "en")) })
        {
            // Copies the directories and RegId from c and sets Clean and the current pass's
            // language. The window also gets cleanItems as its last argument, which was null for
            // every earlier window.
            var ch = new SetupChoices { AppDir = c.AppDir, Home = c.Home, RegId = c.RegId, Lang = lang.Code, Clean = true };
            var cleanSetup = new SetupWindow(Payload.Fake(noToken), ch, lang, true, facts, cleanItems);
            cleanSetup.DemoServers(demoSrv);
            cleanSetup.ScrollToClean();   // 정리 항목까지 스크롤
            Shot(cleanSetup.Window, "6-clean" + sfx);
            cleanSetup.Window.ForceClose();
        }
        // One PNG path per line, in the order the shots were taken.
        File.WriteAllLines(Path.Combine(outDir, "snapshots.txt"), shots);
        return 0;
    }
}

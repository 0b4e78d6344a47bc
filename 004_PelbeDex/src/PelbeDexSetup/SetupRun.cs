/*
 * Runs one setup pass. It can first sweep away an earlier install, then checks the payload hash
 * and unpacks the bundled program into the app folder, or into a temp folder in preview mode. It
 * then registers the program and launches the unpacked main executable with an "install" command,
 * relaying its one-JSON-object-per-line output as step, progress and log events. The first two
 * step slots belong to this class and the rest are reported by the worker, so worker step indices
 * are shifted by OwnSteps.Length. If the worker exits with a host-range code and sends no result,
 * the files are re-extracted and the worker runs once more with the same stdin JSON. Failures end
 * in Error and Hint, and a report is posted to the servers unless the worker already sent one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelbeDex;

namespace PelbeDexSetup
{
    /// <summary>
    /// DoClean, Extract and Unzip run inside Task.Run, so the events they raise reach their
    /// handlers on thread-pool threads, not the caller's thread.
    /// </summary>
    public sealed class SetupRun
    {
        // 설치하는 판 · 사용자가 고른 것 · 말
        private readonly Payload _payload; private readonly SetupChoices _choices; private readonly SetupLang _lang;
        /// <summary>
        /// Index of the step most recently passed to Step or set by RunWorker; on failure that step
        /// is marked failed and its label goes into the report.
        /// </summary>
        private int _cur;
        /// <summary>
        /// The running worker process, held so Cancel can kill its whole tree; reset to null once
        /// the worker has exited.
        /// </summary>
        private Process _proc;
        /// <summary>
        /// Share of the overall bar given to extract and register; a worker fraction f maps to
        /// OwnShare + 0.94·f, so the two shares add up to 1. Unzip uses 0.048 of this share.
        /// </summary>
        private const double OwnShare = 0.06;
        /// <summary>
        /// Set when the worker's failing result says it already sent its own report, which stops
        /// RunAsync from sending a second one.
        /// </summary>
        private bool _workerReported;
        /// <summary>
        /// Set by RunWorker when the worker ended without a result and with an exit code inside
        /// IsHostCode's range; RunAsync then re-extracts and retries once.
        /// </summary>
        private bool _hostFail;
        private int _hostCode;
        /// <summary>
        /// Stdin JSON built on the first RunWorker call and reused on the retry, so the retry sends
        /// the same servers and credentials even though the password was already cleared from the
        /// choices; RunAsync clears it at the end.
        /// </summary>
        private string _json;
        /// <summary>
        /// Static, so TestBreak acts at most once per process, including across the retry.
        /// </summary>
        private static bool _testBroken;

        /// <summary>
        /// Order matters: RunAsync uses index 0 for extract and 1 for register.
        /// </summary>
        public static readonly string[] OwnSteps = { "extract", "register" };
        /// <summary>
        /// A worker "steps" message whose label count differs from this length is ignored.
        /// </summary>
        public static readonly string[] WorkerSteps = { "server", "spec", "enroll", "git", "blender", "python", "config", "start" };

        public SetupRun(Payload p, SetupChoices c, SetupLang L)
        {
            _payload = p; _choices = c; _lang = L;
            // Labels and tips come from the keys "step.<name>" and "steptip.<name>", so index 2
            // uses "step.server".
            Labels = OwnSteps.Concat(WorkerSteps).Select(s => _lang["step." + s]).ToArray();
            Tips = OwnSteps.Concat(WorkerSteps).Select(s => _lang["steptip." + s]).ToArray();
            Summary = "";
        }

        // 진행 화면의 문구(칸 수만큼) · 칸 위에 놓을 풀이
        public string[] Labels { get; private set; }
        public string[] Tips { get; private set; }
        public event Action OnLabels;
        public event Action<int, string, string> OnStep;  // (idx, state run|ok|skip|fail|plan, detail)
        public event Action<double, double> OnProgress;  // 전체 비율 0~1, 남은 초(모르면 -1)
        public event Action<string> OnLog;

        public bool Ok { get; private set; }
        public bool Cancelled { get; private set; }
        public string Error { get; private set; }
        public string Hint { get; private set; }
        public string Summary { get; private set; }
        /// <summary>
        /// CleanSummary and Cleaned are only filled by DoClean.
        /// </summary>
        public string CleanSummary { get; private set; }
        public List<CleanItem> Cleaned { get; private set; }

        // 지우기 결과 한 줄
        public static string CleanLine(SetupLang L, CleanItem it)
            => L.F("clean.k." + it.Kind, it.Target, it.Count) + (it.Bytes > 0 ? " · " + SetupLang.Size(it.Bytes) : "");

        /// <summary>
        /// Scans the chosen scope for leftovers, sets which optional items to remove, then runs the
        /// sweep while reporting each item on step 0 and moving progress up to 0.03. It ends by
        /// building a localized summary. Returns true only when no item ended as "fail".
        /// </summary>
        private bool DoClean()
        {
            var scope = _choices.Scope;
            var items = CleanSweep.Scan(scope);
            // 지우기만 하면서 기록도 지우기로 하면 파일 기록을 남기지 않는다
            if (_choices.CleanOnly && _choices.CleanLogs) _muteFileLog = true;
            // Only items flagged Choice get On from the user's options: data_settings follows
            // CleanSettings, data_ws follows CleanWs, and any other optional kind follows
            // CleanLogs. Other items keep whatever Scan set.
            foreach (var it in items)
                if (it.Choice)
                    it.On = it.Kind == "data_settings" ? _choices.CleanSettings
                          : it.Kind == "data_ws" ? _choices.CleanWs
                          : _choices.CleanLogs;
            Log($"=== 이전 설치 지우기 — 찾은 것 {items.Count}개(지울 것 {items.Count(i => i.On)}개)");
            int done = 0;
            CleanSweep.Run(items, scope, (what, it) =>
            {
                // A null item from the sweep callback means it is stopping; this is shown and
                // logged but not counted.
                if (it == null) { OnStep?.Invoke(0, "run", _lang["clean.stopping"]); Log("  " + _lang["clean.stopping"]); return; }
                OnStep?.Invoke(0, "run", _lang.F("clean.doing", ++done, items.Count, CleanLine(_lang, it)));
                // Example: the 3rd of 10 items gives 0.03·3/10 = 0.009. Max(1, …) keeps the
                // divisor non-zero when nothing was found.
                OnProgress?.Invoke(0.03 * done / Math.Max(1, items.Count), -1);
                Log("  " + _lang["clean.r." + it.Result] + " — " + CleanLine(_lang, it)
                    + (it.Why != null ? " — " + it.Why : ""));
            });
            var fails = items.Where(i => i.Result == "fail").ToList();
            Cleaned = items;
            // Counts ok, skip and fail. Lists up to six failed targets with their reasons, adds a
            // hint line when any failed, and adds a note with the count of items left as "later".
            CleanSummary = _lang.F("clean.sum", items.Count(i => i.Result == "ok"),
                items.Count(i => i.Result == "skip"), fails.Count)
                + string.Concat(fails.Take(6).Select(f => "\n  · " + f.Target + (f.Why != null ? " — " + f.Why : "")))
                + (fails.Count > 0 ? "\n" + _lang["clean.hint_fail"] : "")
                + (items.Count(i => i.Result == "later") is var lt && lt > 0 ? "\n" + _lang.F("clean.later", lt) : "");
            Log("=== 이전 설치 지우기 끝 — " + CleanSummary.Replace("\n", " "));
            // With file logging muted nothing was written under Home, so a data folder left empty
            // is removed too; errors are ignored.
            if (_muteFileLog)
            {
                // 비어 버린 데이터 폴더만 지운다
                try { if (Directory.Exists(_choices.Home) && !Directory.EnumerateFileSystemEntries(_choices.Home).Any()) Directory.Delete(_choices.Home); }
                catch { }
            }
            return fails.Count == 0;
        }

        /// <summary>
        /// Once set, stays set for the rest of this object; Log still raises OnLog.
        /// </summary>
        private bool _muteFileLog;
        /// <summary>
        /// Preview runs log to the temp folder, so nothing is written into the chosen data folder.
        /// </summary>
        public string LogPath => _choices.WhatIf
            ? Path.Combine(Path.GetTempPath(), "PelbeDex-setup-whatif.log")
            : Path.Combine(_choices.Home, "logs", "setup.log");

        /// <summary>
        /// Every line goes to OnLog. Unless muted, it is also appended to LogPath with a month-day
        /// time prefix; any file error is swallowed, so logging never stops the setup.
        /// </summary>
        private void Log(string s)
        {
            OnLog?.Invoke(s);
            if (_muteFileLog) return;
            try { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!); File.AppendAllText(LogPath, $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\n"); } catch { }
        }

        /// <summary>
        /// Records the index so a later failure is attributed to this step. Any state other than
        /// "run" is also logged as label, localized state and optional detail.
        /// </summary>
        private void Step(int i, string st, string d = null)
        {
            _cur = i;
            OnStep?.Invoke(i, st, d);
            if (st != "run") Log(Labels[i] + ": " + _lang["st." + st] + (d != null ? " — " + d : ""));
        }

        /// <summary>
        /// Sets the outcome properties directly, without running any step.
        /// </summary>
        public void DemoSet(bool ok, string error, string hint, string summary, bool cancelled = false)
        {
            Ok = ok; Error = error; Hint = hint; Summary = summary; Cancelled = cancelled;
        }

        /// <summary>
        /// The flag is read by Unzip before each entry and at RunAsync's checkpoints; killing the
        /// worker tree ends its stdout, so RunWorker's read loop finishes. Kill errors, e.g. when
        /// the worker already exited, are ignored.
        /// </summary>
        public void Cancel() { Cancelled = true; try { _proc?.Kill(entireProcessTree: true); } catch { } }

        public async Task<bool> RunAsync()
        {
            // Outcome is cleared first; Ok is only set at the end, and only when no Error was
            // recorded.
            Ok = false; Cancelled = false; Error = Hint = null;
            Log($"=== 설치 시작 — PelbeDex 판 {_payload.Info.Station.Version} · 위치 {_choices.AppDir} · 데이터 {_choices.Home} · 등록 이름 {_choices.RegId}{(_choices.WhatIf ? " · 미리 보기" : "")}");

            string tmpApp = null;
            try
            {
                Step(0, "run");
                OnProgress?.Invoke(0, -1);
                // Cleaning never runs in preview. Clean is switched off afterwards, so a later
                // RunAsync on the same choices does not sweep again.
                if (_choices.Clean && !_choices.WhatIf)
                {
                    var cleaned = await Task.Run(DoClean);
                    _choices.Clean = false;
                    // Failures that matter here are those in stopping processes ("proc") or
                    // removing program files ("app").
                    var cfail = Cleaned.Where(i => i.Result == "fail" && i.Kind is "proc" or "app").ToList();
                    // A clean-only run ends here, either with success or with a Fail carrying the
                    // summary.
                    if (_choices.CleanOnly)
                    {
                        if (!cleaned) throw new Fail(_lang["clean.err"], CleanSummary);
                        Step(0, "ok", _lang["clean.only_done"]);
                        Summary = CleanSummary; Ok = true; Log("=== 끝(지우기만)"); return true;
                    }
                    // 켜져 있는 프로그램을 끄지 못했으면 프로그램 파일이 잠겨 있을 수 있어 멈춘다
                    if (cfail.Count > 0) throw new Fail(_lang["clean.err"], CleanSummary);
                }
                // The payload hash is checked before anything is unpacked; the out value is
                // discarded.
                if (!await Task.Run(() => _payload.HashOk(out _))) throw new Fail(_lang["err.hash"], _lang["hint.redownload"]);
                string app;
                if (_choices.WhatIf)
                {
                    // Preview unpacks into a temp folder named with 8 random hex digits, so the
                    // worker can run from it without touching AppDir; the finally block removes
                    // it.
                    tmpApp = Path.Combine(Path.GetTempPath(), "rkst-setup-whatif-" + Guid.NewGuid().ToString("N")[..8]);
                    await Task.Run(() => Unzip(tmpApp));
                    app = tmpApp;
                    Step(0, "plan", _lang.F("d.extract_plan", _choices.AppDir));
                }
                else
                {
                    // Both target folders are passed to CleanSweep.CancelDeferred before anything
                    // is written into them.
                    PelbeDex.CleanSweep.CancelDeferred(new[] { _choices.AppDir, _choices.Home });
                    // Extract returns true when the same version is already intact, so the step
                    // shows "skip" instead of "ok".
                    bool same = await Task.Run(() => Extract());
                    app = _choices.AppDir;
                    Step(0, same ? "skip" : "ok",
                        same ? _lang.F("d.same_version", _payload.Info.Station.Version) : _lang.F("d.extracted", _choices.AppDir));
                }
                if (Cancelled) throw new OperationCanceledException();
                // 0.048 is the top of the unpack share that Unzip scales its fraction into.
                OnProgress?.Invoke(0.048, -1);

                Step(1, "run");
                if (_choices.WhatIf)
                {
                    // Preview only reports where the shortcuts folder would be, falling back to
                    // the user's Start menu Programs folder when no root was chosen.
                    Step(1, "plan",
                        _lang.F("d.register_plan", Path.Combine(_choices.ProgramsRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs), _choices.DisplayName), _choices.RegId));
                }
                else
                {
                    // The shortcut count shown in the step detail is read from this manifest after
                    // Register.
                    var manifest = new InstallManifest
                    {
                        RegId = _choices.RegId, DisplayName = _choices.DisplayName, Home = _choices.Home,
                        AppDir = _choices.AppDir, Version = _payload.Info.Station.Version, Lang = _choices.Lang,
                    };
                    Registration.Register(manifest,
                        new ShortcutTexts(_lang["sc.main"], _lang["sc.main_tip"], _lang["sc.status"], _lang["sc.status_tip"], _lang["sc.uninstall"], _lang["sc.uninstall_tip"]),
                        _choices.Desktop, _choices.ProgramsRoot, _choices.DesktopRoot);
                    // Without autostart, the program's startup Run value is removed under the
                    // registration id.
                    if (!_choices.AutoStart) Registration.RemoveRunValue(_choices.RegId);
                    Step(1, "ok", _lang.F("d.registered", manifest.Shortcuts.Count));
                }
                OnProgress?.Invoke(OwnShare, -1);

                // In preview the worker runs from the temp folder, otherwise from AppDir.
                await RunWorker(app);

                // 프로그램 실행기가 시작되지 못했으면 파일을 다시 풀고 한 번 더 한다
                if (_hostFail && !Cancelled && !_choices.WhatIf)
                {
                    // There is only one retry: the re-extract and second worker run happen at most
                    // once per RunAsync.
                    Log($"프로그램이 시작되지 못함(코드 0x{_hostCode:X8}) — 5초 뒤 프로그램 파일을 다시 풀고 한 번 더 시도");
                    await Task.Delay(5000);
                    Step(0, "run");
                    // force=true bypasses the same-version shortcut, so every file is replaced
                    // even when the version matches.
                    await Task.Run(() => Extract(true));
                    Step(0, "ok", _lang.F("d.reextracted", _choices.AppDir));
                    // Errors from the first attempt are cleared, so only the second attempt
                    // decides Ok.
                    Error = null; Hint = null;
                    await RunWorker(app);
                    if (_hostFail)
                    {
                        Error = _lang.F("err.host_broken", $"0x{_hostCode:X8}");
                        Hint = _lang.F("hint.host_broken", _choices.AppDir);
                    }
                }

                _json = null;
                if (Cancelled) throw new OperationCanceledException();
                // Ok rests only on Error, which a failing worker result, an unexpected exit code
                // or a host failure sets.
                Ok = Error == null;
            }
            catch (OperationCanceledException) { Cancelled = true; Error = _lang["err.cancelled"]; Hint = _lang["hint.cancelled"]; }
            catch (Fail f) { Error = f.Message; Hint = f.Hint; }
            catch (Exception ex) { Error = ex.Message; Hint = _lang["hint.generic"]; Log(ex.ToString()); }
            finally
            {
                if (tmpApp != null)
                {
                    // Retries up to 20 times with 0.5 s pauses, about 10 s in all, while deletion
                    // throws, e.g. while files in it are still in use.
                    for (int i = 0; i < 20 && Directory.Exists(tmpApp); i++) { try { Directory.Delete(tmpApp, true); } catch { Thread.Sleep(500); } }
                }
            }

            if (Ok)
            {
                OnProgress?.Invoke(1, 0);
                Log("=== 끝");
            }
            else
            {
                // The step that was current when the failure happened is marked "fail" with the
                // error text.
                Step(_cur, "fail", Error);
                Log("=== 실패: " + Error + " / 할 일: " + Hint);
                // A report is sent only for real installs that were not cancelled and whose worker
                // did not report; extra servers are tried before the payload's.
                if (!_choices.WhatIf && !Cancelled && !_workerReported)
                {
                    var sent = await SendReport(_choices.ExtraServers.Concat(_payload.Info.Servers), Labels[_cur], Error ?? "?", Hint);
                    Log(sent ? "실패 보고를 서버로 보냄" : "실패 보고를 보내지 못함");
                    // On success a localized "reported" note is appended to the hint, on a new
                    // line when a hint already exists.
                    if (sent) Hint = (Hint == null ? "" : Hint + "\n") + _lang["reported"];
                }
            }
            return Ok;
        }

        // 설치 단계 프로세스가 실행기 오류로 끝났을 때의 끝 코드 범위
        public static bool IsHostCode(int code) => (uint)code is >= 0x80008081u and <= 0x800080FFu;

        // 풀어 둔 프로그램 파일을 묶음과 견준다 — 온전하지 않은 파일마다 한 줄
        public List<string> Verify(string app)
        {
            var bad = new List<string>();
            try
            {
                using var zs = _payload.OpenZip();
                using var zip = new ZipArchive(zs, ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    // An entry with an empty Name is a directory and has nothing to compare.
                    if (entry.Name.Length == 0) continue;
                    // Zip paths use '/', so they are turned into Windows separators; sizes are
                    // compared against the entry's uncompressed Length.
                    string path = Path.Combine(app, entry.FullName.Replace('/', '\\'));
                    var fi = new FileInfo(path);
                    if (!fi.Exists)
                        bad.Add(entry.FullName + _lang["verify.missing"]);
                    else if (fi.Length != entry.Length)
                        bad.Add(entry.FullName + _lang.F("verify.size", fi.Length, entry.Length));
                    else if (entry.FullName.IndexOf('/') < 0
                             && (entry.Name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                                 || entry.Name.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Only top-level .runtimeconfig.json and .deps.json files whose size
                        // already matches are parsed; a parse error adds one line with the first
                        // line of the exception message.
                        try { using (JsonDocument.Parse(File.ReadAllBytes(path))) { } }
                        catch (Exception ex) { bad.Add(entry.FullName + _lang.F("verify.unreadable", ex.Message.Split('\n')[0])); }
                    }
                }
            }
            catch (Exception ex) { Log("프로그램 파일 검사를 하지 못함: " + ex.Message); }
            // When the archive itself cannot be read, the failure only goes to the log and the
            // list comes back empty.
            return bad;
        }

        /// <summary>
        /// Builds a failure report from the masked last 200 log lines, environment facts and the
        /// payload version. It posts the report to each distinct non-empty server and stops at the
        /// first success status. If every post fails, the body is saved under Home\pending-reports
        /// and false is returned.
        /// </summary>
        private async Task<bool> SendReport(IEnumerable<string> servers, string step, string error, string hint)
        {
            string tail = null;
            try
            {
                // The regex masks the value after token, password or secret and a ':' or '='; for
                // example "token: abc123" becomes "token: ***".
                if (File.Exists(LogPath))
                    tail = Regex.Replace(string.Join('\n', File.ReadLines(LogPath).TakeLast(200)),
                        @"(?i)(token|password|secret)(\S*\s*[:=]\s*)\S+", "$1$2***");
            }
            catch { }
            long freeMb = -1;
            // Shifting by 20 converts bytes to MiB, e.g. 5,368,709,120 becomes 5120; the value
            // stays -1 when the drive cannot be read.
            try { freeMb = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_choices.Home))!).AvailableFreeSpace >> 20; } catch { }
            var env = new Dictionary<string, string>
            {
                ["os"] = Environment.OSVersion.VersionString,
                ["home"] = _choices.Home,
                ["homeLen"] = _choices.Home.Length.ToString(),
                ["nonAsciiHome"] = _choices.Home.Any(ch => ch > 127).ToString(),
                ["appDir"] = _choices.AppDir,
                ["diskFreeMb"] = freeMb.ToString(),
                ["culture"] = CultureInfo.CurrentCulture.Name,
                ["role"] = _choices.Role,
            };
            // Property names of the anonymous object become the JSON keys as written: kind, step,
            // error, hint, env, log, machine and version.
            string body = JsonSerializer.Serialize(new
            {
                kind = "setup", step, error, hint, env, log = tail,
                machine = Environment.MachineName, version = _payload.Info.Station.Version,
            });
            // Distinct makes a server listed in both lists be tried once. Each attempt gets its
            // own client with a 15 s timeout, and any exception just moves on to the next server.
            foreach (var server in servers.Where(x => !string.IsNullOrEmpty(x)).Distinct())
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                    // TrimEnd('/') means a base with or without a trailing slash gives the same
                    // "/api/reports" address.
                    using var resp = await http.PostAsync(server.TrimEnd('/') + "/api/reports", new StringContent(body, Encoding.UTF8, "application/json"));
                    if (resp.IsSuccessStatusCode) return true;
                }
                catch { }
            }
            // 보내지 못한 보고는 나중을 위해 데이터 폴더에 남긴다
            try
            {
                string dir = Path.Combine(_choices.Home, "pending-reports");
                Directory.CreateDirectory(dir);
                // The file name has one-second resolution, so a second report in the same second
                // overwrites the first.
                File.WriteAllText(Path.Combine(dir, $"setup-{DateTime.Now:yyyyMMdd-HHmmss}.json"), body);
            }
            catch { }
            return false;
        }

        // 같은 판이 온전히 있으면 true(풀지 않음)
        private bool Extract(bool force = false)
        {
            // Returns true without writing when the main exe's version matches the payload, the
            // tray exe exists, no old-location copy exists and Verify finds nothing. Otherwise it
            // stops running copies, unpacks into a sibling ".new-" folder and swaps it in. Returns
            // false once the new files are in place and verified.
            string appDir = Path.GetFullPath(_choices.AppDir).TrimEnd('\\');
            string exe = Registration.MainExe(appDir);
            // Text after '+' is dropped, so a ProductVersion of "1.2.3+abc" compares as "1.2.3".
            string have = File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0] : null;
            // A program under Home\app counts as an old-location copy when it is not the target
            // itself; it is stopped first and removed after a successful unpack.
            string oldApp = Path.Combine(Path.GetFullPath(_choices.Home).TrimEnd('\\'), "app");
            bool hasOld = !string.Equals(oldApp, appDir, StringComparison.OrdinalIgnoreCase) && File.Exists(Registration.MainExe(oldApp));
            if (!force && have == _payload.Info.Station.Version && File.Exists(Registration.TrayExe(appDir)) && !hasOld)
            {
                var bad = Verify(appDir);
                if (bad.Count == 0) return true;
                Log($"같은 판이 이미 있지만 파일 {bad.Count}개가 온전하지 않아 다시 풉니다: " + string.Join(" · ", bad.Take(5)));
            }
            // Running copies are stopped first, because their files would otherwise be locked
            // during the swap.
            StopUnder(appDir);
            if (hasOld) StopUnder(oldApp);
            Directory.CreateDirectory(Path.GetDirectoryName(appDir)!);
            // The new tree sits next to appDir with a random suffix, so the later Directory.Move
            // is a rename within the same parent.
            string fresh = appDir + ".new-" + Guid.NewGuid().ToString("N")[..8];
            Unzip(fresh);
            // An archive without the main exe is treated as a bad download: the partial tree is
            // deleted before failing.
            if (!File.Exists(Registration.MainExe(fresh)))
            {
                Registration.DeleteTree(fresh, null);
                throw new Fail(_lang["err.zip_no_exe"], _lang["hint.redownload"]);
            }
            if (Directory.Exists(appDir))
            {
                string manifestPath = InstallManifest.PathOf(appDir);
                // The existing install manifest is copied into the new tree, so it survives the
                // swap.
                if (File.Exists(manifestPath)) File.Copy(manifestPath, InstallManifest.PathOf(fresh), true);
                string old = appDir + ".old-" + Guid.NewGuid().ToString("N")[..8];
                bool moved = true;
                // If renaming the current folder throws IOException, the new files are copied over
                // it in place instead; files that exist only in the old folder then stay.
                try { Directory.Move(appDir, old); }
                catch (IOException)
                {
                    Log("폴더 이름 바꾸기가 안 됨 — 그 자리에 덮어씀");
                    CopyOver(fresh, appDir);
                    Registration.DeleteTree(fresh, null);
                    moved = false;
                }
                if (moved)
                {
                    // The new tree is moved into place and only then is the renamed old tree
                    // deleted.
                    Directory.Move(fresh, appDir);
                    Registration.DeleteTree(old, null);
                }
            }
            else
            {
                Directory.Move(fresh, appDir);
            }
            // Verification runs again after the swap; any bad file throws with a hint naming
            // AppDir, and the log lists up to 20 of them.
            var broken = Verify(appDir);
            if (broken.Count > 0)
            {
                Log($"푼 뒤 검사: 파일 {broken.Count}개가 온전하지 않음 — " + string.Join(" · ", broken.Take(20)));
                // The message names up to three files and adds "…" when there are more.
                throw new Fail(_lang.F("err.files_bad", broken.Count, string.Join(", ", broken.Take(3)) + (broken.Count > 3 ? " …" : "")),
                    _lang.F("hint.host_broken", _choices.AppDir));
            }
            if (hasOld)
            {
                // The old location's ".prev" sibling is removed together with it.
                Registration.DeleteTree(oldApp, null);
                Registration.DeleteTree(oldApp + ".prev", null);
                Log("옛 위치 프로그램 지움: " + oldApp);
            }
            return false;
        }

        /// <summary>
        /// Recreates every subfolder of from under to, then copies each file with overwrite; files
        /// in to that are missing from from are left alone.
        /// </summary>
        private static void CopyOver(string from, string to)
        {
            foreach (var dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
        }

        private void Unzip(string dir)
        {
            // Unpacks every entry into dir, staying inside it, and reports step-0 progress into
            // the 0–0.048 share with an estimate of the seconds left.
            Directory.CreateDirectory(dir);
            using var zs = _payload.OpenZip();
            using var zip = new ZipArchive(zs, ZipArchiveMode.Read);
            // Sum of uncompressed sizes, at least 1 so the fraction never divides by zero.
            long total = Math.Max(1L, zip.Entries.Sum(e => e.Length));
            long done = 0;
            // The trailing backslash keeps a sibling such as "...\app2" from passing the prefix
            // check for "...\app".
            string root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            var sw = Stopwatch.StartNew();
            long lastReport = 0;
            foreach (var entry in zip.Entries)
            {
                // Cancellation is checked before each entry, so Cancel stops unpacking between
                // files.
                if (Cancelled) throw new OperationCanceledException();
                string dest = Path.GetFullPath(Path.Combine(dir, entry.FullName.Replace('/', '\\')));
                // 묶음 밖을 가리키는 항목은 풀지 않는다
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                if (entry.Name.Length == 0) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, true);
                done += entry.Length;
                // UI updates are limited to one per 300 ms.
                if (sw.ElapsedMilliseconds - lastReport > 300)
                {
                    lastReport = sw.ElapsedMilliseconds;
                    double frac = (double)done / total;
                    OnStep?.Invoke(0, "run", _lang.F("d.extracting", (int)(frac * 100), done >> 20, total >> 20));
                    // The estimate starts after 5%: elapsed / frac · (1 − frac) + 60, so 10 s at
                    // 25% gives 10/0.25·0.75 + 60 = 90 s; before that it is -1 (unknown).
                    OnProgress?.Invoke(0.048 * frac, frac > 0.05 ? sw.Elapsed.TotalSeconds / frac * (1 - frac) + 60 : -1);
                }
            }
        }

        /// <summary>
        /// Writes a tray.exit flag file into Home and waits up to ten 0.5 s rounds for PelbeDexTray
        /// processes under dir to exit. It then kills every remaining process there with its tree,
        /// waiting up to 10 s each, and finally deletes the flag.
        /// </summary>
        private void StopUnder(string dir)
        {
            var running = Registration.RunningUnder(dir);
            if (running.Count == 0) return;
            Log($"켜져 있던 PelbeDex {running.Count}개 끄는 중({dir})");
            string exitFlag = Path.Combine(_choices.Home, "tray.exit");
            try
            {
                Directory.CreateDirectory(_choices.Home);
                File.WriteAllText(exitFlag, DateTime.Now.ToString("s"));
            }
            catch { }
            for (int n = 0; n < 10 && Registration.RunningUnder(dir).Any(x => x.ProcessName == "PelbeDexTray"); n++)
                Thread.Sleep(500);
            foreach (var p in Registration.RunningUnder(dir))
            {
                try { p.Kill(true); p.WaitForExit(10000); } catch { }
            }
            try { File.Delete(exitFlag); } catch { }
        }

        // 시험용: 환경 변수로 실행기 설정 파일을 비우거나 잠깐 잠근다
        private static IDisposable TestBreak(string app)
        {
            // RKST_SETUP_TEST=empty truncates the runtimeconfig file; "lock" opens it exclusively
            // for 4 seconds. Any other value, or a second call in the same process, changes
            // nothing.
            string mode = Environment.GetEnvironmentVariable("RKST_SETUP_TEST");
            if (string.IsNullOrEmpty(mode) || _testBroken) return null;
            _testBroken = true;
            string target = Path.Combine(app, "PelbeDex.runtimeconfig.json");
            if (mode == "empty")
            {
                File.WriteAllBytes(target, Array.Empty<byte>());
                return null;
            }
            if (mode != "lock") return null;
            var fs = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            // The exclusive handle is released by a continuation after 4 seconds, while the worker
            // is already starting.
            Task.Delay(4000).ContinueWith(_ => fs.Dispose());
            return null;
        }

        private async Task RunWorker(string app)
        {
            // Starts the unpacked main exe with the install arguments, writes the setup JSON to
            // its stdin and turns each stdout JSON line into events and outcome fields. Host-range
            // exit codes without a result set _hostFail for RunAsync's retry.
            string exe = Registration.MainExe(app);
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = app,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
            };
            // ArgumentList quotes each item separately, so paths with spaces in Home or LocalRoot
            // stay single arguments.
            foreach (var a in new[] { "install", "--setup-stdin", "--machine", "--lang", _choices.Lang, "--home", _choices.Home, "--overlay", _choices.Overlay ? "on" : "off" })
                psi.ArgumentList.Add(a);
            if (!_choices.AutoStart) psi.ArgumentList.Add("--no-autostart");
            if (_choices.NoTray) psi.ArgumentList.Add("--no-tray");
            if (_choices.MaxSlots > 0)
            {
                psi.ArgumentList.Add("--max-slots");
                psi.ArgumentList.Add(_choices.MaxSlots.ToString());
            }
            // The main role is only passed when IsMain is set and a LocalRoot is given.
            if (_choices.IsMain && _choices.LocalRoot != null)
            {
                psi.ArgumentList.Add("--role");
                psi.ArgumentList.Add("main");
                psi.ArgumentList.Add("--local-root");
                psi.ArgumentList.Add(_choices.LocalRoot);
            }
            if (_choices.WhatIf)
            {
                psi.ArgumentList.Add("--whatif");
                psi.ArgumentList.Add("--app-dir");
                psi.ArgumentList.Add(_choices.AppDir);
                if (_choices.SimulateMissing.Count > 0)
                {
                    psi.ArgumentList.Add("--simulate-missing");
                    psi.ArgumentList.Add(string.Join(',', _choices.SimulateMissing));
                }
            }
            Log("PelbeDex 설치 단계 시작: " + exe + " " + string.Join(' ', psi.ArgumentList.Skip(1)));
            // Until the worker reports a step, a failure is attributed to the first worker step,
            // index 2.
            _cur = OwnSteps.Length;
            var testLock = TestBreak(app);
            try
            {
                // Process.Start returning null becomes a Fail with the generic hint.
                using var proc = Process.Start(psi) ?? throw new Fail(_lang["err.worker_start"], _lang["hint.generic"]);
                _proc = proc;
                _hostFail = false;
                // The first call starts from the payload's SetupJson and edits it; the retry
                // reuses the stored _json unchanged.
                string json = _json ?? _payload.SetupJson;
                if (_json == null && _choices.ExtraServers.Count > 0)
                {
                    // Any "servers" key is replaced by the extra servers first, then the
                    // payload's, without duplicates.
                    var root = JsonNode.Parse(json)!.AsObject();
                    var servers = new JsonArray();
                    foreach (var s in _choices.ExtraServers.Concat(_payload.Info.Servers).Distinct()) servers.Add(s);
                    root["servers"] = servers;
                    json = root.ToJsonString();
                }
                if (_json == null && !string.IsNullOrEmpty(_choices.User))
                {
                    // User and password are added to the JSON (null password becomes ""), and the
                    // password is then cleared from the choices.
                    var root = JsonNode.Parse(json)!.AsObject();
                    root["user"] = _choices.User;
                    root["password"] = _choices.Password ?? "";
                    json = root.ToJsonString();
                    _choices.Password = null;
                }
                _json = json;
                try
                {
                    // Closing stdin marks the end of input. IOException, e.g. when the worker has
                    // already exited, is ignored and the outcome comes from its output and exit
                    // code.
                    await proc.StandardInput.WriteAsync(json);
                    proc.StandardInput.Close();
                }
                catch (IOException) { }

                // 설치 단계는 한 줄에 하나씩 JSON 으로 알린다. 그 밖의 줄은 기록으로 옮긴다
                var errTask = proc.StandardError.ReadToEndAsync();
                bool gotResult = false;
                string line;
                // Reads until the worker closes stdout; lines not starting with '{' or failing to
                // parse go to the log, blank lines are dropped.
                while ((line = await proc.StandardOutput.ReadLineAsync()) != null)
                {
                    if (!line.StartsWith('{'))
                    {
                        if (line.Trim().Length > 0) Log("  " + line);
                        continue;
                    }
                    JsonElement msg;
                    try { msg = JsonDocument.Parse(line).RootElement; }
                    catch { Log("  " + line); continue; }
                    // A JSON line without a string "t" throws, which ends the run through
                    // RunAsync's general catch; unknown types are ignored.
                    switch (msg.GetProperty("t").GetString())
                    {
                        case "steps":
                        {
                            var labels = msg.GetProperty("labels").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
                            var tips = msg.GetProperty("tips").EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
                            // A label count different from WorkerSteps ignores the whole message;
                            // the tips count is not checked.
                            if (labels.Length != WorkerSteps.Length) break;
                            Labels = Labels.Take(OwnSteps.Length).Concat(labels).ToArray();
                            Tips = Tips.Take(OwnSteps.Length).Concat(tips).ToArray();
                            OnLabels?.Invoke();
                            break;
                        }
                        case "step":
                        {
                            // The worker's "i" counts within WorkerSteps, so i = 3 ("git") becomes
                            // index 5; indices beyond Labels are dropped.
                            int idx = OwnSteps.Length + msg.GetProperty("i").GetInt32();
                            string st = msg.GetProperty("st").GetString() ?? "run";
                            string detail = msg.TryGetProperty("d", out var dv) && dv.ValueKind == JsonValueKind.String ? dv.GetString() : null;
                            if (idx < Labels.Length) Step(idx, st, detail);
                            break;
                        }
                        case "progress":
                        {
                            double frac = msg.GetProperty("f").GetDouble();
                            double left = msg.GetProperty("left").GetDouble();
                            // Example: f = 0.5 gives 0.06 + 0.94·0.5 = 0.53 overall.
                            OnProgress?.Invoke(OwnShare + 0.94 * frac, left);
                            break;
                        }
                        case "log":
                            Log("  " + msg.GetProperty("m").GetString());
                            break;
                        case "result":
                        {
                            gotResult = true;
                            // Summary is taken even when ok is true; on failure, a missing error
                            // or hint falls back to a generic localized text.
                            Summary = msg.TryGetProperty("summary", out var sv) ? sv.GetString() ?? "" : "";
                            if (!msg.GetProperty("ok").GetBoolean())
                            {
                                Error = msg.TryGetProperty("error", out var ev) ? ev.GetString() : null;
                                Hint = msg.TryGetProperty("hint", out var hv) ? hv.GetString() : null;
                                Error ??= _lang["err.unknown"];
                                Hint ??= _lang["hint.generic"];
                                // Only a JSON true in "reported" counts as already reported.
                                _workerReported = msg.TryGetProperty("reported", out var rv) && rv.ValueKind == JsonValueKind.True;
                            }
                            break;
                        }
                    }
                }
                // Stderr was read concurrently, so a full stderr pipe cannot block the worker
                // before this wait.
                await proc.WaitForExitAsync();
                string err = await errTask;
                if (err.Trim().Length > 0) Log("  [stderr] " + err.Trim());
                _proc = null;
                // After cancellation no exit-code error is set; RunAsync turns it into the
                // cancelled outcome.
                if (Cancelled) return;
                if (!gotResult)
                {
                    Log($"설치 단계가 결과 없이 끝남 — 끝 코드 {proc.ExitCode} (0x{proc.ExitCode:X8})");
                    // A host-range code sets the host error and returns, so RunAsync can
                    // re-extract and retry instead of reporting a plain exit failure.
                    if (IsHostCode(proc.ExitCode))
                    {
                        _hostFail = true;
                        _hostCode = proc.ExitCode;
                        Error = _lang.F("err.host_broken", $"0x{proc.ExitCode:X8}");
                        Hint = _lang.F("hint.host_broken", _choices.AppDir);
                        return;
                    }
                    Error = _lang.F("err.worker_exit", proc.ExitCode);
                    Hint = _lang["hint.generic"];
                }
            }
            finally
            {
                testLock?.Dispose();
            }
        }

        /// <summary>
        /// Carries a localized hint with the message; RunAsync copies both into Error and Hint.
        /// </summary>
        private sealed class Fail : Exception
        {
            public Fail(string msg, string hint) : base(msg) { Hint = hint; }
            public string Hint { get; }
        }
    }
}

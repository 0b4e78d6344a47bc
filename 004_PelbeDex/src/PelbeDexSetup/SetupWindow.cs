/*
 * Drives the PelbeDex setup window from first screen to finish. Build creates an InstallerWindow
 * and then either shows the no-payload result or lets Fill lay out the options, with every control
 * writing straight into the shared SetupChoices. Server reachability is probed in the background
 * and redrawn by ShowServers each time results change. The install button runs through Install,
 * which checks the project root, the location, the cleanup list and the login in that order before
 * Run starts SetupRun on a worker task and marshals its events to the UI thread. Finish then draws
 * success or failure in place of the first screen, and the public Demo methods feed fixed data
 * into the same screens.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorraTra.Installer;
using DorraTra.UI.Controls;
using PelbeDex;

namespace PelbeDexSetup;

/// <summary>PelbeDex 설치 창(<see cref="InstallerWindow"/>). 흐름:
/// <c>Fill</c> 선택사항 → <c>Install</c>(<see cref="ValidateLocation"/>) → <c>Run</c>;
/// 완료·실패는 <c>ShowResult</c> 가 첫 화면 자리에 그린다.</summary>
public sealed class SetupWindow
{
    readonly Payload _payload;
    readonly SetupChoices _choices;
    /// <summary>
    /// Not readonly because a language switch swaps in a new SetupLang before Build runs again.
    /// </summary>
    SetupLang _lang;          // 언어 바꾸면 새 창이 새 것으로 갈아탄다
    readonly PcFacts _facts;
    readonly bool _demo;
    /// <summary>
    /// Reassigned by every Build, so code that needs the window being replaced must capture it
    /// first.
    /// </summary>
    InstallerWindow _window;     ///<summary>화면(창) — 유니버설 설치기의 골격을 받아 쓴다</summary>
    public InstallerWindow Window => _window;
    /// <summary>
    /// Null until Run or a demo method sets it; Finish and OpenLog read the last run from here.
    /// </summary>
    SetupRun? _run;
    /// <summary>서버별 온라인 결과</summary>
    List<(string Url, bool Ok, string What)>? _servers;
    /// <summary>
    /// True while a probe is in flight; it blocks a second CheckServers and disables the test,
    /// recheck and file buttons drawn by ShowServers.
    /// </summary>
    bool _checking;
    StackPanel _serverBox = null!;   // Fill()에서 입힌다
    StackPanel _cleanBox = null!;
    FlowCheckBox _cleanCheck = null!;
    /// <summary>
    /// Last list drawn by ShowClean; ConfirmClean scans again rather than trusting it.
    /// </summary>
    List<CleanItem>? _found;
    /// <summary>미리보기 전용 — 실제 지우는 판단(<see cref="CleanSweep.Scan"/>)을 타지 않고 보여 줄 목록</summary>
    public List<CleanItem>? DemoFound;
    /// <summary>
    /// Null until the first probe succeeds, which keeps the save-to-file button disabled.
    /// </summary>
    ConnProbe.Report? _report;   // 실제 점검 결과 — 파일로 저장할 때 무엇이 걸렸는지 남긴다
    /// <summary>
    /// Survives ShowServers, which throws away and recreates the address box on every redraw.
    /// </summary>
    string _typed = "";

    public SetupWindow(Payload p, SetupChoices c, SetupLang L, bool demo = false, PcFacts? facts = null,
                       List<CleanItem>? demoFound = null)
    {
        _payload = p;
        _choices = c;
        _lang = L;
        _demo = demo;
        // Facts are read from the choices only when the caller does not supply them, so previews
        // can pass made-up machine facts.
        _facts = facts ?? PcFacts.Read(c);
        DemoFound = demoFound;
        Build();
    }

    /// <summary>
    /// Rebuilt on each access from the current language; only the version prefix is hard-coded, in
    /// English for "en" and Korean otherwise.
    /// </summary>
    InstallerStrings Strings => new(
        _lang.Code == "en" ? "Version " : "버전 ", _lang["btn.install"], _lang["btn.cancel"],
        _lang["btn.close"], _lang["btn.retry"], _lang["err.cancelled"],
        _lang["prog.log_show"], _lang["prog.log_hide"], _lang["prog.eta"], _lang["prog.eta_unknown"],
        _lang["prog.eta_done"], _lang["btn.cancel"], _lang["confirm.cancel_install"]);

    /// <summary>화면을 그린다 — 언어를 바꾸면 새 창이 이 전체를 다시 거친다.
    /// 이전 창이 있으면 그 자리를 그대로 물려받는다.</summary>
    void Build()
    {
        var old = _window;
        _window = new InstallerWindow(
                new InstallerBrand(_choices.DisplayName, _payload?.Info.Station.Version ?? "?", "Mirerio",
                                   (ImageSource?)null),
                Strings) { Title = _lang["title"] };
        // Only a language switch has an old window; copying its position and forcing Manual
        // startup keeps the new window where the user left the old one.
        if (old is not null)
        {
            _window.Left = old.Left;
            _window.Top = old.Top;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;
        }

        // 언어 — 창 푸터에. 바꾸는 순간 새 창으로 갈아탄다
        var lang = new ComboBox { Width = 130, ToolTip = _lang["tip.lang"] };
        foreach (var (code, native) in SetupLang.Available())
            lang.Items.Add(new ComboBoxItem { Content = native, Tag = code, IsSelected = code == _lang.Code });
        lang.SelectionChanged += (_, _) =>
        {
            if (lang.SelectedItem is not ComboBoxItem it) return;
            // Re-selecting the current language does nothing, so no rebuild happens on the initial
            // IsSelected assignment either.
            if (it.Tag is not string code || code == _lang.Code) return;
            _lang = new SetupLang(code);
            // Stored in the choices so the chosen language carries over into the run.
            _choices.Lang = code;
            // Keep the current window, because Build replaces _window. The new one is shown before the
            // old one is force-closed, so there is never a moment with no window open.
            var cur = _window;
            Build();
            _window.Show();
            cur.ForceClose();
        };
        _window.FooterLeft.Children.Add(new TextBlock { Text = _lang["lang.label"] + "  ", VerticalAlignment = VerticalAlignment.Center });
        _window.FooterLeft.Children.Add(lang);

        // Install returns a Task that the window event starts; each early return inside it leaves
        // the user on the options screen.
        _window.InstallRequested += Install;
        _window.CancelRequested += () => _run?.Cancel();

        // With no payload the options are never drawn and no server check is scheduled, so the
        // only way out is the close button.
        if (_payload is null)
        {
            NoPayload();
            return;
        }
        _window.Intro = _lang["w.text"];
        Fill();
        if (!_demo)
            _window.Loaded += (_, _) => CheckServers();
    }

    /// <summary>설치할 것이 없을 때</summary>
    void NoPayload()
    {
        _window.Intro = _lang["nopay.what"];
        _window.ShowResult(false, _lang["nopay.title"], _lang["nopay.text"], _lang["nopay.next"],
            (_lang["btn.close"], () => _window.Close()));
    }

    void Fill()
    {
        var p = _payload!;
        SetupInfo info = p!.Info;

        // 설치된 게 있으면 맨 위에
        var registered = _facts.RegisteredVersion;
        if (registered is not null)
            _window.Body.Children.Add(_window.Hint(_lang.F("w.already", registered, info.Station.Version)));

        _window.Body.Children.Add(_window.Hint(_lang["w.k.token"] + ": " +
            (info.HasToken ? _lang.F("w.token", info.TokenUses, info.TokenExpiresAt.ToLocalTime().ToString("MM-dd HH:mm"))
                           : _lang["w.token_login"])));
        if (info.HasToken && info.TokenExpired)
            _window.Body.Children.Add(_window.Hint(
                _lang.F("w.token_expired", info.TokenExpiresAt.ToLocalTime().ToString("MM-dd HH:mm"))));

        _window.Section(_lang["opt.server"], _lang["opt.server_note"]);
        _serverBox = new StackPanel();
        _window.Body.Children.Add(_serverBox);
        // Draws the server rows right away in their "checking" state; the real results arrive
        // later through CheckServers.
        ShowServers();

        _window.Section(_lang["role.title"], _lang["role.what"]);
        var rootBox = new TextBox
        {
            Text = _choices.LocalRoot ?? Probe.GuessProjectRoot(AppContext.BaseDirectory) ?? "",
            ToolTip = _lang["tip.role_root"],
        };
        var check = _window.Hint("");
        var rootRow = InstallerWindow.PathRow(rootBox, _lang["role.browse_title"], () =>
        {
            var d = PickFolder(_lang["role.browse_title"], rootBox.Text);
            if (d is not null) rootBox.Text = d;
        });
        void roleView()
        {
            // Render role hides the root row and its status line and stops there; main role stores
            // the trimmed root and rates it as a problem key (error), no project Blender (warning)
            // or ok (success).
            rootRow.Visibility = check.Visibility = _choices.IsMain ? Visibility.Visible : Visibility.Collapsed;
            if (!_choices.IsMain) return;
            _choices.LocalRoot = rootBox.Text.Trim();
            var bad = Probe.ProjectProblem(_choices.LocalRoot);
            check.Text = bad is not null ? "⚠ " + _lang[bad] :
                !Probe.HasProjectBlender(_choices.LocalRoot) ? "⚠ " + _lang["role.no_blender"] : _lang["role.ok"];
            check.SetResourceReference(TextBlock.ForegroundProperty,
                bad is not null ? "StatusErrorBrush" :
                !Probe.HasProjectBlender(_choices.LocalRoot) ? "StatusWarningBrush" : "StatusSuccessBrush");
        }
        _window.Body.Children.Add(InstallerWindow.Radio("role", _lang["role.render"], _lang["tip.role_render"],
            !_choices.IsMain, () => { _choices.Role = "render"; roleView(); }));
        _window.Body.Children.Add(InstallerWindow.Radio("role", _lang["role.main"], _lang["tip.role_main"],
            _choices.IsMain, () => { _choices.Role = "main"; roleView(); }));
        rootRow.Margin = new Thickness(22, 4, 0, 2);
        check.Margin = new Thickness(22, 0, 0, 6);
        _window.Body.Children.Add(rootRow);
        _window.Body.Children.Add(check);
        // Every keystroke in the root box re-runs the check, so the status line always matches the
        // current text.
        rootBox.TextChanged += (_, _) => roleView();
        // The first call sets visibility for the role already stored in the choices.
        roleView();

        _window.Section(_lang["loc.label"], _lang["loc.noadmin"]);
        var dir = new TextBox { Text = _choices.AppDir, ToolTip = _lang["tip.dir"] };
        var free = _window.Hint("");
        void locView()
        {
            // Every edit is stored trimmed at once, so ValidateLocation later sees exactly what is
            // in the box.
            _choices.AppDir = dir.Text.Trim();
            var freeB = PcFacts.FreeBytes(_choices.AppDir);
            // A negative free-space value means it could not be read, and then only the app size
            // is shown; demo mode uses a fixed app size instead of unpacking the payload.
            free.Text = (freeB >= 0 ? _lang.F("loc.free", SetupLang.Size(freeB)) + " · " : "") +
                        _lang.F("loc.app_size", SetupLang.Size(_demo ? 176_160_768L : p.Unpacked().Bytes));
        }
        dir.TextChanged += (_, _) => locView();
        _window.Body.Children.Add(InstallerWindow.PathRow(dir, _lang["tip.browse"], () =>
        {
            var d = PickFolder(_lang["loc.browse_title"], _choices.AppDir);
            if (d is null) return;
            // A picked folder that already has entries and is not itself named PelbeDex gets
            // a PelbeDex subfolder. For example, a non-empty D:\Tools becomes
            // D:\Tools\PelbeDex, while an empty folder is used as it is.
            if (!Path.GetFileName(d.TrimEnd('\\')).Equals("PelbeDex", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(d) && Directory.EnumerateFileSystemEntries(d).Any())
                d = Path.Combine(d, "PelbeDex");
            dir.Text = d;
        }));
        _window.Body.Children.Add(free);
        locView();
        // 이사 — 등록된 곳(레지스트리 InstallLocation)이 새 곳과 다르면 알려 준다
        var old = _facts.RegisteredDir;
        // Compared as full paths, ignoring case and a trailing backslash, so C:\Apps\PelbeDex\ and
        // c:\apps\pelbedex count as the same; this runs once when the screen is built, not on
        // later edits.
        if (old is not null && !string.Equals(Path.GetFullPath(old).TrimEnd('\\'),
                Path.GetFullPath(_choices.AppDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            _window.Body.Children.Add(_window.Hint(_lang.F("loc.moving", old)));

        _window.Section(_lang["opt.options"]);
        _window.Card(new UIElement[]
        {
            InstallerWindow.Check(_lang["opt.autostart"], _lang["tip.autostart"], _choices.AutoStart, v => _choices.AutoStart = v),
            InstallerWindow.Check(_lang["opt.overlay"], _lang["tip.overlay"], _choices.Overlay, v => _choices.Overlay = v),
            InstallerWindow.Check(_lang["opt.desktop"], _lang["tip.desktop"], _choices.Desktop, v => _choices.Desktop = v),
        });

        _window.Section(_lang["clean.title"], _lang["clean.note"]);
        _cleanBox = new StackPanel { Margin = new Thickness(22, 2, 0, 4) };
        // Toggling the box stores the choice and redraws the list, which rescans on each
        // switch-on.
        _cleanCheck = InstallerWindow.Check(_lang["opt.clean"], _lang["tip.clean"], _choices.Clean, v => { _choices.Clean = v; ShowClean(); });
        _window.Body.Children.Add(_cleanCheck);
        _window.Body.Children.Add(_cleanBox);
        ShowClean();

        // 슬롯 수 — 자동(이 PC 에 맞춘 값) 또는 손으로
        _window.Section(_lang["opt.slots"]);
        // MaxSlots 0 or below means automatic: the box then shows the suggested count and stays
        // disabled until the manual radio is picked.
        var num = new TextBox { Width = 60, Text = (_choices.MaxSlots > 0 ? _choices.MaxSlots : _facts.Suggested).ToString(),
            IsEnabled = _choices.MaxSlots > 0, ToolTip = _lang["tip.slots_manual"] };
        void slotsSync()
        {
            // Only a whole number from 1 to 64 typed while in manual mode is stored; anything else
            // leaves the previous value in place.
            if (int.TryParse(num.Text, out int n) && n is >= 1 and <= 64 && _choices.MaxSlots > 0) _choices.MaxSlots = n;
        }
        num.TextChanged += (_, _) => slotsSync();
        _window.Body.Children.Add(InstallerWindow.Radio("slots",
            _lang.F("opt.slots_auto", _facts.Suggested, _facts.Cores, Math.Round(_facts.RamMb / 1024d)),
            _lang["tip.slots_auto"], _choices.MaxSlots <= 0, () => { _choices.MaxSlots = 0; num.IsEnabled = false; }));
        var manual = new StackPanel { Orientation = Orientation.Horizontal };
        manual.Children.Add(InstallerWindow.Radio("slots", _lang["opt.slots_manual"] + "  ", _lang["tip.slots_manual"],
            _choices.MaxSlots > 0, () =>
            {
                num.IsEnabled = true;
                // Switching to manual takes the box value clamped to 1..64, so "100" becomes 64
                // and non-numeric text falls back to the suggested count.
                _choices.MaxSlots = int.TryParse(num.Text, out int n) ? Math.Clamp(n, 1, 64) : _facts.Suggested;
            }));
        manual.Children.Add(num);
        _window.Body.Children.Add(manual);

        // 요약 — 받는 것(인터넷)과 풀 곳(PC 디스크)은 따로다
        long download = 0;
        long size = _demo ? 176_160_768L : p.Unpacked().Bytes;
        // A render machine without Blender adds the payload's Blender size to the download, or a
        // fixed size when the payload gives none, plus a fixed unpacked size; a main machine never
        // adds these.
        if (!_choices.IsMain && !_facts.Blender)
        {
            download += info.Blender?.Size > 0 ? info.Blender.Size : 361_758_720L;
            size += 1_153_433_600L;
        }
        // Without Bash a fixed download size and a fixed unpacked size are added on top.
        if (_facts.Bash is null)
        {
            download += 68_157_440L;
            size += 346_030_080L;
        }
        // Free space is read on the home drive, not the app folder, and shows "?" when unreadable;
        // the summary is drawn once and does not follow later option changes.
        long freeNow = PcFacts.FreeBytes(_choices.Home);
        _window.Section(_lang["sum.title"]);
        _window.Body.Children.Add(_window.Hint(_lang.F("sum.total",
            download > 0 ? SetupLang.Size(download) : _lang["sum.none"],
            SetupLang.Size(size), freeNow >= 0 ? SetupLang.Size(freeNow) : "?")));

        // SmartScreen 안내
        _window.Body.Children.Add(_window.Hint(_lang["w.smartscreen"]));
    }

    // ---------------- 찾은 것 지우기 — 미리 고르고, 검증은 클릭 뒤 ----------------
    /// <summary>창을 화면 밖에 띄워 그린 뒤 지우기 칸이 보이게 스크롤한다.</summary>
    public void ScrollToClean()
    {
        // Places the window far off-screen and out of the taskbar so it can be shown and laid out
        // unseen.
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        _window.Left = _window.Top = -32000;
        _window.ShowInTaskbar = false;
        _window.Show();
        // Layout must run before BringIntoView so the cleanup panel has a position, and again
        // afterwards so the scroll takes effect.
        _window.UpdateLayout();
        _cleanBox?.BringIntoView();
        _window.UpdateLayout();
    }

    void ShowClean()
    {
        // Also called by the checkbox handler; the null test covers the no-payload path, where
        // Fill never creates the panel.
        if (_cleanBox is null) return;
        _cleanBox.Children.Clear();
        _cleanBox.Visibility = _choices.Clean ? Visibility.Visible : Visibility.Collapsed;
        if (!_choices.Clean) return;
        // A supplied preview list wins; demo mode without one shows nothing found, and only a real
        // run scans the PC.
        _found = DemoFound ?? (_demo ? new List<CleanItem>() : CleanSweep.Scan(_choices.Scope));
        // Items without Choice are always removed once cleaning is on; Choice items are the
        // optional data folders offered as separate boxes below.
        var removable = _found.Where(i => !i.Choice).ToList();
        if (_found.Count == 0)
        {
            _cleanBox.Children.Add(_window.Hint(_lang["clean.none"]));
            return;
        }
        _cleanBox.Children.Add(_window.Hint(_lang.F("clean.found", removable.Count,
            SetupLang.Size(removable.Sum(i => Math.Max(0, i.Bytes))))));
        // At most 12 lines are listed; with 20 removable items, 12 are shown and the "more" line
        // reports 8.
        foreach (var item in removable.Take(12))
            _cleanBox.Children.Add(_window.Hint("  · " + SetupRun.CleanLine(_lang, item)));
        if (removable.Count > 12)
            _cleanBox.Children.Add(_window.Hint("  " + _lang.F("clean.more", removable.Count - 12)));
        // 데이터 칸(선택) — 세팅·작업 폴더·로그를 따로 고르게 한다
        var dataBoxes = new List<UIElement>();
        foreach (var item in _found.Where(i => i.Choice))
        {
            // data_settings and data_ws map to their own flags, and any other Choice kind falls to
            // the logs flag, along with the label key suffix used for its text and tooltip.
            var (get, set, k) = item.Kind == "data_settings" ? (_choices.CleanSettings, (Action<bool>)(v => _choices.CleanSettings = v), "settings")
                              : item.Kind == "data_ws" ? (_choices.CleanWs, (Action<bool>)(v => _choices.CleanWs = v), "ws")
                              : (_choices.CleanLogs, (Action<bool>)(v => _choices.CleanLogs = v), "logs");
            dataBoxes.Add(InstallerWindow.Check(_lang.F("clean.c." + k, SetupLang.Size(Math.Max(0, item.Bytes))),
                _lang["clean.tip." + k], get, set));
        }
        if (dataBoxes.Count > 0)
        {
            _cleanBox.Children.Add(_window.Hint(_lang["clean.data_title"]));
            foreach (var b in dataBoxes) _cleanBox.Children.Add(b);
        }
        _cleanBox.Children.Add(_window.Hint(_lang["clean.server_note"]));
    }

    bool ConfirmClean()
    {
        // 다시 훑어 지금 있는 것만 보여 준다
        // (data_* 항목은 마지막으로 고른 칸에 맞춘다)
        var items = CleanSweep.Scan(_choices.Scope);
        foreach (var i in items.Where(i => i.Choice))
            i.On = i.Kind == "data_settings" ? _choices.CleanSettings : i.Kind == "data_ws" ? _choices.CleanWs : _choices.CleanLogs;
        var list = items.Where(i => i.On).ToList();
        var keep = items.Where(i => !i.On).ToList();
        if (list.Count == 0)
        {
            FlowMessageBox.Show(_lang["clean.none"], _lang["clean.title"], owner: _window);
            // Nothing to remove still returns true, so installation goes ahead after the notice.
            return true;
        }
        var text = new System.Text.StringBuilder();
        text.AppendLine(_lang.F("clean.confirm", list.Count, SetupLang.Size(list.Sum(i => Math.Max(0, i.Bytes)))));
        text.AppendLine();
        // The confirmation lists at most 14 items to remove, while every kept item is listed in
        // full.
        foreach (var item in list.Take(14)) text.AppendLine("· " + SetupRun.CleanLine(_lang, item));
        if (list.Count > 14) text.AppendLine(_lang.F("clean.more", list.Count - 14));
        if (keep.Count > 0)
        {
            text.AppendLine();
            text.AppendLine(_lang["clean.keep"]);
            foreach (var item in keep) text.AppendLine("· " + SetupRun.CleanLine(_lang, item));
        }
        text.AppendLine();
        text.AppendLine(_lang["clean.confirm_note"]);
        // YesNo — 아니오면 설치하지 않고 선택 화면에 머문다
        return FlowMessageBox.Show(text.ToString().TrimEnd(), _lang["clean.title"], FlowDialogButtons.YesNo,
                   FlowMessageBoxIcon.Warning, owner: _window) == FlowDialogResult.Yes;
    }

    /// <summary>폴더 고르기 — 시작 위치가 사라진 폴더여도 있는 상위 폴더에서 연다.</summary>
    string? PickFolder(string title, string start)
    {
        var d = new Microsoft.Win32.OpenFolderDialog { Title = title };
        try
        {
            var s = start;
            // Walks up to the nearest existing folder, so a missing C:\a\b\c opens at C:\a;
            // stopping at a null parent avoids looping past the root.
            while (!Directory.Exists(s))
            {
                var up = Path.GetDirectoryName(s);
                if (up is null) break;
                s = up;
            }
            if (Directory.Exists(s)) d.InitialDirectory = s;
        }
        catch
        {
            /* 선택사항 — 시작 위치 없이 연다 */
        }
        return d.ShowDialog(_window) == true ? d.FolderName : null;
    }

    // ---------------- 서버 판 — 점검·추가·파일 ----------------
    IEnumerable<string> AllServers() => _choices.ExtraServers.Concat(_payload?.Info.Servers ?? [])
        .Select(s => s.TrimEnd('/')).Distinct();

    /// <summary>
    /// Wraps the language formatter in the shape ConnProbe.WriteDesktopFile takes for its
    /// translated lines.
    /// </summary>
    string Lf(string k, object[] a) => _lang.F(k, a);

    /// <summary>서버 점검 칸을 다시 짠다 — 비동기 점검이 끝날 때마다, 손으로 넣을 때마다</summary>
    void ShowServers()
    {
        if (_serverBox is null || _payload is null) return;
        _serverBox.Children.Clear();
        foreach (var url in AllServers())
        {
            // A missing match yields a default tuple whose Url is null, which the next lines treat
            // as still checking.
            var r = _servers?.FirstOrDefault(x => x.Url == url);
            var kind = PcFacts.IsLan(url) ? _lang["lan"] : _lang["wan"];
            // Three states: grey "checking" while no results exist or this URL has none yet, green
            // ok, red fail with the translated reason.
            var (msg, brush) = _servers is null || r?.Url is null ? (_lang.F("opt.checking", kind), "TextSecondaryBrush") :
                r.Value.Ok ? (_lang.F("opt.ok", kind), "StatusSuccessBrush") : (_lang.F("opt.fail", kind, r.Value.What), "StatusErrorBrush");
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var label = new TextBlock { Text = url, Width = 300 };
            label.SetResourceReference(TextBlock.FontFamilyProperty, "FontFamilyMono");
            var status = new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap };
            status.SetResourceReference(TextBlock.ForegroundProperty, brush);
            row.Children.Add(label);
            row.Children.Add(status);
            _serverBox.Children.Add(row);

            // 실패면 — 어디서 삐끗했는지 짚어 준다
            var pr = _report?.Items.FirstOrDefault(x => x.Url == url);
            // A hint line is added only for a failed probe that carries a hint key, formatted with
            // the probe's own arguments.
            if (pr is not null && !pr.Ok && pr.Hint is { } hk)
            {
                var h = _window.Hint("→ " + _lang.F(hk, pr.HintArgs));
                h.Margin = new Thickness(16, 0, 0, 4);
                _serverBox.Children.Add(h);
            }
        }
        // 시계 기울기 — 따로 짚어 준다
        if (_report?.ClockSkewMin is double skew && Math.Abs(skew) > 5)
            _serverBox.Children.Add(_window.Hint("⚠ " + _lang.F("conn.hint.clock",
                Math.Abs(skew) >= 90 ? $"{Math.Round(skew / 60, 1)}h" : $"{Math.Round(skew)}m")));
        // All is true on an empty list, so this message also appears when the probe threw and
        // CheckServers set an empty result.
        if (_servers is not null && _servers.All(x => !x.Ok))
            _serverBox.Children.Add(_window.Hint(_lang["opt.none_ok"]));

        // 손으로 넣기 — 주소를 넣고 점검한다
        var addRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var box = new TextBox { Text = _typed, Width = 300, VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = _lang["conn.tip.custom"] };
        box.TextChanged += (_, _) => _typed = box.Text;
        var test = new FlowButton { Content = _lang["conn.btn.test"], ToolTip = _lang["conn.tip.test"],
            IsEnabled = !_checking, Margin = new Thickness(6, 0, 0, 0) };
        test.Click += (_, _) =>
        {
            var u = box.Text.Trim().TrimEnd('/');
            if (u.Length > 0)
            {
                if (!u.Contains("://")) u = "http://" + u;
                if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                {
                    FlowMessageBox.Show(_lang["conn.bad_url"], _lang["title"], owner: _window, icon: FlowMessageBoxIcon.Warning);
                    return;
                }
                // Removing before inserting at the front keeps one copy and moves a retested
                // address to the top; an empty box just rechecks the list.
                _choices.ExtraServers.Remove(u);
                _choices.ExtraServers.Insert(0, u);
            }
            CheckServers();
        };
        addRow.Children.Add(box);
        addRow.Children.Add(test);
        _serverBox.Children.Add(addRow);

        // 아래 줄 — 다시 점검 · 결과를 파일로 저장
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var recheck = new FlowButton { Content = _lang["btn.recheck"], Variant = FlowButtonVariant.Ghost, ToolTip = _lang["tip.recheck"],
            IsEnabled = !_checking };
        recheck.Click += (_, _) => CheckServers();
        var sheet = new FlowButton { Content = _lang["conn.btn.file"], Variant = FlowButtonVariant.Ghost, ToolTip = _lang["conn.tip.file"],
            IsEnabled = !_checking && _report is not null, Margin = new Thickness(12, 0, 0, 0) };
        sheet.Click += (_, _) =>
        {
            try
            {
                // Requires a report, which the button's IsEnabled already demands; any write
                // failure is shown as a warning instead of escaping the handler.
                var path = ConnProbe.WriteDesktopFile(_report!, Lf, _lang["conn.file_name"]);
                FlowMessageBox.Show(_lang.F("conn.file_done", path), _lang["title"], owner: _window);
            }
            catch (Exception ex)
            {
                FlowMessageBox.Show(ex.Message, _lang["title"], owner: _window, icon: FlowMessageBoxIcon.Warning);
            }
        };
        tools.Children.Add(recheck);
        tools.Children.Add(sheet);
        _serverBox.Children.Add(tools);
    }

    /// <summary>
    /// async void so UI events can start it directly; the checking flag plus the first redraw show
    /// every row as checking and disable the buttons until the probe ends.
    /// </summary>
    async void CheckServers()
    {
        if (_checking || _payload is null) return;
        _checking = true;
        _servers = null;
        ShowServers();
        try
        {
            _report = await ConnProbe.RunAsync(AllServers());
            // The fix step runs before the results are turned into rows, so the rows show the
            // report after it has been applied.
            ConnProbe.ApplyFix(_report);
            _servers = _report.Items.Select(x => (x.Url, x.Ok, _lang["conn.code." + x.Code])).ToList();
        }
        catch
        {
            // Any probe exception leaves an empty result list, which stops the checking state and
            // shows the none-reachable message.
            _servers = [];
        }
        // Cleared before the final redraw so the buttons come back enabled.
        _checking = false;
        ShowServers();
    }

    /// <summary>미리보기 전용 — 네트워크 점검 결과를 꾸며서 보여 준다</summary>
    public void DemoServers(List<(string Url, bool Ok, string What)> s)
    {
        // Setting results directly skips the probe, so the report stays null and no per-server
        // hints or file button appear.
        _servers = s;
        ShowServers();
    }

    /// <summary>풀 곳 점검 — 권한 없이 설치기가 바로 쓰는 곳이어야 한다</summary>
    bool ValidateLocation()
    {
        var dir = _choices.AppDir;
        string? bad = null;
        try
        {
            // Checks run in order and the first failure wins: not a full path, a drive root, under
            // Program Files or Windows, equal to the home folder, then a non-empty folder that
            // lacks the main exe.
            if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir))
                bad = _lang["loc.err.path"];
            else
            {
                dir = Path.GetFullPath(dir).TrimEnd('\\');
                var systems = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows }
                    .Select(Environment.GetFolderPath).Where(x => x.Length > 0);
                // D:\ trims to D: and equals its own root, so it is refused, while D:\Apps passes
                // this test.
                if (Path.GetPathRoot(dir).TrimEnd('\\') == dir) bad = _lang["loc.err.root"];
                else if (systems.Any(x => dir.StartsWith(x, StringComparison.OrdinalIgnoreCase))) bad = _lang["loc.err.admin"];
                else if (string.Equals(dir, Path.GetFullPath(_choices.Home).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) bad = _lang["loc.err.home"];
                else if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any()
                         && !File.Exists(Registration.MainExe(dir))) bad = _lang["loc.err.notempty"];
                else
                {
                    // 아직 없는 폴더면 있는 상위 폴더에 써 본다
                    string? parent = dir;
                    while (parent is not null && !Directory.Exists(parent)) parent = Path.GetDirectoryName(parent);
                    if (parent is null) bad = _lang["loc.err.path"];
                    else
                    {
                        // Writes and deletes a randomly named empty file to prove the user can
                        // write there without elevation.
                        var probe = Path.Combine(parent, ".rkst-write-test-" + Guid.NewGuid().ToString("N")[..6]);
                        File.WriteAllText(probe, "");
                        File.Delete(probe);
                        // Stores the full path without a trailing backslash, so the run uses the
                        // normalised form.
                        _choices.AppDir = dir;   // 다듬은 값으로
                    }
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // A denied write is shown with the same message as a system folder.
            bad = _lang["loc.err.admin"];
        }
        catch (Exception ex)
        {
            bad = _lang.F("loc.err.other", ex.Message);
        }
        if (bad is null) return true;
        FlowMessageBox.Show(bad, _lang["title"], owner: _window, icon: FlowMessageBoxIcon.Warning);
        return false;
    }

    /// <summary>설치 버튼 — 점검을 거쳐 설치를 시작한다</summary>
    async Task Install()
    {
        if (_payload is null) return; // 설치할 것이 없으면 이 버튼이 올 자리가 아니다
        // The main role needs a usable project root; the key returned by the check is shown as a
        // warning and installation stops.
        if (_choices.IsMain)
        {
            var bad = Probe.ProjectProblem(_choices.LocalRoot);
            if (bad is not null)
            {
                FlowMessageBox.Show(_lang[bad], _lang["title"], owner: _window, icon: FlowMessageBoxIcon.Warning);
                return;
            }
        }
        if (!ValidateLocation()) return;
        // Cleanup is confirmed only after the location passes, and answering No leaves the user on
        // the options screen.
        if (_choices.Clean && !ConfirmClean()) return;
        if (!_payload!.Info.HasToken && (string.IsNullOrEmpty(_choices.User) || string.IsNullOrEmpty(_choices.Password)))
        {
            // 토큰이 없으면 계정을 묻는다 — 닿는 서버가 있으면 그곳에
            var server = _servers?.FirstOrDefault(x => x.Ok).Url ?? AllServers().FirstOrDefault() ?? "";
            var dlg = LoginDialog(server);
            dlg.Owner = _window;
            // A cancelled login stops the install; an accepted one stores both user name and
            // password for the run.
            if (dlg.ShowDialog() != true) return;
            _choices.User = dlg.UserName;
            _choices.Password = dlg.Password;
        }
        Run();
    }

    /// <summary>로그인 창 — 고른 서버에서 계정을 확인한다.</summary>
    public ServerLoginWindow LoginDialog(string server) => new(
        _choices.DisplayName, server, _choices.User, LoginTextOf(_lang),
        (u, pw) => CheckLoginAt(_lang, server, u, pw));

    /// <summary>
    /// Shared with callers outside this class so the login dialog gets the same translated labels.
    /// </summary>
    internal static LoginStrings LoginTextOf(SetupLang lang) => new(
        lang["lg.title"], lang["lg.user"], lang["lg.pw"], lang["lg.login"], lang["btn.cancel"], lang["lg.working"],
        lang["lg.need"], lang["lg.caps"], lang["lg.note"], lang["lg.server"], lang["lg.ime"]);

    /// <summary>계정 확인 — 맞으면 <see langword="null"/>, 아니면 보여 줄 오류 문장.
    /// 받은 세션은 바로 닫는다.</summary>
    internal static async Task<string?> CheckLoginAt(SetupLang lang, string server, string user, string pw)
    {
        try
        {
            // The base address always ends with one slash so the relative api paths join under it;
            // building it inside the try turns a malformed server string into the unreachable
            // message.
            using var http = new HttpClient
            {
                BaseAddress = new Uri(server.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(15),
            };
            var r = await http.PostAsJsonAsync("api/auth/login", new { username = user, password = pw });
            if (r.IsSuccessStatusCode)
            {
                try
                {
                    var body = await r.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(body);
                    // Logs straight out with the token from the login response, so checking an
                    // account leaves no session open.
                    using var req = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                        doc.RootElement.GetProperty("token").GetString());
                    await http.SendAsync(req);
                }
                catch
                {
                    /* 닫기 실패는 확인 결과와 상관없다 */
                }
                // Success depends only on the login status code; a logout failure or a response
                // without a token does not change it.
                return null;
            }

            // Falls back to the code "http" when the body has no error field.
            string code = "http";
            long retry = 0;
            try
            {
                using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
                code = doc.RootElement.GetProperty("error").GetString() ?? code;
                if (doc.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.Object
                    && detail.TryGetProperty("retryAfterSeconds", out var ra))
                    retry = ra.GetInt64();
            }
            catch
            {
                /* 본문이 없거나 다르면 코드만 */
            }
            // The Retry-After header is used only when the body gave no positive
            // retryAfterSeconds.
            if (retry <= 0 && r.Headers.RetryAfter?.Delta is TimeSpan delta)
                retry = (long)delta.TotalSeconds;
            if (code == "too_many_attempts" && retry > 0)
                return lang.F("lg.err.too_many_until", DateTime.Now.AddSeconds(retry).ToString("HH:mm"), (retry + 59) / 60);
            // A known error code gets its own message; anything else shows the numeric status with
            // the code, for example "401 http".
            return lang.Has("lg.err." + code) ? lang["lg.err." + code] : lang.F("lg.err.other", $"{(int)r.StatusCode} {code}");
        }
        catch (Exception)
        {
            // Timeouts, connection failures and bad addresses all end here.
            return lang["lg.err.unreachable"];
        }
    }

    void Run()
    {
        _run = new SetupRun(_payload, _choices, _lang);
        // Handlers capture this local, so a later run assigned to the field does not redirect
        // them.
        var run = _run;
        _window.BeginInstall(run.Labels, run.Tips, _lang["prog.starting"]);
        var ui = _window.Dispatcher;
        // Nothing is redrawn here because the step rows were already laid out from Labels by
        // BeginInstall.
        run.OnLabels += () => ui.BeginInvoke(() => { /* 라벨별 자리는 Labels 로 미리 짜 뒀다 */ });
        // Run events arrive from the worker task and are pushed to the UI thread; the current-step
        // line is built only for indexes inside Labels.
        run.OnStep += (k, st, d) => ui.BeginInvoke(() =>
            _window.SetStep(k, st, d, k < run.Labels.Length ? _lang.F("prog.now", run.Labels[k], _lang["st." + st] + (d is null ? "" : " — " + d)) : null));
        run.OnProgress += (fr, left) => ui.BeginInvoke(() => _window.SetProgress(fr, left, s => _lang.Dur(s)));
        run.OnLog += s => ui.BeginInvoke(() => _window.Log(s));
        // The run goes onto the thread pool so the window stays responsive; handlers are attached
        // before it starts so no early event is missed.
        _ = Task.Run(async () =>
        {
            bool ok = await run.RunAsync();
            // The password is dropped once the run ends, whether it succeeded or not.
            _choices.Password = null; // 끝낸 뒤엔 들고 있을 것이 없다
            await ui.BeginInvoke(() => Finish(ok));
        });
    }

    /// <summary>마감 — 완료도 실패도 첫 화면 자리에 그린다(<see cref="InstallerWindow.ShowResult"/>).</summary>
    public void Finish(bool ok)
    {
        var run = _run;
        if (ok)
        {
            // A what-if run offers only the finish button, since nothing was installed to launch.
            bool whatif = _choices.WhatIf;
            string text = _lang["done.text"] + "\n\n" + _lang["done.tray"] + "\n\n" + _lang["done.where"];
            string? extra = string.IsNullOrEmpty(run!.Summary) ? null : _lang.F("done.spec", run.Summary);
            // The cleanup summary goes on a new line after the spec text, or stands alone when
            // there is no spec.
            if (run.CleanSummary is not null) extra = (extra is null ? "" : extra + "\n") + run.CleanSummary;
            if (whatif)
                _window.ShowResult(true, _lang["done.big"], text, extra,
                    (_lang["btn.finish"], () => _window.ForceClose()));
            else
                _window.ShowResult(true, _lang["done.big"], text, extra,
                    (_lang["btn.finish"], () => _window.ForceClose()),
                    (_lang["btn.run_now"], RunNow));
        }
        else
        {
            // Failure and cancellation share this screen and differ only in the headline; missing
            // error and hint fall back to "?" and a generic hint.
            bool cancelled = run!.Cancelled;
            _window.ShowResult(false, cancelled ? _lang["fail.big_cancel"] : _lang["fail.big"],
                _lang["fail.k.why"] + ": " + (run.Error ?? "?") + "\n" +
                _lang["fail.k.next"] + ": " + (run.Hint ?? _lang["hint.generic"]),
                _lang["fail.retry_note"] + "\n" + _lang.F("fail.log_at", run.LogPath),
                (_lang["btn.open_log"], OpenLog),
                (_lang["btn.close"], () => _window.ForceClose()),
                (_lang["btn.clean_retry"], () => { _window.BackToOptions(); _choices.Clean = true; if (_cleanCheck is not null) _cleanCheck.IsChecked = true; ShowClean(); Install(); }),
                (_lang["btn.retry"], () => { _window.BackToOptions(); Install(); }));
        }
    }

    void OpenLog()
    {
        // Opens the log only if the last run gave a path and the file exists; a failure to open it
        // is ignored.
        var log = _run?.LogPath;
        if (log is not null && File.Exists(log))
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(log) { UseShellExecute = true });
            }
            catch
            {
                /* 연결이 없으면 말고 */
            }
    }

    void RunNow()
    {
        try
        {
            // Starts the installed tray program directly, working in the app folder.
            var psi = new System.Diagnostics.ProcessStartInfo(Registration.TrayExe(_choices.AppDir))
            {
                UseShellExecute = false,
                WorkingDirectory = _choices.AppDir,
            };
            psi.ArgumentList.Add("tray");
            psi.ArgumentList.Add("--show");
            // --home is passed only when the chosen home differs from the default, compared as
            // full paths ignoring case and trailing backslash.
            if (!string.Equals(Path.GetFullPath(_choices.Home).TrimEnd('\\'),
                               Path.GetFullPath(Registration.DefaultHome).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                psi.ArgumentList.Add("--home");
                psi.ArgumentList.Add(_choices.Home);
            }
            System.Diagnostics.Process.Start(psi);
            // The window closes only after the process started; a start failure keeps it open and
            // shows the error.
            _window.ForceClose();
        }
        catch (Exception ex)
        {
            FlowMessageBox.Show(_lang.F("done.run_fail", ex.Message), _lang["title"],
                owner: _window, icon: FlowMessageBoxIcon.Warning);
        }
    }

    // ---------------- 미리보기 — 진행·마감 장면을 정해진 꾸밈으로 보여 준다 ----------------
    /// <summary>미리보기 전용 — 진행 화면을 주어진 줄·비율·로그로 그린다.</summary>
    public void DemoProgress(SetupRun run, (string? n, string? d)[] rows, double frac, double left,
                             IEnumerable<string> log)
    {
        _run = run;
        _window.BeginInstall(run.Labels, run.Tips, _lang["prog.starting"]);
        // Each row index matches a label, and only rows in the "run" state get the current-step
        // line.
        for (int i = 0; i < rows.Length; i++)
            _window.SetStep(i, rows[i].n, rows[i].d, rows[i].n == "run" ? _lang.F("prog.now", run.Labels[i], _lang["st.run"] + (rows[i].d is null ? "" : " — " + rows[i].d)) : null);
        _window.SetProgress(frac, left, s => _lang.Dur(s));
        foreach (var l in log) _window.Log(l);
    }

    /// <summary>미리보기 전용 — 주어진 실행 결과로 마감 화면을 그린다.</summary>
    public void DemoResult(SetupRun run, bool ok)
    {
        // Setting the run first gives Finish the summary, error and log path it reads.
        _run = run;
        Finish(ok);
    }
}

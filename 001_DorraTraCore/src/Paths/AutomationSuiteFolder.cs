using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using DorraTra.Core.Compat;
using DorraTra.Core.IO;
using DorraTra.Core.Json;
using DorraTra.Core.Logging;

namespace DorraTra.Core.Paths;

// FlowAutomation 폴더 옮기기 판단 — 옛 폴더와 새 폴더 중 어느 쪽이 정본인지 한 곳에서 정한다.
// 시험대 격리(격리 뿌리가 곧 폴더)까지 판단에 넣는다.
public static class AutomationSuiteFolder
{
    public const string FolderName = "FlowAutomation";

    // 옛 폴더 이름 — 코드에 박지 않고 공용 호환 목록(kind "folder")에서 읽는다. 목록을 못 읽으면 null(=호환 폴더 없음).
    public static string? LegacyFolderName
    {
        get
        {
            // Only the first old name in the list is used.
            try { var olds = LegacyNames.OldNamesOf(LegacyKind, FolderName); return olds.Count > 0 ? olds[0] : null; }
            catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException)
            { DiagLog.Warn(nameof(AutomationSuiteFolder), $"호환 목록을 읽지 못함 — 새 폴더만 봅니다: {ex.Message}"); return null; }
        }
    }
    public const string LegacyKind = "folder";
    public const string MovedMarkerName = ".suite-folder-moved.json";
    public const string LegacyMovedNoteName = "MOVED-TO-FlowAutomation.txt";

    // 옛 폴더를 읽는 판들이 자기 실행 파일·판을 적어 두는 신고 파일.
    public const string ReadersFileName = "suite-folder-readers.json";
    public const int FolderRuleVersion = 2;   // 신고의 폴더 규칙 번호가 이 번호 이상이어야 새 폴더를 아는 판으로 본다

    // 호환 목록을 못 읽을 때 쓰는 옛 폴더 이름.
    public const string LegacyFolderFallback = "FlowRPA";
    private static AutomationSuiteLayout? _current;
    private static int _announced;

    // 옮기기와 되돌리기가 이 이름의 뮤텍스 하나로 선다.
    public const string MoveMutexName = @"Global\FlowAutomation_SuiteFolderMove";

    public static bool IsSuiteProcessName(string processName)
        => !string.IsNullOrWhiteSpace(processName) && SuiteProcessName.IsMatch(processName);
    internal const long HashVerifyLimitBytes = 4L * 1024 * 1024;   // 이 이하만 SHA-256 로 대조
    internal const long FreeSpaceMarginBytes = 200L * 1024 * 1024;   // 필요 바이트 + 이만큼이 없으면 옮기지 않는다
    public const string StationStampFileName = "station-version-stamp.json";
    public const string FirstStationKnowingNewFolder = "0.0.0.183";
    public const string RevertedMarkerPrefix = ".suite-folder-moved.reverted-";
    public static readonly IReadOnlyList<string> SuiteAppIds = ["Flow", "FlowAtelier", "FlowStation", "FlowGameMate"];
    /// <summary>
    /// The pattern matches an app id alone or with a suffix from 1 to 99, for example Flow or
    /// FlowStation2. Flow0 and Flow100 do not match.
    /// </summary>
    private static readonly Regex SuiteProcessName = new(
        $@"^({string.Join("|", SuiteAppIds)})([1-9][0-9]?)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    // 해석 캐시 — 런타임 당 한 번 해석하고, 만드는 일은 자물쇠 밑에서 한다.
    private static readonly object Gate = new();
    public static AutomationSuiteLayout Current
    {
        get
        {
            var hit = _current;
            if (hit is not null) { return hit; }
            lock (Gate)
            {
                // Double-checked cache: the unlocked read serves the common case, and the lock
                // ensures resolution and any rollback revert run at most once at a time.
                // RevertToLegacy calls Refresh, which takes Gate again on this same thread; C#
                // locks are reentrant, so that works, and `??=` then stores the reverted layout.
                _current ??= RevertIfStationRolledBack(
                    Resolve(FlowAppData.IsolatedRootFromEnvironment(), FlowFolders.RoamingRoot, FlowFolders.LocalRoot));
                hit = _current;
            }
            AnnounceReader();
            return hit;
        }
    }

    /// <summary>지금 쓰는 폴더(로밍).</summary>
    public static string Roaming => Current.Roaming;
    public static string Local => Current.Local;

    /// <summary>해석을 다시 하게 한다 — 캐시보다 환경이 앞선 자리에서만.</summary>
    public static void Refresh() { lock (Gate) { _current = null; } }

    /// <summary>환경값으로 해석한다(테스트가 값을 갈아 끼우는 입구).</summary>
    public static AutomationSuiteLayout Resolve(string? isolatedRoot, string roamingRoot, string localRoot)
    {
        // When an isolated root is set, it overrides everything. The layout has no legacy paths,
        // so every move and revert step is skipped.
        if (!string.IsNullOrWhiteSpace(isolatedRoot))
        {
            // 격리 중엔 옛 폴더가 없다 — 격리 뿌리가 곧 폴더다.
            var iso = Path.Combine(isolatedRoot, "Local");
            return new AutomationSuiteLayout(isolatedRoot, iso, Moved: false, Isolated: true,
                isolatedRoot, iso, LegacyRoaming: null, LegacyLocal: null);
        }

        var newRoaming = Path.Combine(roamingRoot, FolderName);
        var newLocal = Path.Combine(localRoot, FolderName);
        var legacyName = LegacyFolderName ?? LegacyFolderFallback;
        var legacyRoaming = Path.Combine(roamingRoot, legacyName);
        var legacyLocal = Path.Combine(localRoot, legacyName);

        // 뒤집는 조건은 새 폴더의 옮김 표시가 선 것.
        return File.Exists(Path.Combine(newRoaming, MovedMarkerName))
            ? new AutomationSuiteLayout(newRoaming, newLocal, Moved: true, Isolated: false,
                newRoaming, newLocal, legacyRoaming, legacyLocal)
            : new AutomationSuiteLayout(legacyRoaming, legacyLocal, Moved: false, Isolated: false,
                newRoaming, newLocal, legacyRoaming, legacyLocal);
    }

    /// <summary>이 판이 옛 폴더를 읽는다는 사실을 신고 파일에 적는다(실행당 한 번, 뒤에서).</summary>
    public static void AnnounceReader()
    {
        // The flag is set before any work. When the `Current` call below re-enters AnnounceReader,
        // it returns here instead of recursing. A failed announcement is not retried in this run.
        if (Interlocked.Exchange(ref _announced, 1) == 1) { return; }   // 실행당 한 번
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe) || !IsSuiteProcessName(Path.GetFileNameWithoutExtension(exe)))
            { return; }
            var layout = Current;
            // Only a run that still reads the legacy folder announces itself. The stamp lands in
            // the legacy roaming folder, which is where CheckReady reads it.
            if (layout.Isolated || layout.Moved) { return; }               // 격리 중이거나 이미 옮긴 뒤엔 신고하지 않는다
            var app = Path.GetFileNameWithoutExtension(exe);
            var version = FileVersionOf(exe) ?? "";
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { WriteReaderStamp(layout.Roaming, exe, app, version, DateTime.UtcNow); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or System.Text.Json.JsonException or InvalidOperationException)
                { DiagLog.Info(nameof(AutomationSuiteFolder), $"새 판 신고 실패(옮기기가 늦어질 뿐): {ex.Message}"); }
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        { DiagLog.Info(nameof(AutomationSuiteFolder), $"새 판 신고 준비 실패: {ex.Message}"); }
    }

    /// <summary>신고 한 줄 — 앱 이름, 판, 그 판이 아는 폴더 규칙 번호, 본 시각.</summary>
    public sealed record ReaderStamp(string App, string Version, int Folder, DateTime SeenUtc);

    /// <summary>설치된 앱 하나 — 기본 앱 이름과 실행 파일 경로.</summary>
    public sealed record SuiteInstall(string BaseAppId, string ExePath);

    /// <summary>준비 판단 — Blockers 는 사람이 읽을 줄이고 비어 있지 않으면 못 간다.</summary>
    public sealed record MoveReadiness(bool Ready, IReadOnlyList<string> Blockers);

    /// <summary>옮김 표시 — 어디서 어디로, 언제, 몇 개를 옮겼는지와 옮긴 Station 판.</summary>
    public sealed record MovedMarker(
        string From, string To, string FromLocal, string ToLocal,
        DateTime MovedAtUtc, int Files, long Bytes, string By,
        int FolderRule,
        string? StationExe = null, string? StationVersion = null);

    /// <summary>Station 판 기록 — 판이 처음 보인 시각을 남긴다.</summary>
    public sealed record StationStamp(string Version, long ExeLength, DateTime ExeWriteUtc, DateTime FirstSeenUtc);

    /// <summary>읽고→고치고→쓰기를 파일 자물쇠 밑에서 한다.</summary>
    public static void WriteReaderStamp(string folder, string exePath, string app, string version, DateTime nowUtc)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, ReadersFileName);
        // After 5 seconds, the write proceeds without the lock. A concurrent writer can then lose
        // one entry.
        using var lockStamp = FileLock.Acquire(path, TimeSpan.FromSeconds(5), LockTimeoutPolicy.ProceedUnlocked);
        var map = ReadReaderStamps(folder).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // Entries are keyed by uppercased full path, so each executable keeps one latest stamp.
        map[NormalizeExe(exePath)] = new ReaderStamp(app, version, FolderRuleVersion, nowUtc);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(map, JsonOptions.Pretty));
    }

    /// <summary>읽은 신고 — 실행 파일 경로(정규화)별로 마지막 판. 파일이 없거나 못 읽으면 비어 있다.</summary>
    public static IReadOnlyDictionary<string, ReaderStamp> ReadReaderStamps(string folder)
    {
        var path = Path.Combine(folder, ReadersFileName);
        if (SharedFile.TryReadAllText(path, out var text) != SharedReadStatus.Success || string.IsNullOrWhiteSpace(text))
        { return new Dictionary<string, ReaderStamp>(StringComparer.OrdinalIgnoreCase); }
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, ReaderStamp>>(text, JsonOptions.Pretty);
            // A null parse becomes an empty, case-insensitive map, matching the missing-file case.
            return parsed is null ? new Dictionary<string, ReaderStamp>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, ReaderStamp>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (System.Text.Json.JsonException ex)
        {
            DiagLog.Warn(nameof(AutomationSuiteFolder), $"신고 파일이 깨짐 — 비운 것으로 봅니다: {ex.Message}");
            return new Dictionary<string, ReaderStamp>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static string? FileVersionOf(string exePath)
    {
        try { return File.Exists(exePath) ? FileVersionInfo.GetVersionInfo(exePath).FileVersion : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    private static string NormalizeExe(string exePath)
    {
        try { return Path.GetFullPath(exePath).ToUpperInvariant(); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return exePath.ToUpperInvariant(); }
    }

    /// <summary>옮겨도 되는지 — 다른 앱이 켜져 있지 않고, 설치된 모든 앱이 새 규칙을 아는 판으로 신고했고
    /// 그 뒤 옛 판으로 되돌려지지 않았어야 한다. 순수 계산이라 막힌 줄을 사람이 읽을 수 있게 돌려준다.</summary>
    public static MoveReadiness CheckReady(
        AutomationSuiteLayout layout, IEnumerable<SuiteInstall> installs, string? selfExe,
        Func<string, string?> fileVersionOf, IEnumerable<string> runningOtherSuiteProcesses)
    {
        var blockers = new List<string>();
        if (layout.Isolated) { blockers.Add("시험 격리 중"); }
        if (layout.Moved) { blockers.Add("이미 옮김"); }
        if (layout.LegacyRoaming is null) { blockers.Add("옛 폴더 이름 없음(호환 목록)"); }
        // Structural blockers return early, so the process and version checks are skipped when a
        // move makes no sense at all.
        if (blockers.Count > 0) { return new MoveReadiness(false, blockers); }

        foreach (var other in runningOtherSuiteProcesses.Distinct(StringComparer.OrdinalIgnoreCase))
        { blockers.Add($"켜져 있음: {other}"); }

        var readers = ReadReaderStamps(layout.LegacyRoaming!);
        var selfPath = string.IsNullOrEmpty(selfExe) ? null : NormalizeExe(selfExe);
        foreach (var install in installs)
        {
            if (!SuiteAppIds.Contains(install.BaseAppId, StringComparer.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(install.ExePath) || !File.Exists(install.ExePath))
            { continue; }
            var key = NormalizeExe(install.ExePath);
            // The running (moving) executable is compared by normalized full path, so a
            // differently cased path to the same file still matches.
            if (key == selfPath) { continue; }   // 옮기는 판 자신은 따지지 않는다

            var name = Path.GetFileNameWithoutExtension(install.ExePath);
            // An install with no stamp, or one stamped by a build whose folder rule is below 2,
            // has never run as a version that knows the new folder.
            if (!readers.TryGetValue(key, out var stamp) || stamp.Folder < FolderRuleVersion)
            {
                blockers.Add($"새 판으로 아직 안 켜짐: {name}");
                continue;
            }

            // 신고 뒤 옛 판으로 되돌려졌는지 — 지금 실행 파일의 판을 신고한 판과 견준다.
            var current = fileVersionOf(install.ExePath);
            if (System.Version.TryParse(current, out var now) && System.Version.TryParse(stamp.Version, out var seen))
            {
                if (now < seen) { blockers.Add($"옛 판으로 되돌려짐: {name} {current} < {stamp.Version}"); }
            }
            else if (!string.Equals(current, stamp.Version, StringComparison.OrdinalIgnoreCase))
            {
                // If either version does not parse, the strings must match exactly (ignoring
                // case). Otherwise the move is blocked rather than guessed.
                blockers.Add($"판을 견줄 수 없음: {name} ({current} / {stamp.Version})");
            }
        }
        return new MoveReadiness(blockers.Count == 0, blockers);
    }

    /// <summary>다른 앱이 떠 있는지(이름만). 자기와 같은 프로세스는 뺀다.
    /// 목록을 못 읽으면 막힌 줄을 남겨 옮기지 않는 쪽으로 간다.</summary>
    public static IReadOnlyList<string> RunningOtherSuiteProcesses(int selfPid)
    {
        var found = new List<string>();
        System.Diagnostics.Process[] all;
        try { all = System.Diagnostics.Process.GetProcesses(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        { found.Add("(프로세스 목록을 못 읽음)"); return found; }

        foreach (var p in all)
        {
            using (p)
            {
                try
                {
                    // ProcessName can throw for a process that exits during enumeration.
                    if (p.Id != selfPid && IsSuiteProcessName(p.ProcessName)) { found.Add(p.ProcessName); }
                }
                catch (InvalidOperationException) { }   // 그사이 끝난 프로세스는 건너뛴다
            }
        }
        return found;
    }

    /// <summary>옮기기 본체 — 옛 폴더를 새 폴더로 복사하고 대조한 뒤 옮김 표시를 쓴다. 옛 폴더는 지우지 않고 안내 파일을 남긴다.</summary>
    public static SuiteFolderMoveResult Move(
        AutomationSuiteLayout layout, string by, DateTime nowUtc,
        Func<string, long?>? freeBytesOf = null, string mutexName = MoveMutexName,
        string? stationExe = null, string? stationVersion = null)
    // freeBytesOf: 빈 자리 확인의 시험대 주입 지점 — 없으면 드라이브의 AvailableFreeSpace 를 쓴다.
    {
        if (layout.Isolated || layout.LegacyRoaming is null || layout.LegacyLocal is null)
        {
            return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.NotApplicable, 0, 0,
                "격리 중이거나 옛 폴더 이름이 없습니다.");
        }
        if (File.Exists(Path.Combine(layout.NewRoaming, MovedMarkerName)))
        { return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.AlreadyMoved, 0, 0, "이미 옮겨져 있습니다."); }

        // A zero wait means a second mover returns Busy immediately instead of queueing.
        using var moveLock = NamedMutexLock.Acquire(mutexName, TimeSpan.Zero, LockTimeoutPolicy.ReturnNull);
        if (moveLock is null) { return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.Busy, 0, 0, "다른 프로세스가 옮기는 중입니다."); }
        // The marker may have appeared while the lock was being taken, so it is checked again
        // under the lock.
        if (File.Exists(Path.Combine(layout.NewRoaming, MovedMarkerName)))         // 자물쇠 뒤 재확인 — 기다리는 사이 옮겨졌을 수 있음
        { return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.AlreadyMoved, 0, 0, "이미 옮겨져 있습니다."); }

        // Roaming and local are copied as a pair. Both feed one plan, one space check and one
        // verification pass.
        var pairs = new[]
        {
            (from: layout.LegacyRoaming, to: layout.NewRoaming),
            (from: layout.LegacyLocal, to: layout.NewLocal),
        };
        var plan = new List<(string src, string dst, long size)>();
        try
        {
            foreach (var (from, to) in pairs)
            {
                foreach (var (src, dst) in EnumerateCopyable(from))
                {
                    // Sizes are recorded at planning time. Verification compares against these
                    // sizes, so a source that grows mid-copy fails verification.
                    plan.Add((src, Path.Combine(to, dst), new FileInfo(src).Length));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.CopyFailed, 0, 0, $"옛 폴더 목록을 못 읽음: {ex.Message}"); }

        var totalBytes = plan.Sum(p => p.size);
        // 빈 자리를 못 물어보면(null) 막지 않는다 — 디스크가 찼다면 뒤의 쓰기가 그대로 실패한다.
        var freeBytes = (freeBytesOf ?? DriveFreeBytes)(layout.NewRoaming);
        // For example, 50 MB of data needs at least 250 MB free. A null answer skips this check.
        if (freeBytes is { } free && free < totalBytes + FreeSpaceMarginBytes)
        {
            return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.NoSpace, plan.Count, totalBytes,
                $"빈 자리 모자람: 필요 {totalBytes + FreeSpaceMarginBytes:N0} B, 있음 {free:N0} B");
        }

        try
        {
            // Local subfolders are created per file by CopyKeepTime.
            Directory.CreateDirectory(layout.NewRoaming);
            foreach (var (src, dst, _) in plan)
            {
                CopyKeepTime(src, dst);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.CopyFailed, plan.Count, totalBytes, $"복사 실패(다음 시작 때 다시): {ex.Message}"); }

        // Verification runs only after every copy has finished. Files up to 4 MiB are hashed;
        // larger files are checked by length only.
        foreach (var (src, dst, size) in plan)
        {
            string? problem = null;
            try
            {
                var info = new FileInfo(dst);
                if (!info.Exists) { problem = "없음"; }
                else if (info.Length != size) { problem = $"크기 다름 {info.Length} ≠ {size}"; }
                else if (size <= HashVerifyLimitBytes && !SameContent(src, dst)) { problem = "내용 다름"; }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { problem = ex.Message; }
            if (problem is not null)
            { return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.VerifyFailed, plan.Count, totalBytes, $"확인 실패({problem}): {dst}"); }
        }

        // The marker is written last because its presence is what makes Resolve pick the new
        // folder. Any failure before this point leaves the legacy folder in charge. Partial copies
        // stay in the new folder but are ignored.
        var marker = new MovedMarker(
            layout.LegacyRoaming, layout.NewRoaming, layout.LegacyLocal, layout.NewLocal,
            nowUtc, plan.Count, totalBytes, by, FolderRuleVersion, StationExe: stationExe, StationVersion: stationVersion);
        try
        {
            AtomicFile.WriteAllText(Path.Combine(layout.NewRoaming, MovedMarkerName), JsonSerializer.Serialize(marker, JsonOptions.Pretty));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.CopyFailed, plan.Count, totalBytes, $"옮김 표시를 못 씀(옛 폴더가 계속 정본): {ex.Message}");
        }

        try
        {
            if (Directory.Exists(layout.LegacyRoaming))
            {
                File.WriteAllText(Path.Combine(layout.LegacyRoaming, LegacyMovedNoteName),
                    $"이 폴더의 내용은 {nowUtc:yyyy-MM-dd HH:mm} UTC 에 새 폴더로 옮겨졌습니다(복사).\r\n" +
                    $"새 폴더: {layout.NewRoaming}\r\n" +
                    "지금 Flow 앱들은 새 폴더를 씁니다. 이 폴더는 옛 판으로 되돌린 앱을 위해 남겨 두었습니다 — 나중에 정리합니다.\r\n" +
                    "The contents of this folder were copied to the new folder above. Flow apps now use the new folder.\r\n");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { DiagLog.Info(nameof(AutomationSuiteFolder), $"옛 폴더 안내 쓰기 실패: {ex.Message}"); }

        // Clears the cache so the next `Current` resolves to the new folder.
        Refresh();
        return new SuiteFolderMoveResult(SuiteFolderMoveOutcome.Moved, plan.Count, totalBytes,
            $"옮김: 파일 {plan.Count}개 {totalBytes:N0} B → {layout.NewRoaming}");
    }

    // ── 늦은 쓰기 보완 — 옮긴 뒤에도 옛 폴더에 쓰는 판이 있을 수 있다.
    // 다음 시작 때 옮김 표시보다 나중에 쓰인 파일(또는 새 폴더 것보다 새 파일)만 새 폴더로 가져온다.

    public static readonly TimeSpan StationSettleTime = TimeSpan.FromHours(24);   // Station 새 판이 이만큼 돌아야 옮긴다

    /// <summary>옛 폴더에 늦게 쓰인 파일을 새 폴더로 가져온다. 가져온 파일의 "label:상대경로" 목록을 돌려준다.</summary>
    public static IReadOnlyList<string> SyncLateWrites(AutomationSuiteLayout layout)
    {
        var copied = new List<string>();
        if (!layout.Moved || layout.Isolated || layout.LegacyRoaming is null || layout.LegacyLocal is null) { return copied; }
        // If the marker is unreadable, MaxValue means no file is brought over on time alone. Only
        // files that already exist in the new folder and are newer there are taken.
        var movedAtUtc = ReadMovedMarker(layout.NewRoaming)?.MovedAtUtc ?? DateTime.MaxValue;

        var pairs = new[]
        {
            (from: layout.LegacyRoaming, to: layout.NewRoaming, label: "roaming"),
            (from: layout.LegacyLocal, to: layout.NewLocal, label: "local"),
        };
        foreach (var (from, to, label) in pairs)
        {
            IEnumerable<(string src, string dst)> enumerated;
            try { enumerated = EnumerateCopyable(from).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagLog.Info(nameof(AutomationSuiteFolder), $"옛 폴더 목록 실패({label}): {ex.Message}");
                continue;
            }
            foreach (var (src, dst) in enumerated)
            {
                // The readers file describes legacy-folder readers, so it stays in the legacy
                // folder.
                if (string.Equals(dst, ReadersFileName, StringComparison.OrdinalIgnoreCase))
                { continue; }                                          // 신고 파일은 옛 폴더의 것이라 가져오지 않는다
                try
                {
                    var info = new FileInfo(src);
                    var target = Path.Combine(to, dst);
                    var existing = new FileInfo(target);
                    // An existing target is replaced only if the source is more than 2 seconds
                    // newer. A missing target is copied only if it was written after the move.
                    bool newer =
                        existing.Exists
                        ? info.LastWriteTimeUtc > existing.LastWriteTimeUtc + TimeSpan.FromSeconds(2)
                        : info.LastWriteTimeUtc > movedAtUtc;
                    if (!newer) { continue; }
                    CopyKeepTime(src, target);
                    copied.Add($"{label}:{dst}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { DiagLog.Info(nameof(AutomationSuiteFolder), $"늦은 쓰기 가져오기 건너뜀({dst}): {ex.Message}"); }
            }
        }
        return copied;
    }

    /// <summary>옮김 표시 — null = 없음 또는 못 읽음.</summary>
    public static MovedMarker? ReadMovedMarker(string newRoaming)
    {
        var path = Path.Combine(newRoaming, MovedMarkerName);
        if (SharedFile.TryReadAllText(path, out var text) != SharedReadStatus.Success || string.IsNullOrWhiteSpace(text)) { return null; }
        try { return JsonSerializer.Deserialize<MovedMarker>(text, JsonOptions.Pretty); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Station 판 기록을 남긴다 — 같은 판·같은 실행 파일이면 처음 본 시각을 그대로 둔다.</summary>
    public static StationStamp TouchStationStamp(string folder, string exePath, string version, DateTime nowUtc)
    {
        long exeLength = 0;
        var exeWriteUtc = default(DateTime);
        try { var info = new FileInfo(exePath); if (info.Exists) { exeLength = info.Length; exeWriteUtc = info.LastWriteTimeUtc; } }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { }

        var current = new StationStamp(version ?? "", exeLength, exeWriteUtc, nowUtc);
        var path = Path.Combine(folder, StationStampFileName);
        try
        {
            if (SharedFile.TryReadAllText(path, out var text) == SharedReadStatus.Success && !string.IsNullOrWhiteSpace(text))
            {
                var existing = JsonSerializer.Deserialize<StationStamp>(text, JsonOptions.Pretty);
                // The same version and executable keep the original FirstSeenUtc, so the settle
                // time counts from the first sighting. Write times within 2 seconds count as the
                // same. A FirstSeenUtc in the future is not reused.
                if (existing is not null && existing.Version == current.Version && existing.ExeLength == current.ExeLength
                    && Math.Abs((existing.ExeWriteUtc - current.ExeWriteUtc).TotalSeconds) < 2 && existing.FirstSeenUtc <= nowUtc)
                { return existing; }
            }
            Directory.CreateDirectory(folder);
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(current, JsonOptions.Pretty));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { DiagLog.Info(nameof(AutomationSuiteFolder), $"Station 판 기록 실패(옮기기를 미룸): {ex.Message}"); }
        // If writing fails, the returned stamp's FirstSeenUtc is now, so the settle wait
        // effectively restarts.
        return current;
    }

    /// <summary>Station 판이 아직 자리잡지 않아 옮기기를 막는지 — null=옮기기 가능, 아니면 막힌 까닭.</summary>
    public static string? StationSettledBlocker(StationStamp stamp, DateTime nowUtc)
    {
        // For example, first seen 10 hours ago gives a blocker reading 24 vs 10. At 24 hours or
        // more, the result is null.
        var age = nowUtc - stamp.FirstSeenUtc;
        return age >= StationSettleTime ? null
            : $"Station {stamp.Version} 이 새 판으로 {StationSettleTime.TotalHours:0}시간 돌지 않음(지금 {Math.Max(0, age.TotalHours):0.#}시간)";
    }

    /// <summary>옮김 표시가 가리키는 Station 이 새 폴더를 모르는 옛 판으로 되돌아갔는지.</summary>
    public static bool IsStationRevertedBelow(MovedMarker? marker, Func<string, string?> fileVersionOf, out string why)
    {
        why = "";
        var exePath = marker?.StationExe;
        // With no recorded Station path or version, nothing is reverted.
        if (exePath is not { Length: > 0 } || string.IsNullOrWhiteSpace(marker!.StationVersion)) { return false; }   // 모르면 되돌리지 않는다
        string? current;
        try { if (!File.Exists(exePath)) { return false; } current = fileVersionOf(exePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
        if (!System.Version.TryParse(current, out var c) || !System.Version.TryParse(marker.StationVersion, out var mark)) { return false; }
        var knowing = System.Version.TryParse(FirstStationKnowingNewFolder, out var fk) && fk < mark ? fk : mark;   // 새 폴더를 아는 첫 판과 옮긴 판 중 낮은 쪽
        // Only a current version strictly below the threshold counts as a rollback.
        if (c >= knowing) { return false; }
        why = $"Station 이 옛 판으로 되돌아감: {current} < {knowing}(새 폴더를 아는 첫 판·옮긴 판 {marker.StationVersion})";
        return true;
    }

    /// <summary>옛 폴더로 되돌린다 — 옮김 뒤 새 폴더에서 바뀐 파일을 옛 폴더로 합치고, 옮김 표시를 치운다.
    /// 옮기기와 같은 자물쇠를 잡는다.</summary>
    public static SuiteFolderRevertResult RevertToLegacy(
        AutomationSuiteLayout layout, DateTime nowUtc, string mutexName = MoveMutexName,
        TimeSpan? wait = null)
    {
        var copied = new List<string>();
        if (!layout.Moved || layout.Isolated || layout.LegacyRoaming is null || layout.LegacyLocal is null)
        { return new SuiteFolderRevertResult(SuiteFolderRevertOutcome.NotApplicable, copied, "옮긴 상태가 아닙니다."); }

        // Unlike Move, revert waits up to 10 seconds by default for the lock.
        using var moveLock = NamedMutexLock.Acquire(mutexName, wait ?? TimeSpan.FromSeconds(10), LockTimeoutPolicy.ReturnNull);
        if (moveLock is null) { return new SuiteFolderRevertResult(SuiteFolderRevertOutcome.Busy, copied, "다른 프로세스가 옮기거나 되돌리는 중입니다."); }

        var markerPath = Path.Combine(layout.NewRoaming, MovedMarkerName);
        if (!File.Exists(markerPath))
        { return new SuiteFolderRevertResult(SuiteFolderRevertOutcome.NotApplicable, copied, "이미 되돌려져 있습니다."); }
        // If the marker is unreadable, MinValue makes every file in the new folder count as
        // changed after the move.
        var movedAtUtc = ReadMovedMarker(layout.NewRoaming)?.MovedAtUtc ?? DateTime.MinValue;

        var pairs = new[]
        {
            (nowFolder: layout.NewRoaming, oldFolder: layout.LegacyRoaming, label: "roaming"),
            (nowFolder: layout.NewLocal, oldFolder: layout.LegacyLocal, label: "local"),
        };
        foreach (var (nowFolder, oldFolder, label) in pairs)
        {
            IEnumerable<(string src, string dst)> enumerated;
            try { enumerated = EnumerateCopyable(nowFolder).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagLog.Info(nameof(AutomationSuiteFolder), $"새 폴더 목록 실패({label}): {ex.Message}");
                continue;
            }
            foreach (var (src, dst) in enumerated)
            {
                // Only top-level relative names are matched here. A file with the same name in a
                // subfolder is still merged.
                if (dst.StartsWith(RevertedMarkerPrefix, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(dst, StationStampFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // 되돌림 표시와 Station 판 기록은 옛 폴더에 합치지 않는다.
                    continue;
                }
                try
                {
                    var newInfo = new FileInfo(src);
                    // Files not written since the move are left alone; the legacy copy remains
                    // authoritative.
                    if (newInfo.LastWriteTimeUtc <= movedAtUtc) { continue; }   // 옮김 전부터 있던 것 — 옛 폴더의 것이 계속 정본이다
                    var target = Path.Combine(oldFolder, dst);
                    var oldInfo = new FileInfo(target);
                    // The legacy copy wins ties and anything newer, so late writes by rolled-back
                    // builds are not overwritten.
                    if (oldInfo.Exists && oldInfo.LastWriteTimeUtc >= newInfo.LastWriteTimeUtc) { continue; }   // 옛 폴더에 더 새 변경이 있으면 덮지 않는다
                    CopyKeepTime(src, target);
                    copied.Add($"{label}:{dst}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { DiagLog.Info(nameof(AutomationSuiteFolder), $"되돌림 합치기 건너뜀({dst}): {ex.Message}"); }
            }
        }

        // 옮김 표시를 되돌림 표시로 바꿔 남긴다 — 이러면 다음 해석부터 옛 폴더가 정본이다.
        try
        {
            // Renaming the marker is the actual switch back, because Resolve only checks for the
            // marker file. If this fails, the new folder stays in charge even though changes were
            // already merged into the legacy folder.
            File.Move(markerPath, Path.Combine(layout.NewRoaming, $"{RevertedMarkerPrefix}{nowUtc:yyyyMMddHHmmss}.json"), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new SuiteFolderRevertResult(SuiteFolderRevertOutcome.Failed, copied, $"옮김 표시를 취소하지 못함(새 폴더가 계속 정본): {ex.Message}"); }

        try
        {
            var note = Path.Combine(layout.LegacyRoaming, LegacyMovedNoteName);
            if (File.Exists(note)) { File.Delete(note); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { DiagLog.Info(nameof(AutomationSuiteFolder), $"옛 폴더 안내 지우기 실패: {ex.Message}"); }

        // 옛 폴더에 남은 Station 판 기록은 지운다 — 다시 옮길 때 처음부터 잰다.
        try
        {
            // Removing the stale stamp means a later move measures the Station settle time from
            // scratch.
            var staleStamp = Path.Combine(layout.LegacyRoaming, StationStampFileName);
            if (File.Exists(staleStamp)) { File.Delete(staleStamp); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { DiagLog.Info(nameof(AutomationSuiteFolder), $"Station 판 기록 지우기 실패: {ex.Message}"); }

        Refresh();
        return new SuiteFolderRevertResult(SuiteFolderRevertOutcome.Reverted, copied,
            $"옛 폴더로 돌아감 — 새 폴더 변경 {copied.Count}개 합침");
    }

    /// <summary>복사하되 마지막 쓰기 시각을 원본대로 둔다.</summary>
    private static void CopyKeepTime(string src, string dst)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        var stamp = File.GetLastWriteTimeUtc(src);
        // The source write time is copied onto the target. All the later newer-than comparisons
        // depend on this.
        File.Copy(src, dst, overwrite: true);
        File.SetLastWriteTimeUtc(dst, stamp);
    }

    private static bool SameContent(string a, string b)
    {
        using var sa = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sb = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return System.Security.Cryptography.SHA256.HashData(sa).AsSpan()
            .SequenceEqual(System.Security.Cryptography.SHA256.HashData(sb));
    }

    /// <summary>옮길 파일을 열거한다 — 재분석 지점은 따라가지 않고, 옮김 표시와 옛 폴더 안내는 뺀다.</summary>
    private static IEnumerable<(string src, string dst)> EnumerateCopyable(string root)
    {
        if (!Directory.Exists(root)) { yield break; }
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = false,   // 못 읽으면 예외로 알린다
        };
        foreach (var src in Directory.EnumerateFiles(root, "*", options))
        {
            var rel = Path.GetRelativePath(root, src);
            // These are compared against the whole relative path, so only the root-level marker
            // and note are excluded.
            if (string.Equals(rel, MovedMarkerName, StringComparison.OrdinalIgnoreCase)) { continue; }
            if (string.Equals(rel, LegacyMovedNoteName, StringComparison.OrdinalIgnoreCase)) { continue; }
            yield return (src, rel);     // 상대경로가 곧 목적지 쪽 경로다
        }
    }

    /// <summary>파일이 선 디스크의 여유 바이트 — 못 읽으면 null(호출부가 막지 않는다).</summary>
    private static long? DriveFreeBytes(string path)
    {
        try
        {
            // A path with no root returns null, which the caller treats as unknown rather than
            // full.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) ? null : new System.IO.DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>해석 시점 되돌림 확인 — 옮긴 뒤 Station 이 새 폴더를 모르는 옛 판으로 되돌아갔으면 옛 폴더로 되돌린다.</summary>
    internal static AutomationSuiteLayout RevertIfStationRolledBack(AutomationSuiteLayout layout)
    {
        // Only moved, non-isolated layouts with a legacy name are checked for a Station rollback.
        if (!layout.Moved || layout.Isolated || layout.LegacyRoaming is null) { return layout; }
        try
        {
            var marker = ReadMovedMarker(layout.NewRoaming);
            if (!IsStationRevertedBelow(marker, FileVersionOf, out var why)) { return layout; }

            var outcome = RevertToLegacy(layout, DateTime.UtcNow);
            DiagLog.Warn(nameof(AutomationSuiteFolder), $"{why} → {outcome.Outcome}: {outcome.Message}");
            // On success, the layout is rebuilt from the legacy paths. On any other outcome, the
            // new folder stays in use.
            return outcome.Outcome == SuiteFolderRevertOutcome.Reverted
                ? layout with { Roaming = layout.LegacyRoaming!, Local = layout.LegacyLocal ?? layout.Local, Moved = false }
                : layout;   // 되돌리지 못하면 새 폴더 그대로
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Text.Json.JsonException)
        {
            DiagLog.Warn(nameof(AutomationSuiteFolder), $"되돌림 판단 실패(새 폴더 그대로): {ex.Message}");
            return layout;
        }
    }
}

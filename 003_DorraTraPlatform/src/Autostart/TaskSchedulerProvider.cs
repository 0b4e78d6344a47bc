/*
 * Registers, inspects and removes a Windows scheduled task by running schtasks.exe as a child
 * process. Enable first builds a task XML document from the init-only properties, writes it to a
 * locked temporary file and passes it to /Create /XML. If that fails, it falls back to a plain
 * /Create command line built from the same trigger settings. Every schtasks call goes through
 * RunSchTasks, which applies a timeout with one longer retry and decodes output in the OEM code
 * page. The query helpers read the registered task back as XML and parse its action, run level or
 * settings marker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Globalization;
using System.Threading.Tasks;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Autostart;

public sealed class TaskSchedulerProvider : IAutostartProvider
{
    public const string DefaultSchTasksExe = "schtasks.exe";

    /// <summary>
    /// Marker written into the task's RegistrationInfo/Source element; HasCurrentSettings looks for
    /// this exact string in the queried XML, so changing it makes every previously registered task
    /// report outdated settings.
    /// </summary>
    public const string SettingsVersion = "DorraTra.Autostart.v6";

    /// <summary>
    /// Prefix handed to ProtectedWorkDir.Create for the per-registration folder that holds the
    /// temporary task XML.
    /// </summary>
    internal const string TaskWorkDirPrefix = "DorraTra-task-";

    public const int DefaultTimeoutMs = 2000;

    /// <summary>
    /// Multiplier for the single retry after a timeout: with the default 2000 ms the retry waits
    /// 6000 ms.
    /// </summary>
    private const int TimeoutRetryFactor = 3;

    /// <summary>
    /// Returns the OEM code page id used by console programs; read once by the encoding initialiser
    /// below.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    /// <summary>
    /// TimedOut separates a hung process from an ordinary non-zero exit, because only a timeout
    /// triggers the retry in RunSchTasks.
    /// </summary>
    private readonly record struct SchTasksResult(
        bool Success, int ExitCode, string StdOut, string StdErr, bool TimedOut = false);

    public TaskTriggerKind TriggerKind { get; init; }

    /// <summary>
    /// Used only by the EveryNMinutes trigger; values below 1 are raised to 1 in both the XML and
    /// the CLI paths.
    /// </summary>
    public int RepeatMinutes { get; init; } = 5;

    /// <summary>
    /// Start time for Daily, Weekly and Monthly triggers; EveryNMinutes always starts at midnight
    /// and logon triggers ignore it.
    /// </summary>
    public TimeSpan TimeOfDay { get; init; } = TimeSpan.Zero;

    public bool RunAsHighest { get; init; } = true;

    public string TaskName { get; }

    public string? ExecutablePath { get; init; }

    public string? Arguments { get; init; }

    public string SchTasksExe { get; init; } = DefaultSchTasksExe;

    public int TimeoutMs { get; init; } = DefaultTimeoutMs;

    /// <summary>
    /// Written only into the XML Settings/Priority element; the legacy CLI registration has no way
    /// to set it.
    /// </summary>
    public int Priority { get; init; } = 4;

    public bool AllowOnBatteries { get; init; } = true;

    public bool NoExecutionTimeLimit { get; init; } = true;

    public TaskSchedulerProvider(string taskName)
    {
        if (string.IsNullOrWhiteSpace(taskName))
        {
            throw new ArgumentException("taskName이 비었습니다.", nameof(taskName));
        }

        // TaskName is always embedded as /TN "name", so a quote would end the argument early and a
        // trailing backslash would escape the closing quote under Windows command-line parsing.
        if (taskName.Contains('"') || taskName.EndsWith('\\'))
        {
            throw new ArgumentException("taskName에 큰따옴표나 끝 역슬래시를 쓸 수 없습니다.", nameof(taskName));
        }

        TaskName = taskName;
    }

    /// <summary>
    /// True whenever /Query for the name succeeds, i.e. the task exists; it says nothing about
    /// whether its settings are current.
    /// </summary>
    public bool IsEnabled => RunSchTasks($"/Query /TN \"{TaskName}\"").Success;

    public bool Enable()
    {
        // Without an explicit path the running process registers itself; an empty result means
        // there is nothing to schedule.
        var exe = ExecutablePath ?? Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return false;
        }

        // When this check returns true the task is not registered at all, and neither the XML nor
        // the CLI path is tried.
        if (AutostartLocation.RejectTransient(exe, "TaskSchedulerProvider", TaskName))
        {
            return false;
        }

        // The XML path is preferred because only it carries battery, priority, execution-limit and
        // run-level principal settings; the CLI fallback registers trigger, action and run level
        // only.
        if (EnableViaXml(exe))
        {
            return true;
        }

        DiagLog.Warn("TaskSchedulerProvider", $"XML 등록 실패 ({TaskName}, 트리거={TriggerKind}) — 옛 CLI 방식으로 물러섭니다. 배터리·우선순위·실행시간 제한은 적용되지 않습니다.");
        return EnableLegacy(exe);
    }

    private bool EnableLegacy(string exe)
    {
        // The inner quotes are backslash-escaped so a path with spaces survives inside the outer
        // /TR "...": C:\Program Files\a.exe becomes /TR "\"C:\Program Files\a.exe\" args".
        string quotedTr = string.IsNullOrWhiteSpace(Arguments)
            ? $"\\\"{exe}\\\""
            : $"\\\"{exe}\\\" {Arguments}";

        // Formats TimeOfDay as HH:mm, e.g. 7 h 5 min gives "/ST 07:05"; it is unused by the minute
        // and logon schedules.
        string startTime = $"/ST {(int)TimeOfDay.TotalHours:D2}:{TimeOfDay.Minutes:D2}";

        string schedule = TriggerKind switch
        {
            TaskTriggerKind.EveryNMinutes => $"/SC MINUTE /MO {Math.Max(1, RepeatMinutes)}",
            TaskTriggerKind.Daily => $"/SC DAILY {startTime}",
            TaskTriggerKind.Weekly => $"/SC WEEKLY {startTime}",
            TaskTriggerKind.Monthly => $"/SC MONTHLY {startTime}",
            _ => "/SC ONLOGON",
        };

        // /F overwrites an existing task of the same name, so re-enabling replaces rather than
        // fails.
        string args =
            $"/Create /TN \"{TaskName}\" /TR \"{quotedTr}\" {schedule} /F" +
            (RunAsHighest ? " /RL HIGHEST" : "");

        SchTasksResult result = RunSchTasks(args);

        if (!result.Success)
        {
            DiagLog.Error("TaskSchedulerProvider", $"작업 등록 실패 ({TaskName}) exit={result.ExitCode}: {result.StdErr.Trim()}");
        }

        return result.Success;
    }

    private bool EnableViaXml(string exe)
    {
        string? xmlPath = null;
        string? workDir = null;
        FileStream? locked = null;
        try
        {
            // A null work directory means creation failed, and the XML then goes straight into
            // %TEMP% with a random GUID name.
            workDir = TryCreateProtectedWorkDir();
            xmlPath = Path.Combine(workDir ?? Path.GetTempPath(), $"flowstack-task-{Guid.NewGuid():N}.xml");
            // The returned stream keeps the file open with read-only sharing until the finally
            // block, so schtasks can read it while no other process can rewrite it.
            locked = WriteLockedTaskXml(xmlPath, BuildTaskXmlCore(exe));

            SchTasksResult result = RunSchTasks($"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F");
            if (!result.Success)
            {
                DiagLog.Warn("TaskSchedulerProvider", $"XML 등록 실패 ({TaskName}) exit={result.ExitCode}: {result.StdErr.Trim()}");
            }

            return result.Success;
        }
        catch (Exception ex)
        {
            // Any preparation failure (directory, write, lock verification) returns false, which
            // makes Enable fall back to the CLI registration.
            DiagLog.Warn("TaskSchedulerProvider", $"XML 등록 준비 실패 ({TaskName}): {ex.Message}");
            return false;
        }
        finally
        {
            try
            {
                // The lock must be released before File.Delete, because the stream was opened
                // without delete sharing and the delete would otherwise fail.
                locked?.Dispose();
            }
            catch (Exception ex)
            {
                DiagLog.Warn("TaskSchedulerProvider", $"XML 잠금 해제 실패: {ex.Message}");
            }

            if (xmlPath is not null)
            {
                try
                {
                    File.Delete(xmlPath);
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("TaskSchedulerProvider", $"임시 XML 삭제 실패: {ex.Message}");
                }
            }

            // Runs even when xmlPath was never created; with a null workDir the temp-file path was
            // used instead of a folder.
            Security.ProtectedWorkDir.Delete(workDir);
        }
    }

    /// <summary>
    /// Failure is logged and turned into null so the caller can continue with a plain temp file.
    /// </summary>
    internal static string? TryCreateProtectedWorkDir()
    {
        try
        {
            return Security.ProtectedWorkDir.Create(TaskWorkDirPrefix);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("TaskSchedulerProvider",
                $"보호 작업 폴더 생성 실패 — %TEMP% 에 잠근 파일로 진행: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>작업 XML을 UTF-16LE+BOM 으로 쓰고 *쓴 뒤 잠근다*.
    /// 그 핸들을 닫기 전까지 아무도 — 그 자신도 — 덮어쓸 수 없으므로 /Create 가 읽는 바이트는
    /// 바로 이 내용뿐이다.</summary>
    internal static FileStream WriteLockedTaskXml(string path, string xml)
    {
        // BOM plus little-endian UTF-16 bytes, matching the encoding="UTF-16" declaration emitted
        // by BuildTaskXmlCore.
        byte[] bytes = new UnicodeEncoding(bigEndian: false, byteOrderMark: true).GetPreamble()
                 .Concat(new UnicodeEncoding(bigEndian: false, byteOrderMark: false).GetBytes(xml)).ToArray();
        // CreateNew fails if a file already exists at the path, so the write never lands in a file
        // someone prepared beforehand.
        using (var writer = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            writer.Write(bytes);
        }

        // Reopened for reading with FileShare.Read: other readers such as schtasks are allowed,
        // writers are not, from here until the stream is disposed.
        var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // The buffer is one byte longer than expected so that a file which grew after writing
            // is detected: reading bytes.Length+1 bytes makes n differ from bytes.Length.
            byte[] onDisk = new byte[bytes.Length + 1];
            int n = 0, r;
            while (n < onDisk.Length && (r = locked.Read(onDisk, n, onDisk.Length - n)) > 0)
            {
                n += r;
            }

            // Verifies that the bytes now held under the lock are exactly what was written,
            // closing the gap between the writer's close and this reopen.
            if (n != bytes.Length || !onDisk.AsSpan(0, n).SequenceEqual(bytes))
            {
                throw new IOException($"task XML changed between write and lock: {path}");
            }

            // Rewound so the caller receives the stream as if freshly opened.
            locked.Position = 0;
            return locked;
        }
        catch
        {
            // On verification or read failure the lock is released before rethrowing, so the
            // caller never receives a stream to dispose.
            locked.Dispose();
            throw;
        }
    }

    /// <summary>등록 없이 순수하게 만들기만 한다 — 테스트·점검용</summary>
    public string BuildTaskXml(string? executablePath = null) =>
        BuildTaskXmlCore(executablePath ?? ExecutablePath ?? Environment.ProcessPath ?? "");

    /// <summary>스케줄러의 실제 XML Schema 로 만든다 — 트리거 종류는 XML 에서도 구분된다.
    /// EveryNMinutes 는 TimeTrigger + Repetition, 매일·매주·매월은 자기 달력 요소, 나머지는 LogonTrigger 를 갖는다</summary>
    private string BuildTaskXmlCore(string exe)
    {
        // SecurityElement.Escape replaces the five XML special characters and returns null only
        // for null input, which becomes an empty string here.
        static string Esc(string? s) => System.Security.SecurityElement.Escape(s) ?? "";

        // Falls back to the account name when the identity has no SID; the same value is used for
        // the principal and the logon trigger.
        string sid = WindowsIdentity.GetCurrent().User?.Value
            ?? WindowsIdentity.GetCurrent().Name;
        var sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
        sb.AppendLine("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
        sb.AppendLine("  <RegistrationInfo>");
        // Carries SettingsVersion so a later /Query /XML can tell whether the task was registered
        // with these settings.
        sb.AppendLine(CultureInfo.InvariantCulture, $"    <Source>{Esc(SettingsVersion)}</Source>");
        sb.AppendLine("  </RegistrationInfo>");
        sb.AppendLine("  <Principals>");
        sb.AppendLine("    <Principal id=\"Author\">");
        sb.AppendLine(CultureInfo.InvariantCulture, $"      <UserId>{Esc(sid)}</UserId>");
        sb.AppendLine("      <LogonType>InteractiveToken</LogonType>");
        sb.AppendLine(CultureInfo.InvariantCulture, $"      <RunLevel>{(RunAsHighest ? "HighestAvailable" : "LeastPrivilege")}</RunLevel>");
        sb.AppendLine("    </Principal>");
        sb.AppendLine("  </Principals>");
        sb.AppendLine("  <Settings>");
        // Both battery flags are the inverse of AllowOnBatteries: true there writes false here, so
        // the task neither refuses to start nor stops on battery.
        sb.AppendLine(CultureInfo.InvariantCulture, $"    <DisallowStartIfOnBatteries>{(AllowOnBatteries ? "false" : "true")}</DisallowStartIfOnBatteries>");
        sb.AppendLine(CultureInfo.InvariantCulture, $"    <StopIfGoingOnBatteries>{(AllowOnBatteries ? "false" : "true")}</StopIfGoingOnBatteries>");
        // IgnoreNew means a trigger firing while an instance is still running does not start a
        // second one.
        sb.AppendLine("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
        sb.AppendLine(CultureInfo.InvariantCulture, $"    <Priority>{Priority}</Priority>");
        if (NoExecutionTimeLimit)
        {
            // PT0S disables the scheduler's run-time limit; when NoExecutionTimeLimit is false the
            // element is omitted and the scheduler default applies.
            sb.AppendLine("    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>");
        }

        sb.AppendLine("    <IdleSettings>");
        sb.AppendLine("      <StopOnIdleEnd>false</StopOnIdleEnd>");
        sb.AppendLine("      <RestartOnIdle>false</RestartOnIdle>");
        sb.AppendLine("    </IdleSettings>");
        sb.AppendLine("  </Settings>");
        sb.AppendLine("  <Triggers>");
        // The escape function is passed along so the logon trigger's UserId is escaped the same
        // way as the principal.
        AppendTrigger(sb, sid, Esc);
        sb.AppendLine("  </Triggers>");
        sb.AppendLine("  <Actions Context=\"Author\">");
        sb.AppendLine("    <Exec>");
        sb.AppendLine(CultureInfo.InvariantCulture, $"      <Command>{Esc(exe)}</Command>");
        // Arguments are written only when non-blank, so TryParseAction later reports null for a
        // task registered without them.
        if (!string.IsNullOrWhiteSpace(Arguments))
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"      <Arguments>{Esc(Arguments)}</Arguments>");
        }

        sb.AppendLine("    </Exec>");
        sb.AppendLine("  </Actions>");
        sb.AppendLine("</Task>");
        return sb.ToString();
    }

    private void AppendTrigger(StringBuilder sb, string sid, Func<string, string> Esc)
    {
        // 스케줄러 스키마는 StartBoundary 를 필수로 본다.
        // 시작 경계는 항상 어제의 같은 시각으로 잡아 과거에 오게 한다.
        static string At(TimeSpan tod)
        {
            DateTime d = DateTime.Today.Add(tod);
            d = d.AddDays(-1);

            return d.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        switch (TriggerKind)
        {
            case TaskTriggerKind.EveryNMinutes:
                sb.AppendLine("    <TimeTrigger>");
                // Repetition runs without a duration limit from yesterday's midnight, so the
                // interval pattern is already active; RepeatMinutes 0 or negative becomes PT1M.
                sb.AppendLine(CultureInfo.InvariantCulture, $"      <StartBoundary>{At(TimeSpan.Zero)}</StartBoundary>");
                sb.AppendLine("      <Enabled>true</Enabled>");
                sb.AppendLine("      <Repetition>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"        <Interval>PT{Math.Max(1, RepeatMinutes)}M</Interval>");
                sb.AppendLine("        <StopAtDurationEnd>false</StopAtDurationEnd>");
                sb.AppendLine("      </Repetition>");
                sb.AppendLine("    </TimeTrigger>");
                break;
            case TaskTriggerKind.Daily:
                sb.AppendLine("    <CalendarTrigger>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"      <StartBoundary>{At(TimeOfDay)}</StartBoundary>");
                sb.AppendLine("      <Enabled>true</Enabled>");
                sb.AppendLine("      <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>");
                sb.AppendLine("    </CalendarTrigger>");
                break;
            case TaskTriggerKind.Weekly:
                sb.AppendLine("    <CalendarTrigger>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"      <StartBoundary>{At(TimeOfDay)}</StartBoundary>");
                sb.AppendLine("      <Enabled>true</Enabled>");
                sb.AppendLine("      <ScheduleByWeek>");
                sb.AppendLine("        <WeeksInterval>1</WeeksInterval>");
                // Repeats on the weekday of registration, using the DayOfWeek name (e.g. Tuesday)
                // as the schema element name.
                sb.AppendLine(CultureInfo.InvariantCulture, $"        <DaysOfWeek><{DateTime.Today.DayOfWeek}/></DaysOfWeek>");
                sb.AppendLine("      </ScheduleByWeek>");
                sb.AppendLine("    </CalendarTrigger>");
                break;
            case TaskTriggerKind.Monthly:
                sb.AppendLine("    <CalendarTrigger>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"      <StartBoundary>{At(TimeOfDay)}</StartBoundary>");
                sb.AppendLine("      <Enabled>true</Enabled>");
                sb.AppendLine("      <ScheduleByMonth>");
                // Monthly tasks fire on day 1 of every listed month at TimeOfDay, regardless of
                // the registration date.
                sb.AppendLine("        <DaysOfMonth><Day>1</Day></DaysOfMonth>");
                sb.AppendLine("        <Months><January/><February/><March/><April/><May/><June/><July/><August/><September/><October/><November/><December/></Months>");
                sb.AppendLine("      </ScheduleByMonth>");
                sb.AppendLine("    </CalendarTrigger>");
                break;
            // Every other TriggerKind value, including the default, becomes a logon trigger for
            // the current user.
            default:
                sb.AppendLine("    <LogonTrigger>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"      <UserId>{Esc(sid)}</UserId>");
                sb.AppendLine("      <Enabled>true</Enabled>");
                sb.AppendLine("    </LogonTrigger>");
                break;
        }
    }

    /// <summary>
    /// Tri-state: null when the query fails (task missing or schtasks error), otherwise whether the
    /// marker appears anywhere in the XML by ordinal substring match.
    /// </summary>
    public bool? HasCurrentSettings()
    {
        SchTasksResult result = RunSchTasks($"/Query /TN \"{TaskName}\" /XML");
        if (!result.Success)
        {
            return null;
        }

        return result.StdOut.Contains(SettingsVersion, StringComparison.Ordinal);
    }

    public bool TryGetRegisteredAction(out string? command, out string? arguments)
    {
        command = null;
        arguments = null;

        // Queries the live registration rather than the properties, so the result reflects what
        // the scheduler actually stores.
        SchTasksResult result = RunSchTasks($"/Query /TN \"{TaskName}\" /XML");
        if (!result.Success || string.IsNullOrWhiteSpace(result.StdOut))
        {
            return false;
        }

        return TryParseAction(result.StdOut, out command, out arguments);
    }

    public bool TryGetRegisteredXml(out string xml)
    {
        SchTasksResult result = RunSchTasks($"/Query /TN \"{TaskName}\" /XML");
        // On failure xml is set to an empty string rather than left null, so callers can use it
        // without a null check.
        xml = result.Success ? result.StdOut : "";
        return result.Success && !string.IsNullOrWhiteSpace(xml);
    }

    /// <summary>작업 XML의 Principal/RunLevel을 읽어 Highest 실행 여부를 판단한다.
    /// 설정 버전만으로 통과시키면 옛 표준 권한 작업을 관리자 권한으로 써도 재시작하지 않는다.</summary>
    public static bool? TryParseRunsHighest(string taskXml)
    {
        try
        {
            // Leading BOM and whitespace are stripped first, because the declaration check below
            // only matches at position 0.
            var text = taskXml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (text.StartsWith("<?xml", StringComparison.Ordinal))
            {
                var end = text.IndexOf("?>", StringComparison.Ordinal);
                if (end > 0)
                {
                    // Drops the declaration so that only the element tree is handed to
                    // XDocument.Parse.
                    text = text[(end + 2)..];
                }
            }

            foreach (var element in System.Xml.Linq.XDocument.Parse(text).Descendants())
            {
                // Matches by local name, so the task namespace does not matter; the first RunLevel
                // found decides.
                if (element.Name.LocalName == "RunLevel")
                {
                    // Example: "HighestAvailable" returns true, "LeastPrivilege" returns false; a
                    // document without RunLevel falls through to false.
                    return string.Equals(element.Value.Trim(), "HighestAvailable", StringComparison.OrdinalIgnoreCase);
                }
            }

            return false;
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException or ArgumentException)
        {
            DiagLog.Warn("TaskSchedulerProvider", $"작업 XML 해석 실패(RunLevel): {ex.GetType().Name}: {ex.Message}");
            // Null (rather than false) lets callers tell an unreadable document from a task that
            // is not elevated.
            return null;
        }
    }

    public static bool TryParseAction(string taskXml, out string? command, out string? arguments)
    {
        command = null;
        arguments = null;
        try
        {
            var text = taskXml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (text.StartsWith("<?xml", StringComparison.Ordinal))
            {
                var end = text.IndexOf("?>", StringComparison.Ordinal);
                if (end > 0)
                {
                    text = text[(end + 2)..];
                }
            }

            var doc = System.Xml.Linq.XDocument.Parse(text);
            System.Xml.Linq.XElement? exec = null;
            foreach (var element in doc.Descendants())
            {
                // Only the first Exec action is examined; any later actions are ignored.
                if (element.Name.LocalName == "Exec")
                {
                    exec = element;
                    break;
                }
            }

            if (exec is null)
            {
                return false;
            }

            string? rawCommand = null;
            string? rawArgs = null;
            foreach (var child in exec.Elements())
            {
                if (child.Name.LocalName == "Command")
                {
                    // If Command appears more than once, the last one wins because the loop keeps
                    // overwriting.
                    rawCommand = child.Value;
                }
                else if (child.Name.LocalName == "Arguments")
                {
                    rawArgs = child.Value;
                }
            }

            // Surrounding whitespace and quotes are removed: "\"C:\a b\x.exe\"" becomes C:\a
            // b\x.exe, and an empty result counts as no action.
            rawCommand = rawCommand?.Trim().Trim('"').Trim();
            if (string.IsNullOrEmpty(rawCommand))
            {
                return false;
            }

            command = rawCommand;
            // Blank arguments map to null, matching how BuildTaskXmlCore omits the element.
            arguments = string.IsNullOrWhiteSpace(rawArgs) ? null : rawArgs.Trim();
            return true;
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException or ArgumentException)
        {
            DiagLog.Warn("TaskSchedulerProvider", $"작업 XML 해석 실패: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>이미 없는 경우도 목표 상태(비활성)가 맞으니 성공으로 본다.</summary>
    public bool Disable()
    {
        SchTasksResult result = RunSchTasks($"/Delete /TN \"{TaskName}\" /F");

        // A timeout yields exit code -1, so it is never treated as success here.
        bool success = result.Success || result.ExitCode == 1;

        if (!success)
        {
            DiagLog.Error("TaskSchedulerProvider", $"작업 해제 실패 ({TaskName}) exit={result.ExitCode}: {result.StdErr.Trim()}");
        }

        return success;
    }

    /// <summary>schtasks 가 멈춰도 영원히 기다리지 않게 유한 시간을 둔다.
    /// 시간이 넘으면 Kill 하고, 더 넉넉한 배수로 한 번 더 기다린다.
    /// 재시도도 시간을 넘기면 결과 미확정으로 실패 처리한다</summary>
    private SchTasksResult RunSchTasks(string arguments)
    {
        // First attempt uses TimeoutMs; only a timeout, not a non-zero exit, leads to the retry.
        SchTasksResult result = RunSchTasksOnce(arguments, TimeoutMs);
        if (!result.TimedOut)
        {
            return result;
        }

        DiagLog.Warn("TaskSchedulerProvider",
            $"schtasks 타임아웃({TimeoutMs}ms) — {TimeoutMs * TimeoutRetryFactor}ms 로 1회 재시도: {arguments}");
        SchTasksResult retried = RunSchTasksOnce(arguments, TimeoutMs * TimeoutRetryFactor);
        if (retried.TimedOut)
        {
            DiagLog.Error("TaskSchedulerProvider", $"schtasks 재시도도 타임아웃 — 결과 미확정으로 실패 처리: {arguments}");
        }

        // After a second timeout, the retried result still has Success false, so callers see a
        // plain failure.
        return retried;
    }

    /// <summary>schtasks.exe는 이 PC의 OEM 코드페이지(예: 949)로 출력한다. 기본값(UTF-8)으로 읽으면
    /// 한글이 깨지고 오류 메시지를 실어 나르는 StdErr도 바로 그 경로라 실패가 실패로 보이지 않는다</summary>
    internal static Encoding ConsoleOutputEncoding => _consoleOutputEncoding.Value;

    /// <summary>
    /// Lazy so the provider registration and the OEM lookup run at most once per process.
    /// </summary>
    private static readonly Lazy<Encoding> _consoleOutputEncoding = new(() =>
    {
        try
        {
            // On .NET Core the legacy code pages are available only after this provider is
            // registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int cp = (int)GetOEMCP();
            // Code page 0 (no answer) and 65001 (already UTF-8) both use UTF-8; e.g. 949 selects
            // that code page.
            return cp is 0 or 65001 ? Encoding.UTF8 : Encoding.GetEncoding(cp);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("TaskSchedulerProvider", $"OEM 인코딩 확인 실패 — UTF-8 사용: {ex.Message}");
            return Encoding.UTF8;
        }
    });

    private SchTasksResult RunSchTasksOnce(string arguments, int timeoutMs)
    {
        var psi = new ProcessStartInfo
        {
            FileName = DorraTra.Core.Process.SystemExecutable.Resolve(SchTasksExe, DefaultSchTasksExe),
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = ConsoleOutputEncoding,
            StandardErrorEncoding = ConsoleOutputEncoding,
        };

        try
        {
            using var process = Process.Start(psi);
            if (process == null)
            {
                return new SchTasksResult(false, -1, "", "schtasks.exe 시작 실패");
            }

            // Both streams are drained on background tasks before waiting, so a full pipe buffer
            // cannot block the child and cause a false timeout.
            Task<string> stdoutTask = Task.Run(process.StandardOutput.ReadToEnd);
            Task<string> stderrTask = Task.Run(process.StandardError.ReadToEnd);

            if (!process.WaitForExit(timeoutMs))
            {
                try
                {
                    // Killing the process closes its pipes, which lets the pending ReadToEnd calls
                    // finish before the partial output is collected.
                    process.Kill(entireProcessTree: true);
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("TaskSchedulerProvider", $"schtasks Kill 실패: {ex.Message}");
                    DiagLog.Warn("TaskSchedulerProvider", $"schtasks Kill 실패: {ex.GetType().Name}: {ex.Message}");
                }

                return new SchTasksResult(false, -1, SafeAwait(stdoutTask), SafeAwait(stderrTask) + " [timeout]", TimedOut: true);
            }

            // Success means exit code 0; the exit code itself is kept for callers such as Disable
            // that treat other codes specially.
            return new SchTasksResult(process.ExitCode == 0, process.ExitCode, SafeAwait(stdoutTask), SafeAwait(stderrTask));
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Start failures such as a missing executable become a failed result instead of an
            // exception, so every caller only inspects the result.
            return new SchTasksResult(false, -1, "", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return new SchTasksResult(false, -1, "", ex.Message);
        }
    }

    /// <summary>
    /// Blocks on a reader task; a read failure is logged and becomes an empty string, so one broken
    /// stream does not lose the exit code.
    /// </summary>
    private static string SafeAwait(Task<string> t)
    {
        try
        {
            return t.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn("TaskSchedulerProvider.SafeAwait", ex.Message ?? "");
            return string.Empty;
        }
    }
}

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using DorraTra.Core.Process;

namespace DorraTra.Platform.Instance
{
    /// <summary>
    /// 프로세스가 자기 자신을 재시작할 때 쓰는 공용 스케줄러.
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// <b>(a) detached powershell</b> — 부모의 종료를 <c>Wait-Process</c> 로 기다린 뒤 새 인스턴스를 띄운다. 기본 경로.
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// <b>(b) <c>--wait-pid &lt;pid&gt;</c></b> — 같은 실행 파일을 원래 인수 뒤에 <c>--wait-pid &lt;pid&gt;</c> 를 붙여 바로 띄운다.
    /// 이 인수를 처리해 부모 종료를 기다리는 것은 앱의 몫이다(<c>appHandlesWaitPid = true</c>).
    /// </description>
    /// </item>
    /// </list>
    /// <para>
    /// 스케줄은 fire-and-forget(<see cref="Process.Start()"/> 만 하고 <c>WaitForExit</c> 하지 않음).
    /// 실패는 예외 대신 false 로 돌려주고, 예외는 onError 콜백으로 넘긴다.
    /// </para>
    /// </summary>
    public static class SelfRestart
    {
        /// <summary>부모 종료 대기 상한(초).</summary>
        public const int DefaultWaitSeconds = 40;

        /// <summary>
        /// 경로 (a): detached powershell — 현재 프로세스의 종료를 <paramref name="waitSeconds"/> 까지 기다린 뒤
        /// <paramref name="arguments"/> 를 그대로 얹어 <paramref name="executablePath"/> 를 띄운다.
        /// 스케줄만 하고 돌아온다(부모 쪽 WaitForExit 하지 않음). 실패하면 false (+ <paramref name="onError"/> 에 예외).
        /// </summary>
        public static bool TrySchedule(
            string? executablePath = null,
            string? arguments = null,
            int waitSeconds = DefaultWaitSeconds,
            Action<Exception>? onError = null)
        {
            try
            {
                string? exe = executablePath ?? Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe))
                    throw new InvalidOperationException(
                        "Environment.ProcessPath 가 비어 있어 재시작 대상을 알 수 없습니다.");

                // The current PID is baked into the script, so the child waits for this process
                // specifically to exit.
                string script = BuildPowerShellCommand(exe, arguments, waitSeconds, Environment.ProcessId);
                // CreateNoWindow only takes effect when UseShellExecute is false.
                var psi = new ProcessStartInfo(PowerShellPath(), script)
                {
                    UseShellExecute = false,
                    CreateNoWindow  = true,
                };
                // Process.Start returning null is turned into an exception so it reaches onError
                // like every other failure.
                if (Process.Start(psi) == null)
                    throw new InvalidOperationException("powershell.exe 를 시작하지 못했습니다 (Process.Start 가 null).");
                return true;
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// 경로 (b): 같은 실행 파일을 원래 인수 뒤에 <c>--wait-pid &lt;현재 PID&gt;</c> 를 붙여 띄운다.
        /// 실패하면 false (+ <paramref name="onError"/> 에 예외).
        /// </summary>
        public static bool TryScheduleWithWaitPid(
            string? executablePath = null,
            string? arguments = null,
            Action<Exception>? onError = null)
        {
            try
            {
                string? exe = executablePath ?? Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe))
                    throw new InvalidOperationException(
                        "Environment.ProcessPath 가 비어 있어 재시작 대상을 알 수 없습니다.");
                string waitPidArgs = BuildWaitPidArguments(arguments, Environment.ProcessId);

                var psi = new ProcessStartInfo(exe, waitPidArgs)
                {
                    UseShellExecute  = false,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                };
                Process? proc = Process.Start(psi);
                if (proc == null)
                    throw new InvalidOperationException("재시작 프로세스를 시작하지 못했습니다 (Process.Start 가 null).");
                // Disposing only releases this process's handle to the child. The restarted
                // instance keeps running.
                proc.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// (a) → (b) 폴백 루틴.
        /// (a) 를 먼저 시도하고, 실패하면 그 예외를 <paramref name="onError"/> 로 넘긴 뒤
        /// <paramref name="appHandlesWaitPid"/> 일 때만 (b) 를 시도한다.
        /// <para>(b) 의 예외도 <paramref name="onError"/> 로 넘긴다.</para>
        /// </summary>
        public static bool TryScheduleWithFallback(
            bool appHandlesWaitPid,
            string? executablePath = null,
            string? arguments = null,
            int waitSeconds = DefaultWaitSeconds,
            Action<Exception>? onError = null)
        {
            Exception? first = null;
            // The (a) failure is captured locally instead of forwarding onError directly. This
            // reports it exactly once, before any (b) attempt.
            if (TrySchedule(executablePath, arguments, waitSeconds, ex => first = ex))
                return true;

            if (first != null) onError?.Invoke(first);

            // Without app support for --wait-pid, the new instance would start while this one
            // still runs. In that case there is no fallback.
            if (!appHandlesWaitPid)
                return false;
            return TryScheduleWithWaitPid(executablePath, arguments, onError);
        }

        /// <summary>
        /// --wait-pid 인수 (b) 전용 빌더. <paramref name="arguments"/> 는 원래 인수 그대로 앞에, "--wait-pid &lt;pid&gt;" 를 뒤에 붙인다.
        /// 인수가 비었으면 --wait-pid 만.
        /// </summary>
        public static string BuildWaitPidArguments(string? arguments, int parentPid)
        {
            string waitPidArg = "--wait-pid " + parentPid.ToString(CultureInfo.InvariantCulture);
            // Trailing whitespace is trimmed so exactly one space separates the parts. Example:
            // "a.txt  " with PID 1234 gives "a.txt --wait-pid 1234".
            return string.IsNullOrWhiteSpace(arguments)
                ? waitPidArg
                : arguments!.TrimEnd() + " " + waitPidArg;
        }

        /// <summary>
        /// (a) 경로의 powershell 인수 문자열.
        /// <paramref name="parentPid"/> 의 종료를 <paramref name="waitSeconds"/> 까지 기다린 뒤 새 인스턴스를 띄우는 스크립트를 싣는다.
        /// <paramref name="arguments"/> 는 PowerShell 쪽 따옴표 이스케이프만 치르고 그대로 얹는다.
        /// </summary>
        public static string BuildPowerShellCommand(
            string exePath, string? arguments, int waitSeconds, int parentPid)
        {
            string script = BuildPowerShellScript(exePath, arguments, waitSeconds, parentPid);
            // -WindowStyle Hidden 은 부모 화면에 PowerShell 창을 띄우지 않기 위함.
            // -EncodedCommand (base64) 로 돌리는 이유는 인수에 경로·공백·따옴표가 섞여 있기 때문이다.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded;
        }

        /// <summary>(a) 경로의 PowerShell 본문(인코딩 전 스크립트).</summary>
        public static string BuildPowerShellScript(
            string exePath, string? arguments, int waitSeconds, int parentPid)
        {
            // The timeout is clamped to at least 1 second. Zero or negative values become 1.
            int w = Math.Max(1, waitSeconds);
            // Start-Process 측 경로와 인수는 단일 따옴표 문자열로 싣는다(QuoteEscape 참고).
            string exeQuoted = QuoteEscape(exePath);
            string startCmd = "Start-Process -FilePath '" + exeQuoted + "'";
            if (!string.IsNullOrWhiteSpace(arguments))
            {
                // Inside PowerShell single quotes, '' is a literal quote, so it's becomes 'it''s'.
                // All arguments are passed as one string to -ArgumentList.
                string argsQuoted = QuoteEscape(arguments!);
                startCmd += " -ArgumentList '" + argsQuoted + "'";
            }
            // SilentlyContinue keeps an already-exited PID or an expired timeout from stopping the
            // script. Start-Process runs in both cases, so after the timeout a restart can overlap
            // a parent that is still alive.
            return $"Wait-Process -Id {parentPid} -Timeout {w} -ErrorAction SilentlyContinue; {startCmd}";
        }

        /// <summary>
        /// PowerShell 은 ' 와 ‘ ’ ‚ ‛ 를 모두 단일 따옴표로 읽으므로 각각 두 번 써서 글자 그대로 남긴다(O’Brien → O’’Brien).
        /// </summary>
        private static string QuoteEscape(string s) => s.Replace("'", "''")
            .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
            .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");

        /// <summary>powershell.exe 의 경로(SystemExecutable 이 정한다).</summary>
        private static string PowerShellPath() => SystemExecutable.PowerShell;
    }
}

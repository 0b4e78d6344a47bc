using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security
{
    /// <summary>
    /// 현재 프로세스의 권한 조회 + <c>runas</c> 재실행을 위한 단순 유틸.
    /// </summary>
    public static class ProcessElevation
    {
        /// <summary>프로세스가 관리자 권한으로 실행 중이면 true.</summary>
        public static bool IsElevated
        {
            get
            {
                try
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("ProcessElevation.IsElevated", ex.GetType().Name + ": " + ex.Message);
                    // Failure to read the token is reported as not elevated; IsElevatedOrUnknown
                    // is the variant that leans the other way.
                    return false;
                }
            }
        }

        /// <summary>
        /// 관리자 권한이면 true. 판정을 못 하면 관리자로 간주해 true 를 돌려준다.
        /// <para>
        /// 재실행 가능 여부를 물을 때의 기준이다. 권한을 확인하지 못했다는 이유만으로
        /// 재실행을 권하지 않도록 한다.
        /// </para>
        /// </summary>
        public static bool IsElevatedOrUnknown
        {
            get
            {
                try
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("ProcessElevation.IsElevatedOrUnknown",
                        "판정 실패 — 관리자로 간주: " + ex.GetType().Name + ": " + ex.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// 현재 실행 파일을 관리자 권한으로 재실행. UAC에서 취소하면 <see cref="ElevationLaunchResult.Declined"/>.
        /// </summary>
        public static ElevationLaunchResult TryRelaunchAsAdmin(string[]? args, bool passParentPid = false)
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                return ElevationLaunchResult.Failed;
            }

            // Existing --wait-pid pairs are removed before this process's PID is appended, so
            // repeated relaunches carry exactly one pair.
            var argv = passParentPid
                ? StripWaitPidArgs(args ?? Array.Empty<string>()).Concat(new[] { WaitPidArg, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) }).ToArray()
                : args;

            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = JoinArgs(argv),
            };

            try
            {
                // With UseShellExecute Process.Start may return null; success is judged only by
                // the absence of an exception, and the handle is disposed at once because the
                // child is not tracked.
                using var p = Process.Start(startInfo);
                return ElevationLaunchResult.Started;
            }
            catch (System.ComponentModel.Win32Exception wex)
            {
                DiagLog.Warn("ProcessElevation.TryRelaunchAsAdmin",
                    $"Win32: {wex.NativeErrorCode} {wex.Message}");
                // Only a UAC cancel maps to Declined; every other Win32 error is Failed.
                return ClassifyStartError(wex.NativeErrorCode);
            }
            catch (InvalidOperationException ioex)
            {
                DiagLog.Warn("ProcessElevation.TryRelaunchAsAdmin", ioex.Message ?? "");
                return ElevationLaunchResult.Failed;
            }
        }

        /// <summary>Win32 시작 오류 코드를 결과로 옮긴다(순수 함수 — 단위 시험용).</summary>
        public static ElevationLaunchResult ClassifyStartError(int nativeErrorCode)
        {
            // ERROR_CANCELLED — 사용자가 UAC에서 거부함
            if (nativeErrorCode == 1223)
            {
                return ElevationLaunchResult.Declined;
            }

            return ElevationLaunchResult.Failed;
        }

        /// <summary>재실행하지만 기존 선택한 인자는 그대로.</summary>
        public static bool RelaunchAsAdmin(string[]? args)
        {
            return RelaunchAsAdmin(args, passParentPid: false);
        }

        /// <summary>runas 재실행. passParentPid=true 면 이 프로세스 PID를 <c>--wait-pid</c>로 넘겨
        /// 자식 쪽에서 이 프로세스가 끝날 때까지 기다리게 한다(1인스턴스 락이 그동안 자식을 막음).</summary>
        public static bool RelaunchAsAdmin(string[]? args, bool passParentPid)
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                DiagLog.Info("ProcessElevation.RelaunchAsAdmin", "Environment.ProcessPath 가 null — 재실행 불가.");
                return false;
            }

            var argv = passParentPid
                ? StripWaitPidArgs(args ?? Array.Empty<string>()).Concat(new[] { WaitPidArg, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) }).ToArray()
                : args;

            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = JoinArgs(argv),
            };

            try
            {
                using var p = Process.Start(startInfo);
                return true;
            }
            catch (System.ComponentModel.Win32Exception wex)
            {
                DiagLog.Warn("ProcessElevation.RelaunchAsAdmin",
                    $"Win32: {wex.NativeErrorCode} {wex.Message}");
                return false;
            }
            catch (InvalidOperationException ioex)
            {
                DiagLog.Warn("ProcessElevation.RelaunchAsAdmin", ioex.Message ?? "");
                return false;
            }
        }

        private static string JoinArgs(string[]? args)
        {
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }

            return Shell.ShortcutCreator.JoinArguments(args);
        }

        /// <summary>재실행한 쪽이 붙이는 부모 PID 인자.</summary>
        public const string WaitPidArg = "--wait-pid";

        /// <summary>
        /// <paramref name="args"/>에서 <see cref="WaitPidArg"/>와 그 수치 인자를 뺀 배열을 돌려준다.
        /// 기다릴 대상이 이미 없는 자식이 이 인자를 계속 가지고 다니면, 그 자식이 또 재실행할
        /// 때 같은 인자를 보태어 명령줄이 불어난다.
        /// </summary>
        public static string[] StripWaitPidArgs(string[] args)
        {
            ArgumentNullException.ThrowIfNull(args);
            var kept = new System.Collections.Generic.List<string>(args.Length);
            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], WaitPidArg, StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the value after the flag without checking it is numeric, so a trailing
                    // flag with nothing after it is simply dropped.
                    i++; // PID 수치 인자는 그 자리에서 함께 건너뛴다
                    continue;
                }
                kept.Add(args[i]);
            }
            return kept.ToArray();
        }

        /// <summary>
        /// args에 <see cref="WaitPidArg"/>가 있으면 그 프로세스가 끝날 때까지 최대 <paramref name="max"/> 기다린다.
        /// 주 프로세스가 재실행(runas)한 직후 — 부모 프로세스가 곧 끝나려는데 자식이 먼저 나가면 락을
        /// 풀리기 전 상태에서 잡으려다 중복 인스턴스가 생긴다. 인자가 없으면 즉시 true.
        /// </summary>
        public static bool WaitForParentIfRequested(string[]? args, TimeSpan max)
        {
            if (args == null) return true;
            int i = Array.FindIndex(args, a => string.Equals(a, WaitPidArg, StringComparison.OrdinalIgnoreCase));
            // A trailing --wait-pid with no value after it is treated as no request.
            if (i < 0 || i + 1 >= args.Length) return true;
            // An unparsable, non-positive or own PID is ignored rather than waited on, so a bad
            // argument never blocks startup.
            if (!int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parentId)
                || parentId <= 0
                || parentId == Environment.ProcessId)
            {
                return true;
            }

            try
            {
                using var parent = Process.GetProcessById(parentId);
                if (!IsPlausibleParent(parent))
                {
                    // PID 가 이미 다른 프로세스에게 배정됐더라도 최대 대기 시한 뒤에는
                    // 풀리지만 — 엉뚱한 프로세스가 끝날 때까지 붙잡히지 않도록 여기에서 끊는다.
                    DiagLog.Info("ProcessElevation.WaitForParent", $"pid {parentId} 는 부모가 아님(이름·시작 시각 불일치, PID 재사용) — 기다리지 않음");
                    return true;
                }

                // TotalMilliseconds is clamped into 0..int.MaxValue so a negative or huge TimeSpan
                // cannot overflow the int cast; a zero max only checks whether the parent has
                // already exited.
                if (parent.WaitForExit((int)Math.Clamp(max.TotalMilliseconds, 0, int.MaxValue)))
                {
                    return true;
                }

                DiagLog.Info("ProcessElevation.WaitForParent", $"pid {parentId} 가 {max.TotalSeconds:F0}초 안에 끝나지 않음 — 그대로 진행");
                return false;
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that PID, which here
                // means the parent has already exited.
                return true; // 이미 종료됨
            }
            catch (Exception ex)
            {
                DiagLog.Warn("ProcessElevation.WaitForParent", $"pid {parentId}: {ex.GetType().Name}: {ex.Message}");
                // Any other failure proceeds without waiting rather than blocking startup.
                return true;
            }
        }

        /// <summary>
        /// 넘겨받은 PID 의 프로세스가 정말 이 프로세스의 부모인지 확인한다.
        /// <para>
        /// <c>--wait-pid</c> 의 값은 자식이 단정할 수 없는 입력이다. 값이 이미 다른 프로세스에
        /// 배정되었으면 재실행을 낀 기동이 엉뚱한 프로세스가 끝날 때까지 최대 대기 시간만큼
        /// 붙잡힐 수 있다. 이름이 다르면 기다리지 않고 바로 진행한다.
        /// </para>
        /// <para>
        /// 시작 시각을 읽지 못하면 이름만으로 판단한다 — 부모가 권한이 더 높아 읽지 못하는데
        /// 기다림까지 포기하면 중복 인스턴스를 막을 수 없다. 다만 시작 시각을 읽었는데 그 시각이
        /// 내 시작 시각보다 나중이면 부모가 될 수 없으니 기다리지 않는다(PID 가 재사용된 경우).
        /// </para>
        /// </summary>
        internal static bool IsPlausibleParent(Process candidate)
        {
            ArgumentNullException.ThrowIfNull(candidate);
            using var self = Process.GetCurrentProcess();
            return IsPlausibleParent(candidate, self.ProcessName, SafeStartTime(self));
        }

        /// <summary>
        /// 부모 판정. 이름은 <see cref="Process.ProcessName"/>(실행 파일명, 비교는 대소문자 무시)으로
        /// 비교한다 — <see cref="Environment.ProcessPath"/> 는 실행법에 따라 모양이 달라 비교하지 않는다.
        /// </summary>
        internal static bool IsPlausibleParent(Process candidate, string selfName, DateTime? selfStart)
        {
            string name;
            try { name = candidate.ProcessName; }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                DiagLog.Warn("ProcessElevation.IsPlausibleParent", "이름 못 읽음 — 부모로 간주: " + ex.Message);
                // An unreadable name is treated as a match so the wait is not skipped when the
                // parent cannot be inspected.
                return true;
            }
            if (!string.Equals(name, selfName, StringComparison.OrdinalIgnoreCase)) return false;

            var start = SafeStartTime(candidate);
            // A missing start time on either side skips this check, leaving the name match as the
            // only test.
            if (start.HasValue && selfStart.HasValue && start.Value > selfStart.Value)
            {
                return false; // 나보다 나중에 시작한 다른 프로세스(PID 재사용)
            }

            return true;
        }

        private static DateTime? SafeStartTime(Process p)
        {
            try { return p.StartTime; }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                DiagLog.Warn("ProcessElevation", $"시작 시각 못 읽음({p.Id}): {ex.Message}");
                return null;
            }
        }
    }
}

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security
{
    /// <summary>
    /// 프로세스와 창의 무결성 수준(UIPI) 조회.
    /// <para>
    /// Windows 는 무결성 수준이 낮은 프로세스가 수준이 더 높은 창에 <c>PostMessage</c>/<c>SendMessage</c>
    /// 하는 것을 막는다 — 보내기 전에 상대의 수준을 확인하는 데 쓴다.
    /// </para>
    /// </summary>
    public static class ProcessIntegrity
    {
        /// <summary>보안 식별자(SID) 하위 권한(Integrity Level) — 낮은 순으로 대략 다음과 같다.</summary>
        public const int Untrusted = 0x0000;
        public const int Low = 0x1000;
        public const int Medium = 0x2000;
        public const int MediumPlus = 0x2100;
        public const int High = 0x3000;
        public const int System = 0x4000;

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TOKEN_QUERY = 0x0008;
        private const int TokenIntegrityLevel = 25;
        private const int ERROR_ACCESS_DENIED = 5;

        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr info, int len, out int retLen);
        [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthorityCount(IntPtr sid);
        [DllImport("advapi32.dll")] private static extern IntPtr GetSidSubAuthority(IntPtr sid, uint index);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

        /// <summary>이 프로세스의 무결성 수준. null 은 조회 실패.</summary>
        private static int? _current;
        public static int? Current
        {
            get
            {
                // Only a successful lookup is cached, so a failed one is retried on the next read;
                // the field is not synchronised, but concurrent readers would only compute the
                // same value twice.
                if (_current != null) return _current;
                // The pseudo-handle from GetCurrentProcess needs no CloseHandle, which is why this
                // path skips the close done in TryGetForProcess.
                var l = TryGetFromProcessHandle(GetCurrentProcess(), out _);
                if (l != null) _current = l;
                return l;
            }
        }

        /// <summary>
        /// 이 프로세스가 그 상대에게 메시지를 보내지 못하는가(IL 기준).
        /// <para>
        /// 상대의 수준을 알면 우리보다 높은지로 판정한다. 알지 못하면, 열기가 접근 거부로
        /// 실패했고 우리가 <see cref="High"/> 미만일 때만 더 높다고 본다.
        /// </para>
        /// </summary>
        public static bool IsHigherThan(int ours, int? target, bool accessDenied)
        {
            if (target is int t)
                return t > ours;

            // When the target cannot be opened and we are already High or above, access denial is
            // not read as a higher level, so a send is still attempted.
            return accessDenied && ours < High;
        }

        /// <summary>창을 만든 프로세스의 무결성 수준. 판정하지 못한 이유까지 함께 돌려준다.</summary>
        public static int? TryGetForWindow(IntPtr hwnd, out int processId, out bool accessDenied)
        {
            processId = 0;
            accessDenied = false;
            if (hwnd == IntPtr.Zero) return null;
            uint pid;
            // A zero return or zero PID means the window handle was not valid, so accessDenied
            // stays false.
            if (GetWindowThreadProcessId(hwnd, out pid) == 0 || pid == 0) return null;
            processId = (int)pid;
            return TryGetForProcess(processId, out accessDenied);
        }

        /// <summary>프로세스의 무결성 수준. 권한이 더 높아 열 수 없으면 <paramref name="accessDenied"/>.</summary>
        public static int? TryGetForProcess(int processId, out bool accessDenied)
        {
            accessDenied = false;
            var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)processId);
            if (h == IntPtr.Zero)
            {
                // Only ERROR_ACCESS_DENIED sets accessDenied; other open failures, such as a
                // process that has exited, leave it false.
                accessDenied = Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED;
                return null;
            }

            try { return TryGetFromProcessHandle(h, out accessDenied); }
            finally { CloseHandle(h); }
        }

        private static int? TryGetFromProcessHandle(IntPtr process, out bool accessDenied)
        {
            accessDenied = false;
            IntPtr token;
            if (!OpenProcessToken(process, TOKEN_QUERY, out token))
            {
                accessDenied = Marshal.GetLastWin32Error() == ERROR_ACCESS_DENIED;
                return null;
            }

            IntPtr buf = IntPtr.Zero;
            try
            {
                int len;
                // The first call only asks for the buffer size; its expected failure is ignored
                // and a zero length ends the lookup.
                GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out len);
                if (len <= 0) return null;
                buf = Marshal.AllocHGlobal(len);
                int ret;
                if (!GetTokenInformation(token, TokenIntegrityLevel, buf, len, out ret))
                {
                    DiagLog.Warn("ProcessIntegrity",
                        "GetTokenInformation 실패: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    return null;
                }

                // TOKEN_MANDATORY_LABEL: 맨 앞에 SID(포인터)
                var sid = Marshal.ReadIntPtr(buf);
                var countPtr = GetSidSubAuthorityCount(sid);
                if (countPtr == IntPtr.Zero) return null;
                var count = Marshal.ReadByte(countPtr);
                if (count == 0) return null;
                // The integrity level is the SID's last sub-authority, e.g. count 1 gives index 0.
                var rid = GetSidSubAuthority(sid, (uint)(count - 1));
                return rid == IntPtr.Zero ? null : Marshal.ReadInt32(rid);
            }
            finally
            {
                if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                CloseHandle(token);
            }
        }

        /// <summary>사람이 읽을 수 있는 이름. 로그·진단 메시지용.</summary>
        public static string Describe(int? level) => level switch
        {
            null => "?",
            >= System => "System",
            >= High => "High",
            >= MediumPlus => "Medium+",
            >= Medium => "Medium",
            >= Low => "Low",
            _ => "Untrusted",
        };
    }
}

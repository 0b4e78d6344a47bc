using System.Runtime.InteropServices;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security;

/// <summary>
/// 관리자로 도는 프로세스에서 프로그램을 일반 권한으로 띄운다 — 데스크톱 셸(탐색기)의 토큰을 복제해
/// CreateProcessWithTokenW 로 시작한다.
/// </summary>
public static class UnelevatedLauncher
{
    /// <summary>일반 권한으로 시작했으면 true. 셸이 없거나 토큰을 얻지 못하면 false.</summary>
    /// <param name="hidden">true 면 창을 숨긴 채 시작한다.</param>
    public static bool TryStart(string file, string arguments, string? workingDirectory, bool hidden)
    {
        ArgumentException.ThrowIfNullOrEmpty(file);
        if (!OperatingSystem.IsWindows())
            return false;
        nint process = 0, shellToken = 0, primary = 0;
        try
        {
            var shell = GetShellWindow();
            if (shell == 0 || GetWindowThreadProcessId(shell, out var pid) == 0)
                return Fail("셸 창 없음");
            process = OpenProcess(0x0400, false, pid); // PROCESS_QUERY_INFORMATION
            if (process == 0 || !OpenProcessToken(process, 0x0002, out shellToken)) // TOKEN_DUPLICATE
                return Fail("셸 토큰 열기 실패 " + Marshal.GetLastWin32Error());
            // TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
            if (!DuplicateTokenEx(shellToken, 0x018B, 0, 2 /*SecurityImpersonation*/, 1 /*TokenPrimary*/, out primary))
                return Fail("토큰 복제 실패 " + Marshal.GetLastWin32Error());
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
            if (hidden)
            {
                si.dwFlags = 0x1;  // STARTF_USESHOWWINDOW
                si.wShowWindow = 0; // SW_HIDE
            }
            var commandLine = "\"" + file + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
            if (!CreateProcessWithTokenW(primary, 0, file, commandLine, 0x00000400 /*CREATE_UNICODE_ENVIRONMENT*/, 0,
                    workingDirectory, ref si, out var pi))
                return Fail("시작 실패 " + Marshal.GetLastWin32Error());
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return true;
        }
        finally
        {
            foreach (var h in new[] { primary, shellToken, process })
                if (h != 0) CloseHandle(h);
        }

        static bool Fail(string why)
        {
            DiagLog.Warn(nameof(UnelevatedLauncher), why);
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("user32.dll")]
    static extern nint GetShellWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int impersonation, int type, out nint newToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessWithTokenW(nint token, uint logonFlags, string application, string commandLine,
        uint creationFlags, nint environment, string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInfo);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);
}

using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using DorraTra.Core.Logging;

namespace DorraTra.Shared.Pipes;

/// <summary>
/// 상대의 신원을 확인하는 이름 있는 관 연결. 서버 PID 를 읽어 확인 함수가 믿지 않으면 끊는다.
/// 실패 코드: "not-running"(관 없음) · "busy"(모든 인스턴스 사용 중) · "untrusted-server" · "denied" · "io".
/// </summary>
public static class SecurePipe
{
    /// <summary>관에 연결하고 서버 PID 를 확인한다. 실패하면 null 과 <paramref name="errorCode"/>.</summary>
    /// <param name="allowImpersonation">false 면 서버는 이 쪽 신원을 확인만 할 수 있다(Identification).</param>
    /// <param name="quiet">true 면 실패를 로그에 남기지 않는다(떠 있는지 보기만 할 때).</param>
    /// <param name="retries">busy·io 실패 뒤 다시 해 볼 횟수.</param>
    public static NamedPipeClientStream? Connect(string pipeName, int timeoutMs, bool allowImpersonation,
        Func<uint, bool> serverVerifier, bool quiet, int retries, out string? errorCode, out uint serverPid)
    {
        ArgumentNullException.ThrowIfNull(serverVerifier);
        serverPid = 0;
        for (var attempt = 0; ; attempt++)
        {
            if (!Exists(pipeName))
            {
                errorCode = "not-running";
                break;
            }
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous,
                allowImpersonation ? TokenImpersonationLevel.Impersonation : TokenImpersonationLevel.Identification);
            try
            {
                pipe.Connect(timeoutMs);
                TryGetServerProcessId(pipe.SafePipeHandle, out serverPid);
                if (serverVerifier(serverPid))
                {
                    errorCode = null;
                    return pipe;
                }
                pipe.Dispose();
                errorCode = "untrusted-server";
                break;
            }
            catch (TimeoutException)
            {
                pipe.Dispose();
                errorCode = "busy";
            }
            catch (UnauthorizedAccessException)
            {
                pipe.Dispose();
                errorCode = "denied";
                break;
            }
            catch (IOException)
            {
                pipe.Dispose();
                errorCode = "io";
            }
            if (attempt >= retries)
                break;
            Thread.Sleep(100 * (attempt + 1));
        }
        if (!quiet)
            DiagLog.Info("Pipe", $"{pipeName} 연결 실패: {errorCode}");
        return null;
    }

    /// <summary>서버 쪽에서 붙은 상대의 PID(Windows 만; 못 읽으면 false 와 0).</summary>
    public static bool TryGetClientProcessId(SafePipeHandle pipe, out uint processId)
    {
        processId = 0;
        return OperatingSystem.IsWindows() && GetNamedPipeClientProcessId(pipe, out processId);
    }

    /// <summary>고객 쪽에서 관을 세운 서버의 PID(Windows 만; 못 읽으면 false 와 0).</summary>
    public static bool TryGetServerProcessId(SafePipeHandle pipe, out uint processId)
    {
        processId = 0;
        return OperatingSystem.IsWindows() && GetNamedPipeServerProcessId(pipe, out processId);
    }

    /// <summary>
    /// 관이 있는지 — Windows 는 WaitNamedPipe 가 바로 "없음"(2)을 돌려주는지로, 다른 OS 는 .NET 의 소켓 파일로 본다.
    /// </summary>
    static bool Exists(string pipeName)
    {
        if (!OperatingSystem.IsWindows())
            return File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName));
        return WaitNamedPipe(@"\\.\pipe\" + pipeName, 1) || Marshal.GetLastWin32Error() != 2;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool WaitNamedPipe(string name, uint timeoutMs);
}

/// <summary>Station(상시 떠 있는 관리자 세션)의 관과 그 신원 확인.</summary>
public static class ElevationPipe
{
    /// <summary>Station 의 승격 작업 관 이름.</summary>
    public const string Name = "DorraTra.Elevate.1";

    /// <summary>Station 실행 파일 이름(확장자 없이).</summary>
    public const string StationProcessName = "FlowStation";

    /// <summary>
    /// 이 PID 가 진짜 Station 인지 — 이름이 <see cref="StationProcessName"/> 이고, 실행 파일이 일반 사용자가
    /// 쓸 수 없는 Program Files 아래에 있어야 한다. 확인하지 못하면 false.
    /// </summary>
    public static bool IsTrustedStation(uint pid)
    {
        if (pid == 0 || !OperatingSystem.IsWindows())
            return false;
        var image = ImagePath(pid);
        if (image is null || !string.Equals(Path.GetFileNameWithoutExtension(image), StationProcessName, StringComparison.OrdinalIgnoreCase))
            return false;
        var full = Path.GetFullPath(image);
        return new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Any(root => root.Length > 0 && full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>PID 의 실행 파일 전체 경로(권한이 낮아도 읽히는 QueryLimitedInformation 으로).</summary>
    static string? ImagePath(uint pid)
    {
        var h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
        if (h == 0)
            return null;
        try
        {
            var sb = new StringBuilder(1024);
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);
}

/*
 * Registers, checks and removes a per-user autostart entry as one string value under the current
 * user's Run key, written as the quoted executable path plus optional arguments. Registry reads
 * and writes catch only security, access and I/O errors, log them and turn them into null or
 * false. TrySplitCommandLine reverses the Enable format, splitting a stored line back into path
 * and arguments.
 */
using System.Security;
using Microsoft.Win32;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Autostart;

/// <summary>
/// HKCU\…\Run 값으로 거는 자동 시작(관리자 권한 없이, 로그온 때 일반 권한으로 뜬다).
/// 값은 <c>"경로" 인자</c> 꼴로 쓴다.
/// </summary>
public sealed class RegistryRunProvider(string valueName) : IAutostartProvider
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string ValueName { get; } = string.IsNullOrWhiteSpace(valueName)
        ? throw new ArgumentException("valueName이 비었습니다.", nameof(valueName))
        : valueName;

    /// <summary>등록할 실행 파일 — null 이면 이 프로세스.</summary>
    public string? ExecutablePath { get; init; }

    /// <summary>
    /// Trimmed and appended after one space by Enable; null or whitespace means the line holds only
    /// the quoted path.
    /// </summary>
    public string? Arguments { get; init; }

    /// <summary>지금 Run 에 적힌 명령줄. 값이 없거나 읽지 못하면 null.</summary>
    public string? StoredCommandLine
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(ValueName) as string;
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                DiagLog.Warn(nameof(RegistryRunProvider), $"Run 값 읽기 실패({ValueName}): {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// A missing value, an unreadable key and a whitespace-only value all count as not enabled.
    /// </summary>
    public bool IsEnabled => !string.IsNullOrWhiteSpace(StoredCommandLine);

    public bool Enable()
    {
        var exe = ExecutablePath ?? Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe) || AutostartLocation.RejectTransient(exe, nameof(RegistryRunProvider), ValueName))
            return false;
        // Example: exe C:\Apps\a.exe with Arguments " --tray " gives "C:\Apps\a.exe" --tray, while
        // empty Arguments leave just the quoted path.
        var line = "\"" + exe + "\"" + (string.IsNullOrWhiteSpace(Arguments) ? "" : " " + Arguments.Trim());
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The write is skipped when the stored line already matches, so repeating Enable
            // leaves the registry untouched.
            if (key.GetValue(ValueName) as string != line)
                key.SetValue(ValueName, line, RegistryValueKind.String);
            return true;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            DiagLog.Error(nameof(RegistryRunProvider), $"Run 값 쓰기 실패({ValueName}): {ex.Message}");
            return false;
        }
    }

    public bool Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing Run key gives a null key and a missing value is ignored, so both count as
            // success.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            DiagLog.Error(nameof(RegistryRunProvider), $"Run 값 지우기 실패({ValueName}): {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Run 명령줄을 실행 파일과 인자로 나눈다. 따옴표로 싼 경로, 또는 따옴표 없이 ".exe" 로 끝나는 경로를 읽는다.
    /// </summary>
    public static bool TrySplitCommandLine(string commandLine, out string executable, out string arguments)
    {
        executable = "";
        arguments = "";
        var s = (commandLine ?? "").Trim();
        if (s.Length == 0)
            return false;
        int end;
        if (s[0] == '"')
        {
            end = s.IndexOf('"', 1);
            // No closing quote (end is -1) or a closing quote right after the opening one (end is
            // 1, an empty path) is rejected.
            if (end < 2)
                return false;
            executable = s[1..end];
            arguments = s[(end + 1)..].Trim();
            return true;
        }
        // Without quotes the first ".exe" ends the path, so C:\Program Files\a.exe -m splits into
        // C:\Program Files\a.exe and -m.
        end = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // ".exe" 뒤가 끝이거나 공백이어야 한다("x.exe2" 는 아님).
        if (end < 0 || (end + 4 < s.Length && !char.IsWhiteSpace(s[end + 4])))
            return false;
        executable = s[..(end + 4)];
        arguments = s[(end + 4)..].Trim();
        return true;
    }
}

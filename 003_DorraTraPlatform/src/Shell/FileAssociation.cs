using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Shell;

/// <summary>
/// 한 앱의 파일 형식 연결을 레지스트리(기본 HKCU\Software\Classes)에 쓰고 거둔다 —
/// ProgId(<see cref="ProgIdFor"/>), 확장자의 OpenWithProgids, 앱의 Capabilities\FileAssociations 와
/// RegisteredApplications, 오른쪽 메뉴 동사(SystemFileAssociations). 실제로 바뀐 것이 있으면 <see cref="Changed"/>.
/// </summary>
public sealed class FileAssociation(string appId, string appName)
{
    const string LogArea = "FileTypes";

    public string AppId { get; } = appId;
    public string AppName { get; } = appName;

    /// <summary>연결할 실행 파일 — null 이면 이 프로세스.</summary>
    public string? ExecutablePath { get; init; }

    /// <summary>쓸 뿌리(HKCU 대신 시험용 하이브) — null 이면 현재 사용자.</summary>
    public RegistryKey? Root { get; init; }

    /// <summary>true(기본)면 바뀔 때마다 셸에 알린다.</summary>
    public bool NotifyShell { get; init; } = true;

    /// <summary>기본 앱 설정 화면에 보일 설명.</summary>
    public string? ApplicationDescription { get; init; }

    /// <summary>이 객체가 무엇이든 바꿨는지.</summary>
    public bool Changed { get; private set; }

    RegistryKey RootKey => Root ?? Registry.CurrentUser;
    string Exe => ExecutablePath ?? Environment.ProcessPath ?? "";
    string CapabilitiesPath => @"Software\" + AppId + @"\Capabilities";

    /// <summary>앱과 확장자의 ProgId(예: "Flow" + ".fcanvas" → "Flow.fcanvas").</summary>
    public static string ProgIdFor(string appId, string extension) => appId + "." + extension.TrimStart('.');

    /// <summary>확장자를 이 앱의 ProgId 로 연결한다(기본 앱은 건드리지 않음). 실패하면 false.</summary>
    public bool Register(string extension, string friendlyName, string? icon)
    {
        if (Exe.Length == 0)
            return false;
        var progId = ProgIdFor(AppId, extension);
        try
        {
            using var classes = RootKey.CreateSubKey(@"Software\Classes");
            using (var prog = classes.CreateSubKey(progId))
            {
                Set(prog, "", friendlyName);
                using (var di = prog.CreateSubKey("DefaultIcon"))
                    Set(di, "", icon ?? $"\"{Exe}\",0");
                using var cmd = prog.CreateSubKey(@"shell\open\command");
                Set(cmd, "", $"\"{Exe}\" \"%1\"");
            }
            using (var owp = classes.CreateSubKey(extension + @"\OpenWithProgids"))
                Set(owp, progId, "");
            using (var caps = RootKey.CreateSubKey(CapabilitiesPath))
            {
                Set(caps, "ApplicationName", AppName);
                Set(caps, "ApplicationDescription", ApplicationDescription ?? AppName);
                using var fa = caps.CreateSubKey("FileAssociations");
                Set(fa, extension, progId);
            }
            using (var reg = RootKey.CreateSubKey(@"Software\RegisteredApplications"))
                Set(reg, AppId, CapabilitiesPath);
            Notify();
            return true;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            DiagLog.Warn(LogArea, $"{AppId}: {extension} 등록 실패: {ex.Message}");
            return false;
        }
    }

    /// <summary>확장자의 오른쪽 메뉴에 동사를 단다(기본 앱이 누구든 보인다).</summary>
    public void RegisterContextVerb(string extension, string verb, string label, string command, string? icon)
    {
        using var key = RootKey.CreateSubKey($@"Software\Classes\SystemFileAssociations\{extension}\shell\{verb}");
        Set(key, "", label);
        Set(key, "Icon", icon ?? $"\"{Exe}\",0");
        using (var cmd = key.CreateSubKey("command"))
            Set(cmd, "", command);
        Notify();
    }

    /// <summary>확장자에서 이 앱의 ProgId·OpenWithProgids·Capabilities 항목을 거둔다.</summary>
    public void Unregister(string extension)
    {
        var progId = ProgIdFor(AppId, extension);
        using (var classes = RootKey.OpenSubKey(@"Software\Classes", writable: true))
        {
            if (classes?.OpenSubKey(progId) is { } existing)
            {
                existing.Dispose();
                classes.DeleteSubKeyTree(progId, throwOnMissingSubKey: false);
                Changed = true;
            }
            using var owp = classes?.OpenSubKey(extension + @"\OpenWithProgids", writable: true);
            Delete(owp, progId);
        }
        using (var fa = RootKey.OpenSubKey(CapabilitiesPath + @"\FileAssociations", writable: true))
            Delete(fa, extension);
        Notify();
    }

    /// <summary>오른쪽 메뉴 동사를 뗀다.</summary>
    public void UnregisterContextVerb(string extension, string verb)
    {
        using var shell = RootKey.OpenSubKey($@"Software\Classes\SystemFileAssociations\{extension}\shell", writable: true);
        if (shell?.OpenSubKey(verb) is not { } existing)
            return;
        existing.Dispose();
        shell.DeleteSubKeyTree(verb, throwOnMissingSubKey: false);
        Changed = true;
        Notify();
    }

    /// <summary>연결이 하나도 남지 않았으면 Capabilities 와 RegisteredApplications 항목을 지운다.</summary>
    public void RemoveCapabilitiesIfEmpty()
    {
        using (var fa = RootKey.OpenSubKey(CapabilitiesPath + @"\FileAssociations"))
            if (fa is not null && fa.ValueCount > 0)
                return;
        using (var app = RootKey.OpenSubKey(@"Software\" + AppId, writable: true))
        {
            if (app?.OpenSubKey("Capabilities") is { } caps)
            {
                caps.Dispose();
                app.DeleteSubKeyTree("Capabilities", throwOnMissingSubKey: false);
                Changed = true;
            }
        }
        using (var reg = RootKey.OpenSubKey(@"Software\RegisteredApplications", writable: true))
            Delete(reg, AppId);
    }

    /// <summary>
    /// 확장자의 기본 앱이 비었거나, 이미 이 ProgId 이거나, 넘겨받기로 한 ProgId 이거나, 가리키는 ProgId 가 없으면
    /// 이 ProgId 로 잡는다. 이 ProgId 가 기본이 되어 있으면 true.
    /// </summary>
    public static bool ClaimDefaultIfFree(RegistryKey classes, string extension, string progId, IReadOnlyList<string> takeOverFrom)
    {
        ArgumentNullException.ThrowIfNull(classes);
        using var ext = classes.CreateSubKey(extension);
        var current = ext.GetValue("") as string;
        if (string.Equals(current, progId, StringComparison.OrdinalIgnoreCase))
            return true;
        var free = string.IsNullOrWhiteSpace(current)
            || (takeOverFrom ?? []).Contains(current, StringComparer.OrdinalIgnoreCase)
            || !Exists(classes, current);
        if (free)
            ext.SetValue("", progId);
        return free;
    }

    /// <summary>확장자의 기본 앱이 이 ProgId 일 때만 비운다. 비웠으면 true.</summary>
    public static bool ReleaseDefaultIfOurs(RegistryKey classes, string extension, string progId)
    {
        ArgumentNullException.ThrowIfNull(classes);
        using var ext = classes.OpenSubKey(extension, writable: true);
        if (ext is null || !string.Equals(ext.GetValue("") as string, progId, StringComparison.OrdinalIgnoreCase))
            return false;
        ext.DeleteValue("", throwOnMissingValue: false);
        return true;
    }

    /// <summary>셸에 연결이 바뀌었다고 알린다(SHCNE_ASSOCCHANGED).</summary>
    public static void NotifyAssociationsChanged()
    {
        if (OperatingSystem.IsWindows())
            SHChangeNotify(0x08000000, 0, 0, 0);
    }

    static bool Exists(RegistryKey classes, string subKey)
    {
        using var k = classes.OpenSubKey(subKey);
        return k is not null;
    }

    void Set(RegistryKey key, string name, string value)
    {
        if (key.GetValue(name) is string old && old == value)
            return;
        key.SetValue(name, value, RegistryValueKind.String);
        Changed = true;
    }

    void Delete(RegistryKey? key, string name)
    {
        if (key?.GetValue(name) is null)
            return;
        key.DeleteValue(name, throwOnMissingValue: false);
        Changed = true;
    }

    void Notify()
    {
        if (NotifyShell && Changed && Root is null)
            NotifyAssociationsChanged();
    }

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}

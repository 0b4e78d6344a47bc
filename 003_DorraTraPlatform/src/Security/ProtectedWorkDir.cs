using System.Security.AccessControl;
using System.Security.Principal;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security;

/// <summary>
/// 현재 사용자·SYSTEM·Administrators 만 들어갈 수 있는 임시 작업 폴더(상속 권한을 끊음).
/// 만들지 못하면 null — 호출자는 %TEMP% 아래의 평범한 폴더로 물러선다.
/// </summary>
public static class ProtectedWorkDir
{
    /// <summary>%TEMP% 아래에 <paramref name="prefix"/>+무작위 이름의 보호 폴더를 만든다.</summary>
    public static string? Create(string prefix)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        var dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        try
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var sids = new List<IdentityReference>
            {
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            };
            if (WindowsIdentity.GetCurrent().User is { } user)
                sids.Add(user);
            foreach (var sid in sids)
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            // 이미 있는 폴더는 쓰지 않는다(남이 미리 만든 폴더를 물려받지 않게).
            if (Directory.Exists(dir))
                return null;
            new DirectoryInfo(dir).Create(security);
            return dir;
        }
        catch (SystemException ex)
        {
            DiagLog.Warn("ProtectedWorkDir", $"보호 폴더를 못 만듦({dir}): {ex.Message}");
            return null;
        }
    }

    /// <summary>폴더를 통째로 지운다. null 이면 아무것도 하지 않는다.</summary>
    public static void Delete(string? dir)
    {
        if (string.IsNullOrEmpty(dir))
            return;
        try
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("ProtectedWorkDir", $"정리 실패({dir}): {ex.Message}");
        }
    }
}

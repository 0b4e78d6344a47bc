/*
 * Creates a throwaway registry hive file inside a new, uniquely named temp folder using
 * RegLoadAppKeyW, and exposes its root as a RegistryKey. Dispose closes that root key first,
 * because the hive file stays loaded while a handle to it is open. It then deletes the whole
 * folder, logging rather than throwing if the delete fails.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Shell;

/// <summary>
/// 임시 폴더에 만든 개인 레지스트리 하이브(RegLoadAppKey) — 해제하면 하이브를 닫고 폴더째 지운다.
/// </summary>
public sealed class PrivateRegistryHive : IDisposable
{
    private readonly string _dir;

    private const int KEY_ALL_ACCESS = 0xF003F;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegLoadAppKeyW(
        string lpFile,
        out SafeRegistryHandle phkResult,
        int samDesired,
        int dwOptions,
        int reserved);

    public PrivateRegistryHive()
    {
        // A GUID in "N" format gives each instance its own folder.
        _dir = Path.Combine(Path.GetTempPath(), "DorraTraHive-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_dir);
        var hivePath = Path.Combine(_dir, "hive.dat");

        // RegLoadAppKey creates the hive file if it does not exist; a nonzero result is a Win32
        // error code.
        var code = RegLoadAppKeyW(hivePath, out var handle, KEY_ALL_ACCESS, 0, 0);
        if (code != 0)
        {
            // The handle is released before throwing, so a failed load leaves no open handle,
            // though the empty folder remains.
            handle.Dispose();
            throw new IOException($"RegLoadAppKey 실패({code}): {hivePath}");
        }

        Root = RegistryKey.FromHandle(handle);
    }

    /// <summary>하이브의 루트 키.</summary>
    public RegistryKey Root { get; }

    public void Dispose()
    {
        Root.Dispose();

        try
        {
            // The recursive delete removes hive.dat and any files the registry wrote beside it.
            Directory.Delete(_dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("PrivateRegistryHive", "임시 하이브 지우기 실패: " + ex.Message);
        }
    }
}

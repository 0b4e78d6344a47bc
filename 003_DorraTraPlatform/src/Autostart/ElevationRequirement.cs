/*
 * Decides whether an executable asks for administrator rights by loading it as a data-only image,
 * copying its embedded manifest resource into a string and looking for the elevation words in it.
 * ReadManifest walks the Win32 resources and frees the module on every exit after a successful
 * load. RequiresAdministrator judges the text, and CurrentProcessRequiresAdmin caches that
 * judgement for the running process.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DorraTra.Platform.Autostart;

/// <summary>실행 파일의 매니페스트가 관리자 권한을 요구하는지(requestedExecutionLevel="requireAdministrator").</summary>
public static class ElevationRequirement
{
    /// <summary>
    /// Evaluated once, on first access; an empty or missing process path yields false without
    /// reading any file.
    /// </summary>
    static readonly Lazy<bool> _current = new(() =>
        Environment.ProcessPath is { Length: > 0 } self && RequiresAdministrator(self));

    /// <summary>이 프로세스의 실행 파일이 관리자 권한을 요구하는지(한 번만 읽는다).</summary>
    public static bool CurrentProcessRequiresAdmin => _current.Value;

    /// <summary>내장 매니페스트(RT_MANIFEST)를 읽어 판정한다. 읽지 못하면 false.</summary>
    public static bool RequiresAdministrator(string exePath)
    {
        var manifest = ReadManifest(exePath);
        // A plain substring test on the whole manifest text, not an XML parse: both words must
        // appear somewhere in it, in any letter case.
        return manifest is not null
            && manifest.Contains("requireAdministrator", StringComparison.OrdinalIgnoreCase)
            && manifest.Contains("requestedExecutionLevel", StringComparison.OrdinalIgnoreCase);
    }

    static string? ReadManifest(string exePath)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            return null;
        // LOAD_LIBRARY_AS_DATAFILE | LOAD_LIBRARY_AS_IMAGE_RESOURCE — 코드는 실행하지 않는다.
        var module = LoadLibraryEx(exePath, 0, 0x00000002 | 0x00000020);
        // A zero handle means the image could not be loaded, which is treated the same as having
        // no manifest.
        if (module == 0)
            return null;
        try
        {
            // CREATEPROCESS_MANIFEST_RESOURCE_ID(1), RT_MANIFEST(24).
            var res = FindResource(module, 1, 24);
            if (res == 0)
                return null;
            var size = SizeofResource(module, res);
            var data = LockResource(LoadResource(module, res));
            if (data == 0 || size == 0)
                return null;
            // The bytes are copied out before FreeLibrary unloads the module, because the locked
            // resource pointer is valid only while the module stays loaded.
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, (int)size);
            return Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            FreeLibrary(module);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern nint LoadLibraryEx(string path, nint file, uint flags);

    [DllImport("kernel32.dll")]
    static extern bool FreeLibrary(nint module);

    [DllImport("kernel32.dll")]
    static extern nint FindResource(nint module, nint name, nint type);

    [DllImport("kernel32.dll")]
    static extern nint LoadResource(nint module, nint resInfo);

    [DllImport("kernel32.dll")]
    static extern nint LockResource(nint resData);

    [DllImport("kernel32.dll")]
    static extern uint SizeofResource(nint module, nint resInfo);
}

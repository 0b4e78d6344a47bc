using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;
using DorraTra.Core.Process;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// Dokan 드라이버(dokan2.sys)의 설치 판 확인. 설치는 관리자 작업(<see cref="DokanInstallOp"/>)으로만 한다.
/// 공식 릴리스(Dokan v2.3.1.1000) MSI는 앱에 실려 있거나 공식 주소에서 받으며, 해시로 검증한다.
/// </summary>
public static class DokanDriver
{
    /// <summary>최소 설치 판 — 이보다 이전이면 설치 작업으로 바꾼다.</summary>
    public static readonly Version MinimumVersion = new(2, 3, 0, 1000);

    /// <summary>패키지 버전.</summary>
    public static readonly Version PackageVersion = new(2, 3, 1, 1000);

    /// <summary>받는 MSI 태그.</summary>
    public const string ReleaseTag = "v2.3.1.1000";

    /// <summary>공식 릴리스를 직접 받아 검토할 곳 — 자동 받기가 막혔을 때 안내.</summary>
    public const string ReleasesPage = "https://github.com/dokan-dev/dokany/releases";

    /// <summary>공식 v2.3.1.1000 MSI의 CPU별 SHA-256.</summary>
    public static readonly IReadOnlyDictionary<Architecture, string> OfficialSha256 = new Dictionary<Architecture, string>
    {
        [Architecture.X64] = "69FF8CB37BFEC3A75921C85FFD1C6370B50A9EC4ECEF2CF3A009D488DCBF5465",
        [Architecture.Arm64] = "F812A5BF11C15BC3910A1F0F53830FF771CEB3C80458F10686B0F45B0DB91D2E",
        [Architecture.X86] = "C833FD51F67C44A467EEADE419B8934033445EE847119F82CBEF1FDDC84EF618",
    };

    /// <summary>
    /// Extra hashes appended to the official ones in KnownSha256; while the list is empty only the
    /// three official hashes are accepted.
    /// </summary>
    internal static IReadOnlyList<string> TestAllowedSha256 { get; set; } = Array.Empty<string>();

    /// <summary>허용할 MSI 해시(대문자 SHA-256) — 공식 해시와 테스트 허용 목록.</summary>
    public static IReadOnlyList<string> KnownSha256 =>
        TestAllowedSha256.Count == 0 ? OfficialSha256.Values.ToArray() : [.. OfficialSha256.Values, .. TestAllowedSha256];

    /// <summary>이 CPU용 공식 MSI 주소(자동 받기용).</summary>
    public static string MsiUrlFor(Architecture arch) => $"https://github.com/dokan-dev/dokany/releases/download/{ReleaseTag}/Dokan_{ArchSuffix(arch)}.msi";

    /// <summary>이 PC용 공식 MSI 주소.</summary>
    public static string MsiUrlForThisPc => MsiUrlFor(RuntimeInformation.OSArchitecture);

    /// <summary>이 PC용 공식 MSI SHA-256.</summary>
    public static string Sha256ForThisPc => OfficialSha256.TryGetValue(RuntimeInformation.OSArchitecture, out var h) ? h : OfficialSha256[Architecture.X64];

    /// <summary>
    /// Any architecture other than X86 and Arm64 maps to the x64 file name, matching the X64
    /// fallback in Sha256ForThisPc.
    /// </summary>
    private static string ArchSuffix(Architecture arch) => arch switch { Architecture.X86 => "x86", Architecture.Arm64 => "ARM64", _ => "x64" };

    /// <summary>앱에 실린 CPU별 MSI를 읽는 훅 — 없으면 null.</summary>
    public static Func<Architecture, byte[]?>? BundledMsi { get; set; }

    /// <summary>이 PC용으로 앱에 실린 MSI — 없거나 못 읽으면 null(그러면 공식 주소에서 받는다).</summary>
    public static byte[]? BundledMsiForThisPc()
    {
        // The hook is read once into a local, so a concurrent reassignment cannot swap it between
        // the null check and the call.
        var read = BundledMsi;
        // Returning null without a hook makes the caller fall back to downloading from the
        // official address.
        if (read is null) return null;
        try
        {
            // Only I/O, bad-image and access errors are caught; any other exception from the hook
            // propagates to the caller.
            return read(RuntimeInformation.OSArchitecture);
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException or UnauthorizedAccessException)
        {
            DiagLog.Warn("Dokan", "실린 MSI 읽기 실패 — 공식 주소에서 받는다", ex);
            return null;
        }
    }

    /// <summary>이 컴퓨터의 드라이버 상태 — 메시지 상자용(조치가 아니라 안내).</summary>
    public static DokanDriverStatus GetStatus()
    {
        // Read failures count as Missing rather than failing the status query, since the status
        // only informs the message box.
        Version? installed;
        try
        {
            installed = Sys.InstalledVersion();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            DiagLog.Warn("Dokan", "드라이버 판을 읽지 못함", ex);
            installed = null;
        }

        // 판 없음 = Missing, 최소 이상 = Ready, 그 밖 = Older.
        return new(installed is null ? DokanDriverState.Missing
            : installed >= MinimumVersion ? DokanDriverState.Ready : DokanDriverState.Older, installed, IsRebootPending());
    }

    /// <summary>주어진 판이 이 앱에 필요한 최소 판과 맞는지(null이면 아예 없음 = false).</summary>
    public static bool IsCompatible(Version? installed) => installed is not null && installed >= MinimumVersion;

    /// <summary>재부팅 대기 표식 파일 전체 경로.</summary>
    public static string RebootMarkerPath { get; set; } = Path.Combine(FlowFolders.LocalRoot, "DorraTra", "dokan-reboot-pending.txt");

    /// <summary>
    /// Installed products are filtered by this and it is rechecked before building the msiexec "/x"
    /// argument, so only a braced GUID ever reaches the command line.
    /// </summary>
    internal static bool IsProductCode(string s) => ProductCodeRegex.IsMatch(s);

    private static readonly Regex ProductCodeRegex = new(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// 드라이버를 바꾼 뒤 표식. <b>현재 부팅</b> 시각을 쓴다 — 새로 설치된 드라이버는 재부팅 전엔
    /// 로드되지 않으므로 같은 부팅 동안 이 표식이 있으면 재부팅 대기로 안내한다.
    /// </summary>
    public static void MarkRebootPending()
    {
        // Failing to write the marker is logged and ignored; the driver change itself has already
        // happened.
        try
        {
            // Ensures the parent folder exists on first use, because WriteAllText does not create
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(RebootMarkerPath)!);
            // Storing the boot time rather than the current time lets IsRebootPending tell whether
            // a reboot has happened since.
            File.WriteAllText(RebootMarkerPath, Sys.BootTimeUtc().ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("Dokan", $"다시 시작 대기 표식을 못 씀: {RebootMarkerPath}", ex);
        }
    }

    /// <summary>
    /// 표식이 지금 부팅에 쓴 것인지.
    /// 표식의 부팅 시각이 현재와 2분 이상 다르면 이미 재부팅된 것이므로 표식을 지운다.
    /// </summary>
    public static bool IsRebootPending()
    {
        try
        {
            // Boot time is derived from UtcNow minus uptime, so it drifts a little between calls;
            // the 2-minute tolerance absorbs that jitter.
            if (!File.Exists(RebootMarkerPath)) return false;
            if (DateTime.TryParse(File.ReadAllText(RebootMarkerPath).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var markedUtc)
                && Math.Abs((markedUtc.ToUniversalTime() - Sys.BootTimeUtc()).TotalMinutes) < 2)
                return true;                       // 이 부팅에 쓴 표식
            // An unparseable marker, or one from an earlier boot, is deleted, so a later check
            // returns false without rereading it.
            File.Delete(RebootMarkerPath);
            DiagLog.Info("Dokan", "다시 시작 확인 — 드라이버 교체 대기 표식 지움");
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("Dokan", "다시 시작 대기 표식을 못 읽음", ex);
            return false;
        }
    }

    /// <summary>
    /// 판 읽기·레지스트리 열거·msiexec 실행의 경계 — 갈아끼울 수 있다. 기본 구현은 시스템을 직접 읽고 쓴다.
    /// </summary>
    public static IDokanSystem Sys { get; set; } = new RealDokanSystem();

    private sealed class RealDokanSystem : IDokanSystem
    {
        /// <summary>
        /// Falls back to C:\Windows when WINDIR is unset or empty.
        /// </summary>
        private static string WinDir => Environment.GetEnvironmentVariable("WINDIR") is { Length: > 0 } w ? w : @"C:\Windows";

        /// <summary>
        /// The driver file is checked before the DLL; the version of whichever exists first is
        /// returned, and null means neither file was found.
        /// </summary>
        public Version? InstalledVersion()
        {
            // 먼저 찾은 파일의 판을 읽는다.
            foreach (var rel in new[] { @"System32\drivers\dokan2.sys", @"System32\dokan2.dll" })
            {
                var p = Path.Combine(WinDir, rel);
                if (!File.Exists(p)) continue;
                var v = FileVersionInfo.GetVersionInfo(p);
                return new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart, v.FilePrivatePart);
            }

            return null;
        }

        public bool ServicePresent()
        {
            // The service key can remain after the product is uninstalled; the install op treats
            // it as needing a reboot first.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\dokan2");
            return key is not null;
        }

        public IReadOnlyList<DokanProduct> InstalledProducts()
        {
            var result = new List<DokanProduct>();
            foreach (var path in new[]
                     {
                         @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                         @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
                     })
            {
                using var uninstall = Registry.LocalMachine.OpenSubKey(path);
                if (uninstall is null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    // Only subkeys named as braced GUIDs are considered, which also screens the
                    // value later passed to msiexec.
                    if (!IsProductCode(name)) continue;
                    using var product = uninstall.OpenSubKey(name);
                    if (product?.GetValue("DisplayName") is not string display
                        || !display.StartsWith("Dokan Library", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Windows Installer(MSI)로 설치한 항목만.
                    if (product.GetValue("WindowsInstaller") is not int wi || wi != 1) continue;
                    // The native and WOW6432Node views may list the same product, so duplicates
                    // are dropped case-insensitively.
                    if (result.Any(p => string.Equals(p.ProductCode, name, StringComparison.OrdinalIgnoreCase))) continue;
                    result.Add(new(name, display, product.GetValue("DisplayVersion") as string));
                }
            }

            return result;
        }

        /// <summary>
        /// Example: at uptime 3,600,000 ms, boot time is one hour before now. The result shifts by
        /// the clock resolution between calls.
        /// </summary>
        public DateTime BootTimeUtc() => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

        // 시스템 폴더의 msiexec.exe를 시간 제한과 함께 실행한다.
        public Task<ProcessResult> RunMsiexecAsync(string arguments, TimeSpan timeout, CancellationToken ct) =>
            ProcessRunner.RunAsync(ElevatedOp.ResolveSystemFile("msiexec.exe"), arguments, timeout, null, ct);
    }
}

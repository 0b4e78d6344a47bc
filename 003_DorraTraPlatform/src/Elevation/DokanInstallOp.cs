using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using DorraTra.Core.Logging;
using DorraTra.Core.Net.Http;
using DorraTra.Core.Process;
using DorraTra.Platform.Resources;
using DorraTra.Platform.Security;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// Dokan 드라이버 설치/교체 — 관리자 작업. 사용자가 지정한 MSI가 있으면 그것을, 없으면 관리자로 실행한 앱에 실린
/// MSI(<see cref="DokanDriver.BundledMsi"/>)를, 그것도 없으면 공식 주소(<see cref="DokanDriver.MsiUrlForThisPc"/>)에서 받은 MSI를 쓴다.
/// MSI는 허용 해시 중 하나와 맞아야 하며(<see cref="VerifiedInstaller.StageAsync"/>), MSI로 설치된 옛 판을 지운 뒤 설치한다.
/// 인터넷 오류는 친화 문구(<see cref="ElevatedOps.FriendlyMessage"/>)로 돌려준다.
/// dokan2 서비스가 아직 남아 있으면 Windows 다시 시작 뒤 설치하도록 안내한다.
/// </summary>
public sealed class DokanInstallOp : ElevatedOp
{
    /// <summary>
    /// This op name ties the request to the elevated host; BuildCommand sends only the name, with
    /// no path argument.
    /// </summary>
    public const string OpName = "dokan.install";

    /// <summary>MSI exit 3010 — 설치는 끝났고 드라이버는 재부팅 뒤 로드된다.</summary>
    public const int ExitRebootRequired = 3010;

    /// <summary>
    /// 옛 dokan2 서비스가 남아 있어 설치하지 않았음 — Windows 다시 시작 뒤 다시 설치해야 한다.
    /// </summary>
    public const int ExitRebootThenInstall = 3011;

    /// <summary>msiexec 한 번의 시간 제한.</summary>
    private static readonly TimeSpan MsiStepTimeout = TimeSpan.FromMinutes(4);

    /// <summary>
    /// 받아들이는 MSI의 최대 크기.
    /// </summary>
    internal const long MaxMsiBytes = 50L * 1024 * 1024;

    /// <summary>
    /// 공식 MSI 받기 훅 — 테스트가 갈아끼운다. URL은 이 PC CPU용 공식 주소이며
    /// CancellationToken을 동반한다.
    /// </summary>
    internal static Func<string, CancellationToken, Task<byte[]>> Download { get; set; } = DownloadOfficialAsync;

    /// <summary>
    /// A null or empty path yields a request with no args, which selects the bundled MSI or the
    /// download.
    /// </summary>
    public static ElevatedOpRequest Request(string? msiPath = null) =>
        string.IsNullOrEmpty(msiPath)
            ? new(OpName)
            : new(OpName, new Dictionary<string, string> { ["path"] = msiPath });

    /// <summary>
    /// The 10-minute op timeout covers the 4-minute msiexec limit for each step plus the download.
    /// </summary>
    public override string Name => OpName;
    public override TimeSpan Timeout => TimeSpan.FromMinutes(10);

    /// <summary>
    /// Rejects any arg other than "path"; a non-empty path must be a local, fully qualified,
    /// existing .msi of at most 50 MB. A path containing quotes or NUL is refused because it is
    /// quoted into the msiexec command line.
    /// </summary>
    public override string? Validate(ElevatedOpRequest request)
    {
        foreach (var k in request.Args.Keys)
            if (k != "path") return "unknown arg: " + k;
        var path = request.Arg("path");
        if (path.Length == 0) return null;                          // 인자 없음 = 실린 MSI 또는 공식 주소에서 받기
        if (path.Length > 1024 || path.Contains('"') || path.Contains('\0')) return "path";
        if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            return "path must be a full .msi path";
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return "network path";
        if (!File.Exists(path)) return "file not found";
        return new FileInfo(path).Length > MaxMsiBytes ? "file too large" : null;
    }

    public override string Describe(ElevatedOpRequest request) => ElevationText.Elev_Op_Dokan;

    /// <summary>
    /// Relaunch only by op name: the user path is not forwarded, so the elevated run uses the
    /// bundled or downloaded MSI.
    /// </summary>
    public override (string File, string Arguments) BuildCommand(ElevatedOpRequest request) =>
        ElevatedOps.SelfHostCommand(new ElevatedOpRequest(OpName));

    /// <summary>UAC 이후 단계 — MSI 확보·검증·옛 판 제거·설치.</summary>
    public override async Task<ElevatedOpResult> ExecuteElevatedAsync(ElevatedOpRequest request, CancellationToken ct)
    {
        // Already compatible means no MSI work at all, and exit code 0 is reported.
        var sys = DokanDriver.Sys;
        var before = sys.InstalledVersion();
        if (DokanDriver.IsCompatible(before))
        {
            DiagLog.Info("Dokan", $"이미 맞는 드라이버 {before} — 설치 안 함");
            return new ElevatedOpResult(ElevatedOpOutcome.Done, ElevatedOpRoute.InProcess,
                ElevationText.F(ElevationText.Elev_Dokan_AlreadyCurrentFormat, before), 0);
        }

        string? fileArg = request.Arg("path");
        byte[] msi;
        if (fileArg.Length > 0)
        {
            // The size is checked again right before reading, because the file may have changed
            // since Validate.
            if (new FileInfo(fileArg).Length > MaxMsiBytes)
                return new ElevatedOpResult(ElevatedOpOutcome.Invalid, ElevatedOpRoute.InProcess, "file too large");
            msi = await File.ReadAllBytesAsync(fileArg, ct).ConfigureAwait(false);
        }
        else if (DokanDriver.BundledMsiForThisPc() is { } bundled)
        {
            // 관리자로 실행한 앱에 실린 이 CPU용 MSI.
            DiagLog.Info("Dokan", $"앱에 실린 MSI 사용({bundled.Length} 바이트)");
            msi = bundled;
        }
        else
        {
            // 이 PC CPU용 공식 MSI를 공식 주소에서 받는다.
            DiagLog.Info("Dokan", "공식 MSI 받기: " + DokanDriver.MsiUrlForThisPc);
            try
            {
                // A cancellation requested by the caller propagates; a TaskCanceledException
                // without it is treated as an HTTP timeout and reported as a failure.
                msi = await Download(DokanDriver.MsiUrlForThisPc, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException
                                          || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                DiagLog.Warn("Dokan", "공식 MSI 받기 실패", ex);
                return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess, ElevatedOps.FriendlyMessage(ex));
            }
        }

        // The hash is checked before any uninstall, so a bad MSI throws while the old driver is
        // still in place.
        using var staged = await StageWithAnyHashAsync(msi, ct).ConfigureAwait(false);

        // MSI로 설치된 옛 Dokan 제품을 먼저 지운다.
        var products = sys.InstalledProducts();
        foreach (var product in products)
        {
            // This repeats the product-code check on values coming from the IDokanSystem boundary,
            // which can be swapped out.
            if (!DokanDriver.IsProductCode(product.ProductCode)) continue;               // 명령줄 주입 방어
            DiagLog.Info("Dokan", $"옛 드라이버 지우기: {product.DisplayName} {product.DisplayVersion} {product.ProductCode}");
            var r = await sys.RunMsiexecAsync("/x " + product.ProductCode + " /quiet /norestart", MsiStepTimeout, ct).ConfigureAwait(false);
            if (r.TimedOut)
            {
                // On timeout msiexec may still be running, so the staged file is kept rather than
                // deleted.
                staged.KeepOnDispose = true;
                return new ElevatedOpResult(ElevatedOpOutcome.TimedOut, ElevatedOpRoute.InProcess, ElevationText.Elev_TimedOut);
            }
            if (r.StartFailed)
                return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                    ElevationText.F(ElevationText.Elev_StartFailedFormat, r.StartError));
            // 1605: 이미 없는 제품.
            bool uninstallAccepted = r.ExitCode is 0 or 1605 or ExitRebootRequired;
            // 0, 1605 and 3010 count as removed; any other code stops the loop before later
            // products are removed or anything is installed.
            if (!uninstallAccepted)
                return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                    ElevationText.F(ElevationText.Elev_Dokan_UninstallFailedFormat, product.DisplayVersion ?? product.DisplayName, r.ExitCode), r.ExitCode);
        }

        // 옛 dokan2 서비스가 남아 있으면 다시 시작 뒤 설치한다.
        if (sys.ServicePresent())
        {
            // A service with no driver file and no MSI product points to a foreign or manual
            // install, which is only logged.
            if (products.Count == 0 && before is null)
                DiagLog.Warn("Dokan", "드라이버 파일·MSI 제품 없이 dokan2 서비스만 남아 있음(다른 설치기·수동 설치) — 다시 시작 뒤에도 남으면 수동 정리 필요");
            // The install is deferred: a reboot is marked and 3011 is returned so the caller can
            // retry after the restart.
            DokanDriver.MarkRebootPending();
            DiagLog.Warn("Dokan", "dokan2 서비스가 아직 있음 — Windows 다시 시작 뒤 설치");
            return new ElevatedOpResult(ElevatedOpOutcome.Done, ElevatedOpRoute.InProcess, ElevationText.Elev_Dokan_RebootThenInstall, ExitRebootThenInstall);
        }

        // The staged path is wrapped in quotes so spaces in the temp path survive as one argument.
        var result = await sys.RunMsiexecAsync("/i \"" + staged.Path + "\" /quiet /norestart", MsiStepTimeout, ct).ConfigureAwait(false);
        if (result.TimedOut)
        {
            staged.KeepOnDispose = true;
            return new ElevatedOpResult(ElevatedOpOutcome.TimedOut, ElevatedOpRoute.InProcess, ElevationText.Elev_TimedOut);
        }
        if (result.StartFailed)
            return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                ElevationText.F(ElevationText.Elev_StartFailedFormat, result.StartError));

        switch (result.ExitCode)
        {
            // 1641·3010: 설치는 끝났고 드라이버는 재부팅 뒤 로드된다.
            case 1641:
            // 1641 is reported under the 3010 code as well, so callers see a single
            // reboot-required code.
            case ExitRebootRequired:
                DokanDriver.MarkRebootPending();
                return new ElevatedOpResult(ElevatedOpOutcome.Done, ElevatedOpRoute.InProcess, ElevationText.Elev_Dokan_RebootRequired, ExitRebootRequired);
            default:
                if (result.ExitCode != 0)
                    return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                        ElevatedOp.FailText(result.ExitCode, result.StdErr), result.ExitCode);
                return new ElevatedOpResult(ElevatedOpOutcome.Done, ElevatedOpRoute.InProcess, ElevationText.Elev_Done, 0);
        }
    }

    /// <summary>
    /// MSI 해시가 허용 목록의 하나와 맞는지 확인한 뒤 그 해시를 요구 조건으로 임시 파일에 스테이징한다.
    /// 맞지 않으면 <see cref="InstallerVerificationException"/>을 던진다.
    /// </summary>
    private static async Task<VerifiedInstallerFile> StageWithAnyHashAsync(byte[] data, CancellationToken ct)
    {
        // Convert.ToHexString yields uppercase, but the comparison ignores case anyway.
        var actual = Convert.ToHexString(SHA256.HashData(data));          // 대문자
        var expected = DokanDriver.KnownSha256.FirstOrDefault(h => string.Equals(h, actual, StringComparison.OrdinalIgnoreCase));
        if (expected is null)
        {
            DiagLog.Warn("Dokan", "MSI 해시가 허용 목록에 없음: " + actual);
            throw new InstallerVerificationException(InstallerCheck.HashMismatch, "Dokan MSI 해시가 허용 목록에 없음");
        }
        // The hash that matched is passed as a requirement, so the staged file is verified against
        // that same value.
        using var ms = new MemoryStream(data, writable: false);
        return await VerifiedInstaller.StageAsync(ms, "dokan-setup.msi",
            new InstallerRequirements { ExpectedSha256 = expected }, ct).ConfigureAwait(false);
    }

    /// <summary>공식 MSI를 공식 릴리스 주소에서 받는다(스트리밍 아님 — MSI는 수 MB).</summary>
    private static async Task<byte[]> DownloadOfficialAsync(string url, CancellationToken ct)
    {
        // Example: a 5-minute client timeout fits inside the 10-minute op timeout, leaving room
        // for two msiexec steps.
        using var http = SharedHttpClient.Create(TimeSpan.FromMinutes(5));
        return await http.GetByteArrayAsync(new Uri(url), ct).ConfigureAwait(false);
    }
}

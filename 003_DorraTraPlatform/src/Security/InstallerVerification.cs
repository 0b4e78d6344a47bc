using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security;

/// <summary><see cref="VerifiedInstaller.Evaluate"/> 의 판정.</summary>
public enum InstallerCheck
{
    Ok,
    /// <summary>기대 해시도 허용 서명사도 주지 않았다.</summary>
    NoRequirement,
    HashMismatch,
    /// <summary>서명이 깨졌거나 믿을 수 없다(위조·변조).</summary>
    SignatureBroken,
    PublisherNotAllowed,
}

/// <summary>설치 파일이 맞춰야 하는 조건.</summary>
public sealed class InstallerRequirements
{
    /// <summary>기대 SHA-256(16진, 대소문자 무관).</summary>
    public string? ExpectedSha256 { get; init; }

    /// <summary>허용하는 서명사(CN 또는 O).</summary>
    public IReadOnlyList<string>? AllowedPublishers { get; init; }

    /// <summary>true(기본)면 해시·서명사 중 하나는 있어야 통과한다.</summary>
    public bool RequireHashOrPublisher { get; init; } = true;
}

/// <summary>Authenticode 판정의 갈래.</summary>
public enum AuthenticodeVerdict
{
    Valid,
    Unsigned,
    /// <summary>서명은 있으나 믿을 수 없는 체인·명시적 불신.</summary>
    Untrusted,
    /// <summary>서명 뒤에 내용이 바뀜.</summary>
    Tampered,
    /// <summary>판정하지 못함(이 OS 에서 못 하거나 그 밖의 오류).</summary>
    Unknown,
}

/// <summary>파일 하나의 Authenticode 결과 — WinVerifyTrust 상태와 서명사 이름.</summary>
public sealed record AuthenticodeResult(AuthenticodeVerdict Verdict, uint Status, string? SignerName, string? SignerOrganization)
{
    /// <summary>서명이 있는데 깨졌거나 불신이면 다른 조건과 무관하게 막는다.</summary>
    public bool MustBlock => Verdict is AuthenticodeVerdict.Untrusted or AuthenticodeVerdict.Tampered;
}

/// <summary>Authenticode 서명 확인(WinVerifyTrust).</summary>
public static class Authenticode
{
    const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;
    const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;
    const uint TRUST_E_BAD_DIGEST = 0x80096010;
    const uint E_NOTIMPL = 0x80004001;

    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>파일의 서명을 확인한다(해지 확인 없이, 창 없이).</summary>
    public static AuthenticodeResult Verify(string path)
    {
        if (!OperatingSystem.IsWindows())
            return new(AuthenticodeVerdict.Unknown, E_NOTIMPL, null, null);
        var status = WinVerify(path);
        var verdict = status switch
        {
            0 => AuthenticodeVerdict.Valid,
            TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN => AuthenticodeVerdict.Unsigned,
            TRUST_E_BAD_DIGEST => AuthenticodeVerdict.Tampered,
            _ when (status & 0xFFFF0000) is 0x800B0000 or 0x80090000 => AuthenticodeVerdict.Untrusted,
            _ => AuthenticodeVerdict.Unknown,
        };
        string? cn = null, org = null;
        if (verdict != AuthenticodeVerdict.Unsigned)
        {
            try
            {
#pragma warning disable SYSLIB0057
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
                cn = cert.GetNameInfo(X509NameType.SimpleName, false);
                org = cert.SubjectName.EnumerateRelativeDistinguishedNames()
                    .FirstOrDefault(n => n.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue();
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                DiagLog.Warn("Authenticode", $"서명사 읽기 실패({path}): {ex.Message}");
            }
        }
        return new(verdict, status, cn, org);
    }

    /// <summary>유효한 서명이고 서명사(CN 또는 O)가 목록에 있는지(대소문자 무시, 빈 항목 무시).</summary>
    public static bool IsPublisherAllowed(AuthenticodeResult signature, IReadOnlyList<string>? allowed)
    {
        ArgumentNullException.ThrowIfNull(signature);
        if (signature.Verdict != AuthenticodeVerdict.Valid || allowed is null)
            return false;
        return allowed.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Any(p =>
            string.Equals(p, signature.SignerName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p, signature.SignerOrganization, StringComparison.OrdinalIgnoreCase));
    }

    static uint WinVerify(string path)
    {
        var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = filePtr,
                dwStateAction = 1,       // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            var status = (uint)WinVerifyTrust(-1, ref action, ref data);
            data.dwStateAction = 2;      // WTD_STATEACTION_CLOSE
            WinVerifyTrust(-1, ref action, ref data);
            return status;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);
}

/// <summary>설치 파일이 조건을 맞추지 못했다 — <see cref="Check"/> 가 그 판정.</summary>
public sealed class InstallerVerificationException(InstallerCheck check, string message) : Exception(message)
{
    public InstallerCheck Check { get; } = check;
}

/// <summary>
/// 검증을 통과해 작업 폴더에 놓인 설치 파일. 읽기 공유 핸들을 쥐고 있어 실행 전까지 아무도 바꾸지 못한다.
/// Dispose 는 핸들을 닫고 작업 폴더를 지운다(<see cref="KeepOnDispose"/> 면 남김).
/// </summary>
public sealed class VerifiedInstallerFile(string path, string workDir, bool protectedDir, FileStream handle, string sha256, AuthenticodeResult signature) : IDisposable
{
    /// <summary>설치 프로그램에 넘길 파일 경로.</summary>
    public string Path { get; } = path;
    public string WorkDir { get; } = workDir;
    public string Sha256 { get; } = sha256;
    public AuthenticodeResult Signature { get; } = signature;

    /// <summary>true 면 Dispose 가 폴더를 지우지 않는다(아직 도는 설치기가 파일을 쓸 때).</summary>
    public bool KeepOnDispose { get; set; }

    bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        handle.Dispose();
        if (KeepOnDispose) return;
        if (protectedDir)
        {
            ProtectedWorkDir.Delete(WorkDir);
            return;
        }
        try { Directory.Delete(WorkDir, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            DiagLog.Warn("VerifiedInstaller", $"정리({WorkDir}): " + e.Message);
        }
    }
}

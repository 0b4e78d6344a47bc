using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using DorraTra.Core.Logging;

namespace DorraTra.Core.Text;

/// <summary>
/// 텍스트 인코딩 감지·디코딩(한글 Windows 기본 CP949 대응).
/// UTF-8을 먼저, BOM이 있으면 UTF-16 등을, 실패하면 CP949 → Latin-1 순으로 폴백한다.
/// 순수 파일·바이트 연산 라이브러리다.
/// </summary>
public static class TextEncodingDetector
{
    /// <summary>
    /// CP949 등 리전 코드 페이지를 Encoding.GetEncoding()으로 쓰려면 코드 페이지
    /// 데이터 패키지(System.Text.Encoding.CodePages)의 공급자를 등록해야 한다 — 프로세스 내 1회면 충분하다.
    ///
    /// NOTE: lock으로 중복 호출 경쟁을 막고, 등록 실패는 진단 로그만 남긴다.
    /// </summary>
    public static void EnsureCodePagesRegistered()
    {
        // Double-checked locking; s_registered is set even on failure, so registration is
        // attempted only once per process.
        if (s_registered) return;
        lock (RegisterLock)
        {
            if (s_registered) return;
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("TextEncodingDetector", "코드 페이지 등록 실패: " + ex.Message);
            }
            s_registered = true;
        }
    }

    /// <summary>
    /// 바이트 배열을 텍스트로 디코딩한다.
    /// UTF-8(BOM 감지 포함)을 먼저 시도하고, 실패하면 CP949 → Latin-1 순으로 폴백.
    /// </summary>
    public static string Decode(byte[] bytes) => Decode(bytes, out _);

    /// <summary>
    /// 디코딩 + 실제 쓰인 인코딩 반환 — BOM이 있으면 StreamReader가 고른 인코딩을,
    /// 엄격 UTF-8 디코딩이 실패하면 CP949(안 되면 Latin-1)를 돌려준다.
    /// </summary>
    public static string Decode(byte[] bytes, out Encoding detected)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The throwing decoder is what turns invalid UTF-8 into the exception that triggers the
        // CP949 fallback.
        var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
        detected = utf8;
        // Empty input reports UTF-8 as the detected encoding.
        if (bytes.Length == 0) return "";
        try
        {
            using var sr = new StreamReader(new MemoryStream(bytes), utf8, detectEncodingFromByteOrderMarks: true);
            string t = sr.ReadToEnd();
            // CurrentEncoding reflects a BOM-selected encoding such as UTF-16 only after reading
            // has started, so it is read after ReadToEnd.
            detected = sr.CurrentEncoding;
            return t;
        }
        catch (DecoderFallbackException)
        {
            EnsureCodePagesRegistered();             // CP949 등 코드 페이지 접근 전 필수
            try
            {
                Encoding cp949 = Encoding.GetEncoding(949); // 한글 Windows 기본
                detected = cp949;
                // CP949 decoding does not throw on bad bytes; it substitutes replacement
                // characters, so Latin-1 is reached only when the code page is unavailable.
                return cp949.GetString(bytes);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                detected = Encoding.Latin1;
                return Encoding.Latin1.GetString(bytes);
            }
        }
    }

    /// <summary>
    /// 콘솔 출력·입력 인코딩 — Windows에서는 OEM 코드 페이지(GetOEMCP), 그 외에는 현재
    /// 문화권의 OEM 코드 페이지로 정한다. 코드 페이지를 얻지 못하면 UTF-8로 폴백한다.
    /// </summary>
    public static Encoding ConsoleOem
    {
        get
        {
            try
            {
                EnsureCodePagesRegistered();
                // GetOEMCP is reached only on Windows, matching its SupportedOSPlatform attribute.
                return OemCodePageToEncoding(
                    OperatingSystem.IsWindows() ? (int)GetOEMCP() :
                    CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                DiagLog.Warn("TextEncodingDetector", "OEM 코드 페이지 실패 — UTF-8: " + ex.Message);
                return Encoding.UTF8;
            }
        }
    }

    /// <summary>
    /// OEM 코드 페이지 번호 → 콘솔 출력·입력 인코딩 매핑(0 이하·65001은 BOM 없는 UTF-8).
    /// </summary>
    public static Encoding OemCodePageToEncoding(int codePage)
    {
        // The UTF-8 returned here has no BOM, so console output does not begin with a BOM.
        bool isUtf8 = codePage <= 0 || codePage == 65001;
        if (isUtf8) return new UTF8Encoding(false);
        EnsureCodePagesRegistered();
        return Encoding.GetEncoding(codePage);
    }

    /// <summary>파일에서 감지된 인코딩으로 디코딩(단발 텍스트 파일 입력용).</summary>
    public static string ReadAllTextSmart(string path) => Decode(File.ReadAllBytes(path));

    // CRLF·CR 줄바꿈을 LF로 일괄 정규화한다.
    public static string NormalizeNewlines(string s)
        => s.Replace("\r\n", "\n").Replace('\r', '\n');

    [DllImport("kernel32.dll")]
    [SupportedOSPlatform("windows")]
    private static extern uint GetOEMCP();

    private static bool s_registered;
    private static readonly object RegisterLock = new();
}

/*
 * Issues and checks signed offline pass files that are not encrypted. CreateFile serializes the
 * payload to compact JSON, signs those exact bytes with a 256-bit ECDSA key, and wraps payload and
 * signature as Base64 in an indented JSON envelope. Read reverses this: it checks size, envelope
 * fields and signature against the pinned or injected public keys before it parses the payload.
 * Validate and CheckPassword take a payload that Read has already returned, then test app, expiry
 * and the PBKDF2 password hash stored inside it. IsIssuable and IssuableApps use the product
 * series list to decide which apps may be sold a pass.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorraTra.Core.Apps;

namespace DorraTra.Core.Contracts;

/// <summary>
/// 오프라인 고객용 열쇠 파일 — 암호화가 아니라 서명. 개인정보가 평문이라 숨길 정보가 없고,
/// 위조·앱 바꿔끼기·만료 연장을 막는 게 목표다. 서명은 P-256 원시값(64바이트, r‖s) 형식이다.
/// </summary>
public static class OfflinePassFormat
{
    public const string FormatName = "flow-offline-pass";
    public const int Version = 1;
    public const string FileExtension = ".flowpass";
    public const string PasswordAlgorithm = "pbkdf2-sha256";
    /// <summary>
    /// The iteration count must lie between MinIterations and MaxIterations. HashPassword enforces
    /// only the lower bound, while Read and CheckPassword reject counts outside the range.
    /// </summary>
    public const int DefaultIterations = 600_000;
    public const int MinIterations = 100_000;
    public const int MaxIterations = 5_000_000;
    public const int SaltBytes = 16;
    public const int HashBytes = 32;
    /// <summary>
    /// Bounds both the envelope text length in characters and the decoded payload length in bytes.
    /// </summary>
    public const int MaxFileBytes = 16 * 1024;
    public const int MinPasswordLength = 8;
    public const int MaxPasswordLength = 128;

    /// <summary>이 모드로 팔지 않는 앱.</summary>
    public static readonly IReadOnlyList<string> NotIssuableApps =
        ["FlowStation", "FlowStream", "FlowStreamHost"];

    /// <summary>
    /// SubjectPublicKeyInfo keys in Base64, used by Read when no keys are passed. A signature is
    /// accepted if any one of these keys verifies it.
    /// </summary>
    public static readonly IReadOnlyList<string> PinnedPublicKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEE/nfu/cXgjRShTh6JV16xZ4cmIuV8jGZRMe0/C0l14S5FGBp7Z127R69Y2gznvQRw/zZWP54D/bmjAxoEAowIg==",
    ];

    /// <summary>
    /// The signature covers the bytes produced with these options, so each property is always
    /// written. Read verifies the stored bytes as they are and never reserializes them.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    /// <summary>
    /// Envelope shape on disk. Missing properties stay null or 0, and Read rejects those values.
    /// </summary>
    private sealed record FileShape
    {
        [JsonPropertyName("format")] public string? Format { get; init; }
        [JsonPropertyName("v")] public int V { get; init; }
        [JsonPropertyName("payload")] public string? Payload { get; init; }
        [JsonPropertyName("sig")] public string? Sig { get; init; }
    }

    /// <summary>실패 이유를 한 단어로.</summary>
    public static string ReasonOf(OfflinePassStatus s) => s switch
    {
        OfflinePassStatus.Ok => "ok",
        OfflinePassStatus.BadFormat => "bad-format",
        OfflinePassStatus.BadSignature => "bad-signature",
        OfflinePassStatus.WrongApp => "wrong-app",
        OfflinePassStatus.Expired => "expired",
        OfflinePassStatus.WrongPassword => "password",
        OfflinePassStatus.Revoked => "revoked",
        _ => "error",
    };

    /// <summary>앱 코드의 비교는 한 곳에서 — 앞뒤 공백과 숫자 꼬리를 뗀다(전부 숫자면 그대로 둔다).</summary>
    public static string NormalizeAppId(string appId)
    {
        var value = (appId ?? "").Trim();
        var core = value.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        // For example, "FlowStation2" becomes "FlowStation", while "123" stays "123" because
        // stripping its digits would leave nothing.
        return core.Length > 0 ? core : value;
    }

    /// <summary>이 모드로 팔 제품인가 — 금지 목록을 거르고 시리즈 등재를 확인한다.</summary>
    public static bool IsIssuable(string appId)
    {
        if (string.IsNullOrWhiteSpace(appId)) return false;
        var id = appId.Trim();
        // This compares the trimmed id without stripping digits, so "FlowStation2" passes here. It
        // then fails the exact membership test below.
        if (NotIssuableApps.Contains(id, StringComparer.OrdinalIgnoreCase)) return false;
        var series = FlowAppSeries.Of(id);
        // Of can find a series through a stripped suffix, so membership is checked again against
        // the unstripped id. A numbered variant is therefore never issuable.
        return series != null && series.Apps.Contains(id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>고객이 가진 제품 시리즈 라이선스로 열쇠를 낼 수 있는 제품을 고른다.</summary>
    public static IReadOnlyList<string> IssuableApps(bool hasFlowAutomation, bool hasFlowUtility)
        => FlowAppSeries.AllAppIds
            .Where(IsIssuable)
            .Where(a => FlowAppSeries.LicenseOf(a) switch
            {
                "FlowAutomation" => hasFlowAutomation,
                "FlowUtility" => hasFlowUtility,
                _ => false,
            })
            .ToList();

    /// <summary>무작위 16바이트를 소문자 16진수로 쓴 식별자.</summary>
    public static string NewId()
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltBytes)).ToLowerInvariant();

    /// <summary>
    /// Returns Base64 salt and derived key for storage in the payload. A caller-supplied salt is
    /// used as given. Counts above MaxIterations are accepted here, but CheckPassword later rejects
    /// them.
    /// </summary>
    public static (string Salt, string Hash) HashPassword(string password, int iterations = DefaultIterations,
        byte[]? salt = null)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentOutOfRangeException.ThrowIfLessThan(iterations, MinIterations);
        salt ??= System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltBytes);
        var key = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(password), salt, iterations,
            System.Security.Cryptography.HashAlgorithmName.SHA256, HashBytes);
        return (Convert.ToBase64String(salt), Convert.ToBase64String(key));
    }

    public static bool CheckPassword(OfflinePassPayload payload, string? password)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (password is null) return false;
        if (!string.Equals(payload.PwAlg, PasswordAlgorithm, StringComparison.Ordinal)) return false;
        // Rejects out-of-range counts before PBKDF2 runs, which limits how much work one file can
        // demand.
        if (payload.PwIter is < MinIterations or > MaxIterations) return false;
        byte[] salt, hash;
        try { salt = Convert.FromBase64String(payload.PwSalt); hash = Convert.FromBase64String(payload.PwHash); }
        catch (FormatException) { return false; }
        // The salt must be at least 8 bytes and the hash exactly HashBytes, because the candidate
        // below is derived at that length.
        if (salt.Length < 8 || hash.Length != HashBytes) return false;
        var candidate = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(password), salt, payload.PwIter,
            System.Security.Cryptography.HashAlgorithmName.SHA256, HashBytes);
        // Compares in constant time, so the time taken does not reveal how many leading bytes
        // matched.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(candidate, hash);
    }

    /// <summary>파일 텍스트를 만든다 — 페이로드 바이트에 서명하고 둘 다 Base64로 싣는다.
    /// signingKey는 P-256이어야 하며 원시값(64바이트) 서명을 낸다.</summary>
    public static string CreateFile(OfflinePassPayload payload, System.Security.Cryptography.ECDsa signingKey)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(signingKey);
        // Only keys that report a 256-bit size are accepted, which matches the 64-byte fixed-field
        // signature that Read expects.
        if (signingKey.KeySize != 256) throw new ArgumentException("P-256 키만 씁니다.", nameof(signingKey));
        var data = JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJson);
        var sig = signingKey.SignData(data, System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return JsonSerializer.Serialize(new FileShape
        {
            Format = FormatName,
            V = Version,
            Payload = Convert.ToBase64String(data),
            Sig = Convert.ToBase64String(sig),
        }, FileJson);
    }

    /// <summary>파일을 읽고 서명을 고정 키로 검증한다(실패 사유는 status로). publicKeys는 키 주입점.</summary>
    public static OfflinePassPayload? Read(string fileText, out OfflinePassStatus status,
        IReadOnlyList<string>? publicKeys = null)
    {
        // Every early return below reports BadFormat. Only a failed signature check changes the
        // status to BadSignature.
        status = OfflinePassStatus.BadFormat;
        if (string.IsNullOrWhiteSpace(fileText) || fileText.Length > MaxFileBytes) return null;
        FileShape? shape;
        try { shape = JsonSerializer.Deserialize<FileShape>(fileText); }
        catch (JsonException) { return null; }
        if (shape is null || !string.Equals(shape.Format, FormatName, StringComparison.Ordinal) ||
            shape.V != Version || string.IsNullOrWhiteSpace(shape.Payload) || string.IsNullOrWhiteSpace(shape.Sig)) return null;
        byte[] data, sig;
        try { data = Convert.FromBase64String(shape.Payload); sig = Convert.FromBase64String(shape.Sig); }
        catch (FormatException) { return null; }
        // Rejects empty values and oversized signatures before any key import or verification.
        if (data.Length == 0 || data.Length > MaxFileBytes || sig.Length == 0 || sig.Length > 256) return null;
        // The signature is checked before the payload is parsed, so JSON from an unverified source
        // is never deserialized.
        if (!VerifyBytes(data, sig, publicKeys ?? PinnedPublicKeys))
        {
            status = OfflinePassStatus.BadSignature; return null;
        }
        OfflinePassPayload? payload;
        try { payload = JsonSerializer.Deserialize<OfflinePassPayload>(data); }
        catch (JsonException) { return null; }
        // These checks run after verification and still report BadFormat. The iteration bound
        // matches the one in CheckPassword.
        if (payload is null || payload.V != Version || string.IsNullOrWhiteSpace(payload.Id) ||
            string.IsNullOrWhiteSpace(payload.App) || payload.PwIter is < MinIterations or > MaxIterations) return null;
        status = OfflinePassStatus.Ok;
        return payload;
    }

    /// <summary>서명이 검증된 페이로드에 대한 판단 — 앱 바꿔끼기와 만료.</summary>
    public static OfflinePassStatus Validate(OfflinePassPayload payload, string appId, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Both sides are normalized, so a pass for "FlowAtelier" matches app id "FlowAtelier2",
        // and the comparison ignores case.
        if (!string.Equals(NormalizeAppId(payload.App), NormalizeAppId(appId), StringComparison.OrdinalIgnoreCase))
            return OfflinePassStatus.WrongApp;
        // An expiry exactly equal to now already counts as expired. A pass with no expiry never
        // expires.
        if (payload.ExpiresAt is { } exp && ToUtc(exp) <= ToUtc(nowUtc)) return OfflinePassStatus.Expired;
        return OfflinePassStatus.Ok;
    }

    /// <summary>만료일 표시 — 날짜만, 문화는 고정.</summary>
    public static string ExpiryDateText(OfflinePassPayload payload)
        => payload.ExpiresAt is { } exp
            ? ToUtc(exp).ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// A value of Unspecified kind is taken to be UTC, not local, so it is relabelled without
    /// shifting its clock time.
    /// </summary>
    private static DateTime ToUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };

    private static bool VerifyBytes(byte[] data, byte[] sig, IReadOnlyList<string> keys)
    {
        // A 64-byte signature is read as fixed-field r‖s, and any other length is read as a DER
        // sequence.
        var format = sig.Length == 64
            ? System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation
            : System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence;
        // A key that fails Base64 decoding or import, or is not 256-bit, is skipped, and the next
        // key is tried.
        foreach (var k in keys)
        {
            try
            {
                using var ecdsa = System.Security.Cryptography.ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(k), out _);
                if (ecdsa.KeySize != 256) continue;
                if (ecdsa.VerifyData(data, sig, System.Security.Cryptography.HashAlgorithmName.SHA256, format)) return true;
            }
            catch (System.Security.Cryptography.CryptographicException) { /* 다음 키 */ }
            catch (FormatException) { /* 다음 키 */ }
        }
        return false;
    }

    /// <summary>
    /// Returns null for empty input, bad Base64, invalid PKCS#8 data or a key that is not 256-bit.
    /// The caller disposes the key it receives.
    /// </summary>
    public static System.Security.Cryptography.ECDsa? LoadPrivateKey(string? pkcs8Base64)
    {
        if (string.IsNullOrWhiteSpace(pkcs8Base64)) return null;
        try
        {
            var e = System.Security.Cryptography.ECDsa.Create();
            e.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8Base64.Trim()), out _);
            if (e.KeySize == 256) return e;
            e.Dispose();
        }
        catch (System.Security.Cryptography.CryptographicException) { }
        catch (FormatException) { }
        return null;
    }

    /// <summary>
    /// Produces the same Base64 SubjectPublicKeyInfo form as PinnedPublicKeys, so the result can be
    /// pinned or passed to Read as publicKeys.
    /// </summary>
    public static string PublicKeyOf(System.Security.Cryptography.ECDsa key)
        => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
}

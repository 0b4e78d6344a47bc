using System.Text.RegularExpressions;

namespace DorraTra.Platform.Ai;

/// <summary>
/// Redacts obvious secrets from text BEFORE that text is written to anything the user didn't
/// already see on screen: a log, a history file, or a broadcast/clipboard dispatch.
///
/// This is DEFENCE IN DEPTH, not a guarantee. Regex over natural language cannot find every
/// 비밀번호 or every token, so nothing may rely on it being total. What it does buy is that an
/// ACCIDENTAL credential — a pasted snippet, an OCR string, a key=value line in a
/// .env someone selected — is the common case, and that is exactly the case these rules hit.
/// </summary>
public static class SageRedactor
{
    /// <summary>
    /// Unused here; each rule spells out its options inline.
    /// </summary>
    private const RegexOptions O = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    // Order matters: the key= rule runs first so the contents of a PrivateKey line are already
    // collapsed before the generic patterns sweep what remains.
    private static readonly (Regex Rx, bool KeepPrefix)[] Rules =
    [
        // ---- value-carrying forms (key=value / key: value) ----
        (new Regex(@"(?im)^(\s*(?:PrivateKey|PresharedKey)\s*=\s*)\S+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        // JSON key/value form ("password": "…"). Only keys that can ONLY ever name a credential
        // are listed; the broader keyword list stays in the = / : rule below.
        (new Regex(@"(?i)(""(?:password|passwd|pwd|pass|token|access_?token|refresh_?token|api_?key|apikey|secret|client_?secret|private_?key|preshared_?key|license_?key|product_?key)""\s*:\s*"")[^""]*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        (new Regex(@"(?i)(\b(?:password|passwd|pwd|pass|token|access_token|refresh_token|api_?key|apikey|secret|client_secret|auth)\s*[=:]\s*""?)[^\s""&;,]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        // Korean credential-bearing keywords, for lines copied from tools with Korean field labels.
        (new Regex(@"((?:비밀\s?번호|비번|암호|패스워드|인증\s?키|인증\s?토큰|토큰|시크릿|비밀\s?키|개인\s?키|API\s?키|접속\s?키)\s*[=:：]\s*""?)[^\s""&;,]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        (new Regex(@"(?i)(\bAuthorization\s*[:=]\s*(?:Basic|Bearer|Digest|Token|Negotiate|NTLM)?\s*)[^\s""]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        (new Regex(@"(?i)(\bBasic\s+)[A-Za-z0-9+/]{8,}=*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),
        // user:password@host URL form — escapes the plain =/: rule above because the credential
        // is wedged between ':' and '@', not after a key.
        (new Regex(@"(?i)(\b[a-z][a-z0-9+.\-]*://[^\s/:@]+:)[^\s/@]+(?=@)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        (new Regex(@"(?i)(\bBearer\s+)[A-Za-z0-9\-._~+/]+=*",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        (new Regex(@"(dpapi:)[A-Za-z0-9+/=]+",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), true),

        // ---- value-only forms (no key, so the match is replaced whole) ----
        (new Regex(@"\b[A-Z0-9]{5}(?:-[A-Z0-9]{5}){4}\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), false),

        // A JWT is dot-joined base64url.
        (new Regex(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), false),

        (new Regex(@"\bsk-[A-Za-z0-9_-]{16,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), false),

        (new Regex(@"\bAIza[0-9A-Za-z_-]{30,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), false),

        (new Regex(@"\bgh[pousr]_[A-Za-z0-9]{20,}",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), false),

        // 43 base64 chars followed by '=' is a 256-bit digest or key *in base64*. The leading
        // (?<![A-Za-z0-9+/]) and the lookahead stop it firing inside a longer base64 run.
        (new Regex(@"(?<![A-Za-z0-9+/])[A-Za-z0-9+/]{43}=(?![A-Za-z0-9+/=])",
            RegexOptions.Compiled | RegexOptions.CultureInvariant), false),
    ];

    /// <param name="count">
    /// How many substitutions were made. Exposed so a caller can assert redaction HAPPENED rather
    /// than just that a string came back.
    /// </param>
    /// <param name="extra">Additional patterns whose whole match is replaced by the mask.</param>
    public static string Redact(string? text, out int count, IEnumerable<Regex>? extra = null)
    {
        count = 0;
        // Null and empty both return an empty string with count 0.
        if (string.IsNullOrEmpty(text)) return text ?? "";

        // The redaction marker is shown to end users, so it comes from the localised resources.
        string mask = DorraTra.Platform.Resources.SageText.Redact_Mask;
        // Counts matches across all rules, so one secret hit by two rules adds two.
        int n = 0;

        // Each rule runs on the output of the previous one, so later rules also see the masks
        // inserted earlier.
        foreach (var (rx, keepPrefix) in Rules)
        {
            text = rx.Replace(text, m =>
            {
                n++;
                // For prefix rules, group 1 keeps the key text, so "password=abc" becomes
                // "password=" followed by the mask; value-only rules replace the whole match.
                return keepPrefix ? m.Groups[1].Value + mask : mask;
            });
        }

        if (extra != null)
        {
            foreach (var rx in extra)
            {
                // Extra patterns always run after the built-in rules and replace their whole
                // match; groups are ignored.
                text = rx.Replace(text, _ =>
                {
                    n++;
                    return mask;
                });
            }
        }

        // Count is assigned only at the end, but the lambdas run synchronously, so it is complete
        // when the method returns.
        count = n;
        return text;
    }

    public static string Redact(string? text) => Redact(text, out _);
}

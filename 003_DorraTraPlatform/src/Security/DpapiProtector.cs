/*
 * Wraps Windows DPAPI (ProtectedData) to turn strings, byte arrays and SecureStrings into Base64
 * ciphertext and back, using the scope and optional UTF-8 entropy fixed at construction. Protect
 * and unprotect must use the same entropy and scope. DecryptString turns every failure into an
 * empty string. TryDecryptStringWithFallback returns null on failure and retries with older
 * protectors through TryUnprotectWithFallback. Temporary plaintext buffers are cleared in finally
 * blocks.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security
{
    /// <summary>
    /// DPAPI(기본 CurrentUser Scope) + Base64 기반 문자열 암복호화.
    /// Entropy 를 주면 앱별로 고유하게 붙일 수 있다.
    /// </summary>
    public sealed class DpapiProtector
    {
        /// <summary>
        /// Null when the tag is null or empty. Data protected with one entropy unprotects only with
        /// the same bytes, so changing the tag leaves older values readable only through the
        /// fallback path.
        /// </summary>
        private readonly byte[]? _entropy;
        private readonly DataProtectionScope _scope;

        public DpapiProtector(string? entropyTag = null, DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            _entropy = string.IsNullOrEmpty(entropyTag) ? null : Encoding.UTF8.GetBytes(entropyTag);
            _scope = scope;
        }

        public string EncryptString(string plainText)
        {
            // Empty or null input skips DPAPI and yields "", and DecryptString("") returns "", so
            // empty values round-trip without ciphertext.
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;

            var raw = Encoding.UTF8.GetBytes(plainText);
            try
            {
                var cipher = ProtectedData.Protect(raw, _entropy, _scope);
                return Convert.ToBase64String(cipher);
            }
            finally
            {
                // Clears the plaintext copy even when Protect throws; that exception still
                // propagates to the caller.
                Array.Clear(raw, 0, raw.Length);
            }
        }

        public string DecryptString(string cipherBase64)
        {
            if (string.IsNullOrEmpty(cipherBase64))
                return string.Empty;

            try
            {
                var cipher = Convert.FromBase64String(cipherBase64);
                var raw = ProtectedData.Unprotect(cipher, _entropy, _scope);
                try
                {
                    return Encoding.UTF8.GetString(raw);
                }
                finally
                {
                    Array.Clear(raw, 0, raw.Length);
                }
            }
            catch (FormatException)
            {
                // Bad Base64 and failed unprotect both give "", which cannot be told apart from a
                // stored empty value; TryDecryptStringWithFallback returns null so callers can
                // make that distinction.
                return string.Empty;
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }

        public DataProtectionScope Scope => _scope;

        public bool HasEntropy => _entropy != null;

        /// <summary>
        /// 먼저 지금 방식으로 풀고, 안 되면 넘긴 옛 방식을 차례로 시도한다. 처음 성공한 값을
        /// 돌려주고, 모두 실패하면 null 을 돌려준다.
        /// <para>
        /// 옛 방식으로 풀렸으면 <paramref name="usedLegacy"/> 가 true 가 된다 — 호출자는 그 평문을
        /// 지금 방식으로 다시 보호해 둘 수 있다.
        /// </para>
        /// </summary>
        public byte[]? TryUnprotectWithFallback(byte[] cipher, out bool usedLegacy, params DpapiProtector[] legacy)
        {
            usedLegacy = false;
            // Null or empty ciphertext returns null with usedLegacy left false, and no protector
            // is tried.
            if (cipher == null || cipher.Length == 0)
                return null;

            try
            {
                // Only a CryptographicException leads to the fallback; other exception types
                // propagate.
                return Decrypt(cipher);
            }
            catch (CryptographicException first)
            {
                // Legacy protectors are tried in the given order, and null entries are skipped.
                // With legacy [A, B], if the current protector and A fail but B succeeds, B's
                // plaintext is returned with usedLegacy true.
                foreach (var other in legacy ?? Array.Empty<DpapiProtector>())
                {
                    if (other == null)
                        continue;
                    try
                    {
                        var plain = other.Decrypt(cipher);
                        usedLegacy = true;
                        return plain;
                    }
                    catch (CryptographicException)
                    {
                        // 다음 방식도 시도한다.
                    }
                }

                // The count shown is the array length, including any null entries that were
                // skipped.
                DiagLog.Warn("DpapiProtector",
                    $"복호화 실패 — 현재 방식·옛 방식 {(legacy != null ? legacy.Length : 0)}개 모두 못 풂(다른 PC·사용자에서 만든 값이거나 손상): {first.Message}");
                return null;
            }
        }

        /// <summary>
        /// Base64 문자열을 <see cref="TryUnprotectWithFallback"/> 경로로 푼다. 복호화에 실패하면
        /// 빈 문자열이 아니라 null 을 돌려준다 — "값이 비어 있음"과 "복호화를 못 함"을
        /// 구분해야 하기 때문이다.
        /// </summary>
        public string? TryDecryptStringWithFallback(string cipherBase64, out bool usedLegacy, params DpapiProtector[] legacy)
        {
            usedLegacy = false;
            if (string.IsNullOrEmpty(cipherBase64))
                return null;

            byte[] cipher;
            try
            {
                // Surrounding whitespace is trimmed before decoding, so a value padded with a
                // trailing newline still decodes.
                cipher = Convert.FromBase64String(cipherBase64.Trim());
            }
            catch (FormatException)
            {
                return null;
            }

            // usedLegacy is overwritten here by the inner call.
            var raw = TryUnprotectWithFallback(cipher, out usedLegacy, legacy);
            if (raw == null)
                return null;
            try
            {
                return Encoding.UTF8.GetString(raw);
            }
            finally
            {
                Array.Clear(raw, 0, raw.Length);
            }
        }

        /// <summary>
        /// Unlike the string methods, there is no empty-input shortcut, and Protect failures are
        /// not caught.
        /// </summary>
        public byte[] Encrypt(byte[] data) => ProtectedData.Protect(data, _entropy, _scope);

        public byte[] Decrypt(byte[] cipher) => ProtectedData.Unprotect(cipher, _entropy, _scope);

        /// <summary>
        /// <see cref="SecureString"/>에서 평문을 꺼내 DPAPI 로 보호하고,
        /// 임시 BSTR/바이트 배열은 반드시 지운다(메모리 덤프에 평문이 남지 않도록 최선).
        /// </summary>
        public string EncryptSecureString(SecureString secure)
        {
            if (secure == null || secure.Length == 0)
                return string.Empty;

            IntPtr bstr = IntPtr.Zero;
            byte[]? raw = null;
            try
            {
                bstr = Marshal.SecureStringToBSTR(secure);
                // A BSTR keeps its byte length in the four bytes before the pointer. Dividing by
                // sizeof(char) gives the character count, so a prefix of 10 means 5 chars.
                var len = Marshal.ReadInt32(bstr, -4) / sizeof(char);
                var chars = new char[len];
                try
                {
                    Marshal.Copy(bstr, chars, 0, len);
                    raw = Encoding.UTF8.GetBytes(chars);
                    var cipher = ProtectedData.Protect(raw, _entropy, _scope);
                    return Convert.ToBase64String(cipher);
                }
                finally
                {
                    Array.Clear(chars, 0, chars.Length);
                }
            }
            finally
            {
                // ZeroFreeBSTR zeroes the unmanaged copy before freeing it. raw is cleared here
                // because it may be set in the inner block and must be wiped even when Protect
                // throws.
                if (bstr != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(bstr);
                if (raw != null)
                    Array.Clear(raw, 0, raw.Length);
            }
        }
    }
}

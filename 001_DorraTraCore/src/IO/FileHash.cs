/*
 * Computes SHA-256, SHA-1 or MD5 digests of files or byte arrays as lowercase hex strings. Each
 * file method creates a new algorithm instance and hands it to a shared helper, sync or async. The
 * helper opens the file for reading, hashes the stream, and disposes both.
 */
using System.Security.Cryptography;

namespace DorraTra.Core.IO;

/// <summary>SHA-256/1/MD5 해시 — 파일은 스트림으로 읽어 메모리 사용을 일정하게 한다.</summary>
public static class FileHash
{
    // ── 비동기(스트림 읽기, 대용량 파일에 권장) ──
    public static Task<string> Sha256FileAsync(string filePath, CancellationToken ct = default) => HashFileAsync(SHA256.Create(), filePath, ct);

    public static Task<string> Sha1FileAsync(string filePath, CancellationToken ct = default) => HashFileAsync(SHA1.Create(), filePath, ct);

    public static Task<string> Md5FileAsync(string filePath, CancellationToken ct = default) => HashFileAsync(MD5.Create(), filePath, ct);

    /// <summary>
    /// Owns algo and disposes it even when File.OpenRead throws, so each call needs a fresh
    /// instance.
    /// </summary>
    private static async Task<string> HashFileAsync(HashAlgorithm algo, string filePath, CancellationToken ct)
    {
        using (algo)
        {
            await using var stream = File.OpenRead(filePath);
            var bytes = await algo.ComputeHashAsync(stream, ct).ConfigureAwait(false);
            // Convert.ToHexString yields uppercase, so lowering it makes a 32-byte SHA-256 digest
            // into 64 lowercase characters.
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }

    // ── 동기 ──
    public static string Sha256File(string filePath) => HashFile(SHA256.Create(), filePath);

    public static string Sha1File(string filePath) => HashFile(SHA1.Create(), filePath);

    public static string Md5File(string filePath) => HashFile(MD5.Create(), filePath);

    private static string HashFile(HashAlgorithm algo, string filePath)
    {
        using (algo)
        {
            using var stream = File.OpenRead(filePath);
            var bytes = algo.ComputeHash(stream);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }

    // ── 바이트 배열 직접 해시 ──
    public static string Sha256Bytes(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// The static one-shot HashData needs no instance to dispose.
    /// </summary>
    public static string Sha1Bytes(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    public static string Md5Bytes(byte[] data) => Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
}

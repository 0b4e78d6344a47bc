/*
 * Streams an HTTP response body into a file or a byte array in 81920-byte chunks, reporting
 * progress only when the whole percent changes. The file path reads headers first and copies into
 * a uniquely named ".part" file beside the target through CopyCheckedAsync, which can hash the
 * bytes and stop a stalled read. It then checks the result with Validate before moving the file
 * into place. On any exception the partial file is deleted and the exception rethrown. The
 * byte-array path uses CopyWithProgressAsync and applies no length or hash checks.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace DorraTra.Core.Net.Http;

public static class ProgressDownload
{
    /// <summary>
    /// Used both as the copy buffer size and as the FileStream buffer size.
    /// </summary>
    private const int BufferSize = 81920;

    /// <summary>
    /// Owns and disposes the GET request it builds; goes through DownloadOptions.Default, so no
    /// checks or idle limit apply.
    /// </summary>
    public static async Task ToFileAsync(HttpClient client, string url, string filePath,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        await ToFileAsync(client, req, filePath, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller keeps ownership of request; default options mean no verification.
    /// </summary>
    public static Task ToFileAsync(HttpClient client, HttpRequestMessage request, string filePath,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
        => ToFileAsync(client, request, filePath, DownloadOptions.Default, progress, ct);

    public static async Task ToFileAsync(HttpClient client, HttpRequestMessage request, string filePath,
        DownloadOptions options, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        // ResponseHeadersRead lets the body stream instead of being buffered whole, and a
        // non-success status throws before any file is created.
        using var resp = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // -1 marks an unknown length, which turns off percent reporting and the Content-Length
        // check.
        long total = resp.Content.Headers.ContentLength ?? -1;
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // A new GUID per call keeps concurrent downloads to the same target apart, and
        // FileMode.CreateNew throws rather than overwrite an existing file; filePath itself is
        // untouched until verification passes.
        var tmp = $"{filePath}.{Guid.NewGuid():N}.part";
        try
        {
            await using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize))
            {
                var copy = await CopyCheckedAsync(src, dst, total, progress, options, ct).ConfigureAwait(false);
                // Flushed before checking and moving; if Verify throws, the using blocks close the
                // FileStream before the catch deletes tmp.
                await dst.FlushAsync(ct).ConfigureAwait(false);
                Verify(copy, total, options, request.RequestUri?.ToString() ?? filePath);
            }
            // Runs after both streams are disposed, and overwrites any existing file at filePath.
            File.Move(tmp, filePath, true);
        }
        catch
        {
            // A cleanup failure is only logged, so the exception that caused it (including
            // cancellation or a timeout) is the one rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); }
            catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn("ProgressDownload", $"tmp 정리 실패 {tmp}: {ex.Message}"); }
            throw;
        }
    }

    public static async Task<byte[]> ToBytesAsync(HttpClient client, string url, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        long total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Pre-sizes the buffer to the announced length, capped at int.MaxValue; an unknown length
        // starts empty and grows.
        using var mem = new MemoryStream(total > 0 ? (int)Math.Min(total, int.MaxValue) : 0);
        await CopyWithProgressAsync(src, mem, total, progress, ct).ConfigureAwait(false);
        return mem.ToArray();
    }

    /// <summary>
    /// Returns null when every enabled check passes, otherwise the message for the first failure in
    /// the order Content-Length, ExpectedLength, SHA-256. With VerifyLength set, contentLength 1000
    /// and bytes 998, the Content-Length message is returned; contentLength -1 skips that check.
    /// The hash comparison trims and ignores case, and a null sha256Hex fails whenever a hash is
    /// expected.
    /// </summary>
    public static string? Validate(long bytes, string? sha256Hex, long contentLength, DownloadOptions options)
    {
        if (options.VerifyLength && contentLength >= 0 && bytes != contentLength)
            return $"받은 길이 {bytes} ≠ 알린 길이 {contentLength}";
        if (options.ExpectedLength is { } expectedLength && bytes != expectedLength)
            return $"받은 길이 {bytes} ≠ 기대 길이 {expectedLength}";
        if (!string.IsNullOrWhiteSpace(options.ExpectedSha256) &&
            !string.Equals(options.ExpectedSha256.Trim(), sha256Hex, StringComparison.OrdinalIgnoreCase))
            return $"SHA-256 불일치(기대 {options.ExpectedSha256.Trim()}, 받음 {sha256Hex})";
        return null;
    }

    private static void Verify(CopyResult r, long total, DownloadOptions options, string what)
    {
        // Labels the error with the request URI, or the file path when there is none.
        var error = Validate(r.Bytes, r.Sha256Hex, total, options);
        if (error != null) throw new InvalidDataException($"다운로드 검증 실패 — {what}: {error}");
    }

    internal readonly record struct CopyResult(long Bytes, string? Sha256Hex);

    private static async Task<CopyResult> CopyCheckedAsync(
        Stream src, Stream dst, long total, IProgress<DownloadProgress>? progress,
        DownloadOptions options, CancellationToken ct)
    {
        // The hash is computed only when an expected hash is set; otherwise sha is null and the
        // hash steps are skipped.
        using var sha = string.IsNullOrWhiteSpace(options.ExpectedSha256) ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        long done = 0;
        int lastReportedPercent = -1;
        var idle = options.IdleTimeout;

        while (true)
        {
            int read;
            // The idle limit covers each read separately: a new linked source per read gives every
            // read the full limit.
            if (idle is { } limit && limit > TimeSpan.Zero)
            {
                using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idleCts.CancelAfter(limit);
                try { read = await src.ReadAsync(buffer.AsMemory(), idleCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new TimeoutException($"다운로드가 {limit.TotalSeconds:0}초 동안 멈췄습니다({done} 바이트에서)."); }
            }
            else
            {
                read = await src.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            }

            // A read of zero means the stream has ended.
            if (read <= 0) break;
            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            sha?.AppendData(buffer, 0, read);
            done += read;
            if (progress != null && total > 0)
            {
                // For example 40960 of 81920 bytes gives 50; chunks that leave the integer percent
                // unchanged report nothing.
                int percent = (int)(done * 100 / total);
                if (percent != lastReportedPercent)
                {
                    lastReportedPercent = percent;
                    progress.Report(new DownloadProgress(done, total, percent));
                }
            }
        }

        // A final report follows the loop whenever progress is given: 100 with a known total, -1
        // without.
        progress?.Report(new DownloadProgress(done, total, total > 0 ? 100 : -1));
        // Convert.ToHexString yields uppercase hex, which Validate compares case-insensitively.
        return new CopyResult(done, sha is null ? null : Convert.ToHexString(sha.GetHashAndReset()));
    }

    /// <summary>
    /// The same chunked loop and progress rules as CopyCheckedAsync, without hashing or an idle
    /// limit.
    /// </summary>
    private static async Task CopyWithProgressAsync(Stream src, Stream dst, long total, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var buffer = new byte[BufferSize];
        long done = 0;
        int lastReportedPercent = -1;
        int read;
        while ((read = await src.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            if (progress != null && total > 0)
            {
                int percent = (int)(done * 100 / total);
                if (percent != lastReportedPercent)
                {
                    lastReportedPercent = percent;
                    progress.Report(new DownloadProgress(done, total, percent));
                }
            }
        }
        progress?.Report(new DownloadProgress(done, total, total > 0 ? 100 : -1));
    }
}

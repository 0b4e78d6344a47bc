using DorraTra.Core.Logging;

namespace DorraTra.Platform.Security;

/// <summary>
/// 외부에서 받아오는 설치 프로그램·실행 파일을 실행하기 전에 파일 단위로 검증한다.
/// 검증 기준은 기대 SHA-256 해시와 Authenticode 서명사 허용 목록(<see cref="Authenticode"/>)이다.
/// </summary>
public static class VerifiedInstaller
{
    /// <summary>작업 폴더 이름의 접두사.</summary>
    private const string WorkDirPrefix = "DorraTra-inst-";

    /// <summary>
    /// 순수 판정(I/O 없음, 단독 테스트 대상). 충족 요건이 하나도 없으면
    /// <c>RequireHashOrPublisher=true</c>(게이트로서의 사용)는
    /// <see cref="InstallerCheck.NoRequirement"/>, false(호출자가 판정 결과만 받을 때)는
    /// <see cref="InstallerCheck.Ok"/>.
    /// </summary>
    public static InstallerCheck Evaluate(
        string actualSha256, AuthenticodeResult signature, InstallerRequirements req)
    {
        // The order of the checks decides which failure is reported. A broken signature wins over
        // every other result, and a missing requirement wins over a hash or publisher mismatch.
        ArgumentNullException.ThrowIfNull(req);

        bool hasHash = !string.IsNullOrWhiteSpace(req.ExpectedSha256);
        // A publisher list that holds only blank entries counts as no publisher requirement at
        // all.
        bool hasPublisher = req.AllowedPublishers is { Count: > 0 } pubs
            && pubs.Any(p => !string.IsNullOrWhiteSpace(p));

        // 서명이 이미 깨졌거나 위조로 보면(UNTRUSTED/TAMPERED) 나머지 판정과 무관하게 막는다.
        if (signature.MustBlock)
        {
            return InstallerCheck.SignatureBroken;
        }

        // When RequireHashOrPublisher is false and neither a hash nor a publisher is given, the
        // call falls through to Ok.
        if (!hasHash && !hasPublisher && req.RequireHashOrPublisher)
        {
            return InstallerCheck.NoRequirement;
        }

        // The comparison trims both sides and ignores case, so a lowercase expected hash matches
        // the uppercase hex from Convert.ToHexString. A null actual hash never matches.
        if (hasHash
            && !string.Equals(actualSha256?.Trim(), req.ExpectedSha256!.Trim(),
                StringComparison.OrdinalIgnoreCase))
        {
            return InstallerCheck.HashMismatch;
        }

        if (hasPublisher && !Authenticode.IsPublisherAllowed(signature, req.AllowedPublishers))
        {
            return InstallerCheck.PublisherNotAllowed;
        }

        return InstallerCheck.Ok;
    }

    /// <summary>
    /// 메모리의 바이트를 작업 폴더에 원본 파일명의 확장자를 유지한 채 저장하고 검증한다.
    /// 호출자는 <see cref="VerifiedInstallerFile.Path"/>를 설치 프로그램 인자로 넘기고 끝나면
    /// Dispose를 호출한다(파일의 수명이 경로가 아니라 핸들에 묶인다).
    /// </summary>
    public static VerifiedInstallerFile Stage(byte[] data, string fileName, InstallerRequirements requirements)
    {
        ArgumentNullException.ThrowIfNull(data);

        using var ms = new MemoryStream(data, writable: false);
        // The call passes CancellationToken.None, so the synchronous path cannot be cancelled.
        return StageAsync(ms, fileName, requirements, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// URL에서 스트리밍으로 내려받아 곧바로 <see cref="StageAsync(Stream,
    /// string, InstallerRequirements, CancellationToken)"/>로 같은 검증 경로를 탄다.
    /// </summary>
    public static async Task<VerifiedInstallerFile> DownloadAsync(
        HttpClient http, string url, string fileName, InstallerRequirements requirements,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);

        // ResponseHeadersRead returns once the headers arrive, so the body streams straight into
        // the file instead of being buffered in memory first.
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await StageAsync(src, fileName, requirements, ct).ConfigureAwait(false);
    }
#nullable disable

    /// <summary>
    /// 스트림의 바이트를 작업 폴더의 새 파일에 복사 → 그 파일을 읽기 공유로 연 FileStream
    /// (해시·Authenticode 검증 중에도 쓰기 잠금 유지) → 검증 통과 시 핸들을
    /// <see cref="VerifiedInstallerFile"/>로 넘김.
    /// 어느 단계든 실패하면(복사·판정·예외) 핸들을 닫고 폴더를 통째로 삭제한 뒤 다시 던진다.
    /// </summary>
    public static async Task<VerifiedInstallerFile> StageAsync(
        Stream source, string fileName, InstallerRequirements requirements,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(requirements);

        string ext = Path.GetExtension(fileName ?? "");
        // For "setup.exe" this gives ext ".exe" and base "setup". A null or blank name gives the
        // base "installer" with no extension.
        string safeBase = Path.GetFileNameWithoutExtension(fileName ?? "") is { } s && !string.IsNullOrWhiteSpace(s) ? s : "installer";
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            safeBase = safeBase.Replace(c, '_');
        }

        // 보호 작업 폴더를 만들지 못하면 TEMP 아래의 평범한 폴더로 폴백한다.
        var protectedDir = ProtectedWorkDir.Create(WorkDirPrefix);
        var workDir = protectedDir
                      ?? Path.Combine(Path.GetTempPath(), WorkDirPrefix + Guid.NewGuid().ToString("N"));
        if (protectedDir == null)
        {
            Directory.CreateDirectory(workDir);
        }
        // The GUID suffix keeps names unique, so the CreateNew below does not collide with an
        // earlier file.
        var workPath = Path.Combine(workDir, $"{safeBase}-{Guid.NewGuid():N}{ext}");

        // 판정 성공 시 이 핸들의 수명(잠금)을 호출자에게 넘긴다 — try/finally로 닫지 않는
        // 유일한 경로. 그 외 어디서든 실패하면 catch에서 핸들·폴더를 정리한다.
        FileStream handle = null;
        try
        {
            // CreateNew(이미 있으면 IOException) + Share.None — 쓰는 동안 다른 프로세스가
            // 이 파일을 열 수 없다.
            await using (var dest = new FileStream(
                workPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                bufferSize: 81920, useAsync: true))
            {
                await source.CopyToAsync(dest, ct).ConfigureAwait(false);
            }

            // The read handle is opened before hashing and stays open through the signature check
            // and the hand-over. FileShare.Read keeps writers out, so the bytes that were hashed
            // are the bytes that get run.
            handle = new FileStream(workPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            string actualSha256;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                actualSha256 = Convert.ToHexString(sha.ComputeHash(handle));
            }
            // Rewinds to the start because ComputeHash left the stream at its end, and the caller
            // receives this same stream.
            handle.Position = 0;

            // 핸들은 FileShare.Read로 열려 있으므로 경로 기반 서명 검증이 같은 파일을 읽을 수 있고,
            // 쓰기 잠금은 유지된다.
            var sig = Authenticode.Verify(workPath);
            var check = Evaluate(actualSha256, sig, requirements);
            DiagLog.Info("VerifiedInstaller",
                $"{fileName}: sha256={actualSha256} 서명={sig.Verdict}(0x{sig.Status:X8}) " +
                $"CN='{sig.SignerName}' O='{sig.SignerOrganization}' → {check}");

            // The default arm of the switch covers NoRequirement.
            if (check != InstallerCheck.Ok)
            {
                string detail = check switch
                {
                    InstallerCheck.HashMismatch => $"SHA-256 mismatch: expected={requirements.ExpectedSha256}, actual={actualSha256}",
                    InstallerCheck.SignatureBroken => $"Authenticode {sig.Verdict} (0x{sig.Status:X8})",
                    InstallerCheck.PublisherNotAllowed =>
                        $"publisher not allowed: verdict={sig.Verdict}, CN='{sig.SignerName}', O='{sig.SignerOrganization}'",
                    _ => "no expected hash or publisher given",
                };
                throw new InstallerVerificationException(check, detail);
            }

            var result = new VerifiedInstallerFile(workPath, workDir, protectedDir != null, handle, actualSha256, sig);
            handle = null; // 소유권 이전 — 이후 정리는 VerifiedInstallerFile.Dispose가 맡는다.
            return result;
        }
        catch
        {
            // 핸들 정리는 IOException만 잡는다 — 그 밖의 오류는 원본 예외를 가리지 않게 그대로 둔다.
            try { handle?.Dispose(); }
            catch (IOException e) { DiagLog.Warn("VerifiedInstaller", "핸들 정리: " + e.Message); }
            // 보호 폴더였으면 ProtectedWorkDir로, 아니면 평범한 재귀 삭제로 정리한다.
            if (protectedDir != null)
            {
                ProtectedWorkDir.Delete(workDir);
            }
            else
            {
                try { Directory.Delete(workDir, recursive: true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    DiagLog.Warn("VerifiedInstaller", $"정리({workDir}): " + e.Message);
                }
            }
            // The bare throw keeps the original exception and its stack, including the
            // InstallerVerificationException and its check value.
            throw;
        }
    }
#nullable restore
}

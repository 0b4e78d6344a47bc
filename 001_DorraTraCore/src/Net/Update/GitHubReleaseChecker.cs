using System.Net;
using System.Text.Json;
using DorraTra.Core.Logging;
using DorraTra.Core.Net.Http;
using DorraTra.Core.Net.Retry;
using DorraTra.Core.Versioning;

namespace DorraTra.Core.Net.Update;

/// <summary>GitHub 릴리스 확인 결과. <see cref="ErrorKind"/> == None 일 때만 성공.</summary>
public sealed class ReleaseCheckResult {
    /// <summary>최신 버전 문자열 (v 접두 제거된 태그).</summary>
    public string? LatestVersion { get; init; }

    /// <summary>릴리스 페이지 URL (latest 핸들러가 있는 경우).</summary>
    public string? ReleaseUrl { get; init; }

    /// <summary>실패 시 원인.</summary>
    public UpdateErrorKind ErrorKind { get; init; }

    /// <summary>성공 여부.</summary>
    public bool Succeeded => ErrorKind == UpdateErrorKind.None && !string.IsNullOrEmpty(LatestVersion);

    /// <summary>
    /// 확인된 버전이 현재 버전보다 새로운지 판정한다 (프리릴리스/빌드 메타 접미어 규칙은
    /// <see cref="VersionCompare"/> 참조).
    /// </summary>
    public bool HasNewerThan(string currentVersion) {
        // A failed check or an empty current version never reports an update, so errors cannot
        // trigger an upgrade prompt.
        if (!Succeeded || string.IsNullOrEmpty(currentVersion)) return false;
        return VersionCompare.IsNewer(LatestVersion!, currentVersion);
    }
}

/// <summary>GitHub 릴리스 목록/자산 조회(공용, 인증 선택적). 저장소는 "owner/repo".</summary>
public sealed class GitHubReleaseChecker {
    /// <summary>조회할 저장소("owner/repo").</summary>
    public string Repository { get; }

    /// <summary>개인 GitHub 토큰(비우면 인증 없이 호출 — 요청 한도 낮음).</summary>
    public string? Token { get; init; }

    /// <summary>User-Agent.</summary>
    public string UserAgent { get; init; } = "DorraTra.Core/1.0";

    /// <summary>API 루트.</summary>
    public string BaseApiUrl { get; init; } = "https://api.github.com";

    /// <summary>릴리스 페이지 베이스 URL.</summary>
    public string BaseWebUrl { get; init; } = "https://github.com";

    /// <summary>ownerSlashRepo 는 "owner/repo" 형식.</summary>
    public GitHubReleaseChecker(string ownerSlashRepo) {
        if (string.IsNullOrWhiteSpace(ownerSlashRepo) || !ownerSlashRepo.Contains('/'))
            throw new ArgumentException("저장소는 'owner/repo' 형식이어야 합니다.", nameof(ownerSlashRepo));
        Repository = ownerSlashRepo;
    }

    /// <summary>
    /// releases/latest 조회로 최신 버전을 확인한다. 예외를 던지지 않고 실패를 결과로 돌려준다.
    /// </summary>
    public async Task<ReleaseCheckResult> CheckAsync(CancellationToken ct = default) {
        string url = BaseApiUrl.TrimEnd('/') + "/repos/" + Repository + "/releases/latest";
        try {
            string json = await GetJsonAsync(url, ct).ConfigureAwait(false);
            // A body that parses but has no tag_name is reported as InvalidResponse, not Network,
            // so callers can tell a bad payload from a failed connection.
            string? tag = ParseTagName(json);
            if (tag == null) return new ReleaseCheckResult { ErrorKind = UpdateErrorKind.InvalidResponse };
            return new ReleaseCheckResult {
                LatestVersion = tag,
                ReleaseUrl = BaseWebUrl.TrimEnd('/') + "/" + Repository + "/releases/latest",
                ErrorKind = UpdateErrorKind.None,
            };
        } catch (GitHubApiException ex) {
            return new ReleaseCheckResult { ErrorKind = ex.Kind };
        } catch (HttpRequestException) {
            return new ReleaseCheckResult { ErrorKind = UpdateErrorKind.Network };
        } catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
            return new ReleaseCheckResult { ErrorKind = UpdateErrorKind.Network };
        }
    }

    /// <summary>릴리스 응답 JSON 의 tag_name 에서 버전(v 접두 제거)을 추출한다. 없거나 파싱 실패면 null.</summary>
    private static string? ParseTagName(string json) {
        try {
            using JsonDocument doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("tag_name", out JsonElement tag))
                return tag.GetString()?.TrimStart('v');
        } catch (JsonException ex) {
            DiagLog.Warn("GitHubReleaseChecker", $"tag_name 파싱 실패: {ex.Message}");
        }
        return null;
    }

    /// <summary>릴리스 목록(최신순, draft 제외). prerelease 포함, per_page 기본 20.</summary>
    public async Task<IReadOnlyList<GitHubRelease>> ListReleasesAsync(int perPage = 20, CancellationToken ct = default) {
        // GitHub accepts per_page values of 1 to 100, so out-of-range input is clamped; for
        // example 0 becomes 1 and 500 becomes 100.
        string url = $"{BaseApiUrl.TrimEnd('/')}/repos/{Repository}/releases?per_page={Math.Clamp(perPage, 1, 100)}";
        string json = await GetJsonAsync(url, ct).ConfigureAwait(false);
        try { return ParseReleases(json); }
        catch (JsonException ex) { throw new GitHubApiException(UpdateErrorKind.InvalidResponse, "릴리스 JSON 해석 실패: " + ex.Message); }
    }

    /// <summary>최신(비-draft, 비프리릴리스) 릴리스를 반환한다.</summary>
    public async Task<GitHubRelease> GetLatestReleaseAsync(CancellationToken ct = default) {
        string url = BaseApiUrl.TrimEnd('/') + "/repos/" + Repository + "/releases/latest";
        string json = await GetJsonAsync(url, ct).ConfigureAwait(false);
        try {
            using JsonDocument doc = JsonDocument.Parse(json);
            return ParseRelease(doc.RootElement)
                   ?? throw new GitHubApiException(UpdateErrorKind.InvalidResponse, "릴리스 응답에 tag_name 이 없음");
        } catch (JsonException ex) { throw new GitHubApiException(UpdateErrorKind.InvalidResponse, "릴리스 JSON 해석 실패: " + ex.Message); }
    }

    /// <summary>최신순으로 돌며 첫 릴리스 중 (prerelease 허용 시) 자산 이름이 조건을 만족하는 자산을 찾는다.</summary>
    public async Task<(GitHubAsset Asset, GitHubRelease Release)?> FindAssetAsync(Func<string, bool> assetMatcher, bool includePrerelease = false, int perPage = 20, CancellationToken ct = default) {
        // Only one page is fetched, so an asset outside the newest perPage releases is never
        // found.
        foreach (var rel in await ListReleasesAsync(perPage, ct).ConfigureAwait(false)) {
            // Prereleases are skipped unless asked for, so the first match is the newest stable
            // release that has the asset.
            if (rel.Prerelease && !includePrerelease) continue;
            var asset = rel.Assets.FirstOrDefault(a => assetMatcher(a.Name));
            if (asset != null) return (asset, rel);
        }
        return null;
    }

    private async Task<string> GetJsonAsync(string url, CancellationToken ct) {
        HttpResponseMessage? res = null;
        try {
            res = await NetworkRetry.SendWithRetryAsync(
                SharedHttpClient.Instance,
                () => {
                    // The factory builds a new request on every attempt because an
                    // HttpRequestMessage cannot be sent twice.
                    HttpRequestMessage req = AuthedRequest.Bearer(HttpMethod.Get, url, Token);
                    req.Headers.UserAgent.ParseAdd(UserAgent);
                    req.Headers.TryAddWithoutValidation("Accept", "application/vnd.github+json");
                    return req;
                },
                ct,
                maxRetries: NetworkRetry.DefaultMaxRetries,
                baseDelayMs: NetworkRetry.DefaultBaseDelayMs,
                context: "GitHub " + Repository
            ).ConfigureAwait(false);

            // A 403 is treated as rate limiting because GitHub uses 403 for an exhausted quota;
            // the remaining count is added to help diagnosis.
            if (res.StatusCode == HttpStatusCode.Forbidden) {
                // GitHub 은 한도 초과 시 403 (+X-RateLimit-* 헤더).
                string remaining = res.Headers.TryGetValues("X-RateLimit-Remaining", out var rl) ? string.Join("", rl) : "?";
                throw new GitHubApiException(UpdateErrorKind.RateLimit, "GitHub API 403 (요청 한도 초과 가능, remaining=" + remaining + ")");
            }
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
                throw new GitHubApiException(UpdateErrorKind.RateLimit, "GitHub API 429 (보조 요청 한도 초과)");
            if (!res.IsSuccessStatusCode)
                throw new GitHubApiException(UpdateErrorKind.Network, $"GitHub API HTTP {(int)res.StatusCode}");
            return await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        } catch (HttpRequestException ex) {
            throw new GitHubApiException(UpdateErrorKind.Network, "GitHub API 요청 실패: " + ex.Message);
        } catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
            throw new GitHubApiException(UpdateErrorKind.Network, "GitHub API 시간 초과");
        } finally {
            // The response is disposed on every path, including after the body has been read into
            // a string.
            res?.Dispose();
        }
    }

    /// <summary>릴리스 JSON 배열을 파싱한다(draft 제외). 테스트용 public.</summary>
    public static IReadOnlyList<GitHubRelease> ParseReleases(string json) {
        var list = new List<GitHubRelease>();
        using var doc = JsonDocument.Parse(json);
        // A root that is not an array gives an empty list rather than an error.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return list;
        foreach (JsonElement rel in doc.RootElement.EnumerateArray()) {
            GitHubRelease? r = ParseRelease(rel);
            if (r != null) list.Add(r);
        }
        return list;
    }

    /// <summary>단일 릴리스 요소 파싱. draft 거나 tag_name 이 없으면 null.</summary>
    public static GitHubRelease? ParseRelease(JsonElement rel) {
        if (rel.ValueKind != JsonValueKind.Object) return null;
        // Only a JSON true counts; a missing draft field or any other value means not a draft.
        if (rel.TryGetProperty("draft", out JsonElement draft) && draft.ValueKind == JsonValueKind.True) return null;
        string tag = rel.TryGetProperty("tag_name", out JsonElement t) ? (t.GetString() ?? "") : "";
        if (tag.Length == 0) return null;
        bool pre = rel.TryGetProperty("prerelease", out JsonElement p) && p.ValueKind == JsonValueKind.True;
        DateTime pub = rel.TryGetProperty("published_at", out JsonElement pa) && pa.ValueKind == JsonValueKind.String
            && DateTime.TryParse(pa.GetString(), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt) ? dt : DateTime.MinValue;
        string? html = rel.TryGetProperty("html_url", out JsonElement h) ? h.GetString() : null;
        var assets = new List<GitHubAsset>();
        if (rel.TryGetProperty("assets", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array) {
            foreach (JsonElement a in arr.EnumerateArray()) {
                string name = a.TryGetProperty("name", out JsonElement n) ? (n.GetString() ?? "") : "";
                string url = a.TryGetProperty("browser_download_url", out JsonElement u) ? (u.GetString() ?? "") : "";
                long size = a.TryGetProperty("size", out JsonElement s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0L;
                // Assets without a name or an absolute download URL are left out; a missing or
                // non-number size becomes 0.
                if (name.Length > 0 && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                    assets.Add(new GitHubAsset(name, uri, size) {
                        Sha256 = a.TryGetProperty("digest", out JsonElement d) && d.ValueKind == JsonValueKind.String
                            ? GitHubAsset.ParseSha256Digest(d.GetString()) : null,
                    });
            }
        }
        return new GitHubRelease(tag, pub, pre, assets, html);
    }
}

/// <param name="Name">파일 이름.</param>
/// <param name="Url">다운로드 URL(browser_download_url).</param>
/// <param name="Size">바이트 수.</param>
/// <summary>
/// GitHub 릴리스 자산 — 이름/다운로드 URL/크기와, API 의 digest 필드가
/// "sha256:..." 일 때 파싱된 SHA256 지문(없으면 null).
/// </summary>
public sealed record GitHubAsset(string Name, Uri Url, long Size) {
    /// <summary>파싱된 SHA256 지문(대문자 hex, 없으면 null).</summary>
    public string? Sha256 { get; init; }

    /// <summary>GitHub digest 필드("sha256:&lt;64hex&gt;")에서 지문을 추출한다. 형식이 다르거나 비었을 때 null.</summary>
    public static string? ParseSha256Digest(string? digest) {
        // The prefix test ignores case, so "SHA256:" is also accepted; the 7-character cut matches
        // the length of "sha256:".
        if (string.IsNullOrEmpty(digest) || !digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) return null;
        string hex = digest.Substring(7).Trim();
        // Only exactly 64 hex characters are accepted. Uppercasing gives one form to compare
        // against locally computed hashes.
        return hex.Length == 64 && hex.All(Uri.IsHexDigit) ? hex.ToUpperInvariant() : null;
    }
}

/// <summary>
/// GitHub 릴리스 —
/// <param name="Tag">태그("v0.4.33" 형식, 앞에 v 포함).</param>
/// <param name="PublishedUtc">게시 시각(UTC).</param>
/// <param name="Prerelease">프리릴리스 여부.</param>
/// <param name="Assets">자산 목록.</param>
/// <param name="HtmlUrl">릴리스 페이지 URL(있으면).</param>
/// </summary>
public sealed record GitHubRelease(string Tag, DateTime PublishedUtc, bool Prerelease, IReadOnlyList<GitHubAsset> Assets, string? HtmlUrl = null) {
    /// <summary>버전 문자열(앞의 v 제거).</summary>
    public string Version => Tag.TrimStart('v', 'V');
}

/// <summary>GitHub API 호출 실패.</summary>
public sealed class GitHubApiException : Exception {
    /// <summary>실패 분류.</summary>
    public UpdateErrorKind Kind { get; }

    /// <summary>kind/message 로 생성.</summary>
    public GitHubApiException(UpdateErrorKind kind, string message) : base(message) { Kind = kind; }
}

using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DorraTra.Core.Net.Http;
using DorraTra.Core.Net;
using DorraTra.Core.Net.Retry;
using DorraTra.Core.Net.Update;

namespace DorraTra.Tests.Core;

public class NetTests
{
    [Fact]
    public async Task Retry_waits_for_retry_after_on_429_then_returns_200()
    {
        using var server = new LocalHttp((ctx, i) =>
        {
            if (i == 0) ctx.Response.AddHeader("Retry-After", "1");
            LocalHttp.Reply(ctx, i == 0 ? 429 : 200, i == 0 ? "slow down" : "ok");
        });
        using var client = new HttpClient();
        var watch = Stopwatch.StartNew();

        using var res = await NetworkRetry.SendWithRetryAsync(client, () => new HttpRequestMessage(HttpMethod.Get, server.Url));

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal(2, server.Requests);
        Assert.True(watch.ElapsedMilliseconds >= 950, $"waited {watch.ElapsedMilliseconds} ms");
    }

    [Fact]
    public async Task Retry_returns_a_non_transient_status_at_once()
    {
        using var server = new LocalHttp((ctx, _) => LocalHttp.Reply(ctx, 404, "none"));
        using var client = new HttpClient();

        using var res = await NetworkRetry.SendWithRetryAsync(client, () => new HttpRequestMessage(HttpMethod.Get, server.Url));

        Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task ServerApi_refreshes_once_on_401_and_retries_then_reports_login_required()
    {
        var seen = new List<string?>();
        using var server = new LocalHttp((ctx, _) =>
        {
            var auth = ctx.Request.Headers["Authorization"];
            lock (seen) seen.Add(auth);
            if (auth == "Bearer fresh") LocalHttp.Reply(ctx, 200, """{"name":"ok"}""", "application/json");
            else LocalHttp.Reply(ctx, 401, """{"code":"token_expired","message":"expired"}""", "application/json");
        });
        using var client = new HttpClient();
        var loginRequired = new List<string>();
        void OnLogin(string url) => loginRequired.Add(url);
        FlowServerApi.LoginRequired += OnLogin;
        try
        {
            var api = FlowServerApi.For(server.Url, "stale", _ => Task.FromResult<string?>("fresh"), client);
            var ok = await api.GetAsync("/api/me");
            Assert.True(ok.IsSuccess);
            Assert.Equal(new[] { "Bearer stale", "Bearer fresh" }, seen);
            Assert.Equal("fresh", api.CurrentToken);
            Assert.Empty(loginRequired);

            var noRefresh = FlowServerApi.For(server.Url, "stale", _ => Task.FromResult<string?>(null), client);
            var denied = await noRefresh.GetAsync("/api/me");
            Assert.Equal(HttpStatusCode.Unauthorized, denied.Status);
            Assert.Equal("token_expired", denied.ErrorCode);
            Assert.Equal(server.Url, Assert.Single(loginRequired));
        }
        finally { FlowServerApi.LoginRequired -= OnLogin; }
    }

    [Fact]
    public async Task Sse_yields_data_payloads_with_event_names()
    {
        using var server = new LocalHttp((ctx, _) => LocalHttp.Reply(ctx, 200,
            ": comment\n\ndata: one\n\nevent: done\ndata: two\n\nevent: ping\n\n", "text/event-stream"));
        using var client = new HttpClient();
        using var res = await client.GetAsync(server.Url, HttpCompletionOption.ResponseHeadersRead);

        var events = new List<(string, string)>();
        await foreach (var e in SseReader.ReadEventsAsync(res)) events.Add(e);

        Assert.Equal(new[] { ("message", "one"), ("done", "two") }, events);
    }

    [Fact]
    public async Task Download_checks_sha256_and_leaves_no_file_when_it_fails()
    {
        var body = new string('x', 100_000);
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        using var server = new LocalHttp((ctx, _) => LocalHttp.Reply(ctx, 200, body));
        using var client = new HttpClient();
        var dir = Directory.CreateTempSubdirectory("dorratra-dl-").FullName;
        try
        {
            var target = Path.Combine(dir, "a.bin");
            var reports = new List<DownloadProgress>();
            await ProgressDownload.ToFileAsync(client, new HttpRequestMessage(HttpMethod.Get, server.Url), target,
                new DownloadOptions { ExpectedSha256 = sha.ToLowerInvariant(), VerifyLength = true }, new SyncProgress(reports));
            Assert.Equal(body.Length, new FileInfo(target).Length);
            Assert.NotEmpty(reports);

            var bad = Path.Combine(dir, "b.bin");
            await Assert.ThrowsAsync<InvalidDataException>(() => ProgressDownload.ToFileAsync(client,
                new HttpRequestMessage(HttpMethod.Get, server.Url), bad, new DownloadOptions { ExpectedSha256 = new string('0', 64) }));
            Assert.Equal(new[] { target }, Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Public_only_handler_refuses_a_private_address_before_connecting()
    {
        using var server = new LocalHttp((ctx, _) => LocalHttp.Reply(ctx, 200, "ok"));
        using var client = new HttpClient(PublicOnlyHttp.CreateHandler());

        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(server.Url));
        Assert.Equal(0, server.Requests);
        Assert.True(PublicOnlyHttp.IsPrivateAddress(IPAddress.Parse("::ffff:192.168.0.1")));
        Assert.True(PublicOnlyHttp.IsPrivateAddress(IPAddress.Parse("fd00::1")));
        Assert.False(PublicOnlyHttp.IsPrivateAddress(IPAddress.Parse("100.64.0.1"), allowCarrierGradeNat: true));
        Assert.False(PublicOnlyHttp.IsPrivateAddress(IPAddress.Parse("203.0.113.9")));
    }

    [Fact]
    public async Task Release_check_reads_the_latest_tag_and_maps_403_to_rate_limit()
    {
        string? path = null;
        using var server = new LocalHttp((ctx, i) =>
        {
            path = ctx.Request.Url!.AbsolutePath;
            if (i == 0) LocalHttp.Reply(ctx, 403, "{}");
            else LocalHttp.Reply(ctx, 200, """{"tag_name":"v1.2.4"}""", "application/json");
        });
        var checker = new GitHubReleaseChecker("owner/repo") { BaseApiUrl = server.Url };

        Assert.Equal(UpdateErrorKind.RateLimit, (await checker.CheckAsync()).ErrorKind);
        Assert.Equal("/repos/owner/repo/releases/latest", path);
        var ok = await checker.CheckAsync();
        Assert.Equal("1.2.4", ok.LatestVersion);
        Assert.True(ok.HasNewerThan("1.2.3"));
    }

    private sealed class SyncProgress(List<DownloadProgress> sink) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => sink.Add(value);
    }
}

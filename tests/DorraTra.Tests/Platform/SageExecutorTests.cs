/*
 * Runs SageExecutor against a SageStandIn pipe server and against endpoints where nothing listens,
 * checking the route, failure kind and answer of each result. The executor receives the pipe name
 * and the settings as delegates, so each test can point it at a fresh pipe name and its own
 * settings snapshot.
 */
using DorraTra.Platform.Ai;
using DorraTra.Platform.Resources;
using DorraTra.Stubs.SageStandIn;

namespace DorraTra.Tests.Platform;

/// <summary>SageExecutor against the FlowSage stand-in (stubs/SageStandIn): answer, error reply, nothing listening.</summary>
public class SageExecutorTests
{
    /// <summary>
    /// A random suffix keeps pipe names unique across tests and runs, so a server from one test
    /// never answers another.
    /// </summary>
    private static string NewPipe() => "SageTest." + Guid.NewGuid().ToString("N");

    private sealed class Collect : IProgress<SageProgress>
    {
        public readonly List<SageProgress> Seen = new();
        /// <summary>
        /// The lock protects Seen against concurrent Report calls.
        /// </summary>
        public void Report(SageProgress value) { lock (Seen) Seen.Add(value); }
    }

    [Fact]
    public async Task Answer_comes_over_the_pipe_after_redaction()
    {
        var pipe = NewPipe();
        using var sage = new SageStandIn(pipe);
        var executor = new SageExecutor(() => pipe, () => new SageSettingsRead(null, false));
        var progress = new Collect();

        // The prompt contains password=hunter2. The secret must be masked before the request
        // reaches the pipe, and the answer comes back as the masked prompt with RedactedCount 1.
        var r = await executor.RunAsync(new SageRequest { Prompt = "why does password=hunter2 fail", AddLanguageRule = false }, progress);

        Assert.True(r.Ok, r.Error);
        Assert.Equal(SageRoute.Pipe, r.Route);
        Assert.Equal($"why does password={SageText.Redact_Mask} fail", r.Answer);
        Assert.Equal(1, r.RedactedCount);
        Assert.Equal("stand-in", r.Model);
        Assert.DoesNotContain("hunter2", sage.LastRequest!.ToJsonString());
        Assert.Contains(progress.Seen, p => p.Stage == SageStage.Generating && p.Accumulated.StartsWith("why"));
    }

    [Fact]
    public async Task Error_reply_maps_to_its_failure()
    {
        var pipe = NewPipe();
        // The server answers with ErrBusy, which must map to SageFailure.Busy and to the Sage_Busy
        // text.
        using var sage = new SageStandIn(pipe, SagePipeProtocol.ErrBusy);
        var r = await new SageExecutor(() => pipe, () => new SageSettingsRead(null, true)).RunAsync(new SageRequest { Prompt = "hi" });

        Assert.False(r.Ok);
        Assert.Equal(SageFailure.Busy, r.Failure);
        Assert.Equal(SageText.Sage_Busy, r.Error);
    }

    [Fact]
    public async Task Nothing_listening_says_not_installed_or_unreachable()
    {
        var request = new SageRequest { Prompt = "hi" };
        // With no server on a fresh pipe name and no API endpoint in the settings, the result is
        // NotInstalled; ConnectTimeoutMs keeps the wait to 200 ms.
        var none = await new SageExecutor(NewPipe, () => new SageSettingsRead(null, false)) { ConnectTimeoutMs = 200 }.RunAsync(request);
        Assert.Equal(SageFailure.NotInstalled, none.Failure);

        // The API is switched on but nothing answers on its port.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        // Binding to port 0 picks a free port, and stopping the listener releases it so nothing
        // answers there. With that endpoint configured, the result is Unreachable on the Api
        // route.
        int free = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        var endpoint = new SageEndpoint($"http://127.0.0.1:{free}/v1", null, free);
        var down = await new SageExecutor(NewPipe, () => new SageSettingsRead(new SageSettingsSnapshot(endpoint, null), true)) { ConnectTimeoutMs = 200 }.RunAsync(request);
        Assert.Equal(SageFailure.Unreachable, down.Failure);
        Assert.Equal(SageRoute.Api, down.Route);
    }
}

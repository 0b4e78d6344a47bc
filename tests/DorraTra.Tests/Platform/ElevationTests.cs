/*
 * Drives ElevatedOps through its replaceable static hooks (IsElevated, IsUnattended, Broker,
 * RunElevated) to see how an elevated operation is routed: invalid, declined, deferred, run
 * through UAC, or handed to a station over a named pipe. The first test saves the hooks and
 * restores them in finally. The second checks that the self-host command line round-trips and that
 * the set op's keys are allow-listed.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using DorraTra.Core.Process;
using DorraTra.Platform.Elevation;

namespace DorraTra.Tests.Platform;

public class ElevationTests
{
    [Fact]
    public async Task Requests_route_through_station_uac_or_are_deferred()
    {
        // The real hooks are kept so that the finally can put them back for other tests.
        var (elevated, unattended, broker, run) = (ElevatedOps.IsElevated, ElevatedOps.IsUnattended, ElevatedOps.Broker, ElevatedOps.RunElevated);
        var pipe = "DorraTraTest.Elevate." + Guid.NewGuid().ToString("N")[..8];
        try
        {
            string? uacArgs = null;
            ElevatedOps.IsElevated = () => false;
            ElevatedOps.IsUnattended = () => false;
            // No server listens on this pipe yet, and in the interactive case the request goes to
            // UAC.
            ElevatedOps.Broker = new StationElevationClient(pipe, _ => true);
            // RunElevated is replaced so that no prompt appears; it captures the argument string
            // and returns a success result.
            ElevatedOps.RunElevated = (_, args, _, _) => { uacArgs = args; return Task.FromResult(new ElevatedResult(true, false, false, 0)); };

            // An unknown op name gives Invalid. A confirm callback that returns false gives
            // Declined, and a null callback gives Deferred.
            Assert.Equal(ElevatedOpOutcome.Invalid, (await ElevatedOps.RunAsync(new ElevatedOpRequest("no.such.op"), ElevatedOps.AlreadyConfirmed)).Outcome);
            Assert.Equal(ElevatedOpRoute.Uac, ElevatedOps.PlannedRoute(interactive: true));
            Assert.Equal(ElevatedOpOutcome.Declined, (await ElevatedOps.RunAsync(TailscaleIpv6Op.Request(true), (_, _) => false)).Outcome);
            Assert.Equal(ElevatedOpOutcome.Deferred, (await ElevatedOps.RunAsync(TailscaleIpv6Op.Request(true), null)).Outcome);
            var uac = await ElevatedOps.RunAsync(TailscaleIpv6Op.Request(true), ElevatedOps.AlreadyConfirmed);
            Assert.Equal((ElevatedOpOutcome.Done, ElevatedOpRoute.Uac), (uac.Outcome, uac.Route));
            // The captured UAC arguments must contain the Enable-NetAdapterBinding command built
            // for enable=true.
            Assert.Contains("Enable-NetAdapterBinding", uacArgs);

            // A station on the elevation pipe takes the request instead of UAC.
            var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The server reads one JSON line and replies Done, echoing the op name and its enable
            // argument. It returns the request so that the test can check its v field is 1.
            var station = Task.Run(async () =>
            {
                await server.WaitForConnectionAsync();
                var request = JsonNode.Parse(await new StreamReader(server).ReadLineAsync() ?? "")!;
                var reply = $$"""{"outcome":"Done","message":"{{request["op"]}} {{request["args"]!["enable"]}}","exitCode":0}""" + "\n";
                await server.WriteAsync(Encoding.UTF8.GetBytes(reply));
                await server.FlushAsync();
                return request;
            });
            // With IsUnattended true and a station listening, the request goes over the pipe even
            // though the confirm callback is null.
            ElevatedOps.IsUnattended = () => true;
            var viaStation = await ElevatedOps.RunAsync(TailscaleIpv6Op.Request(false), null);
            Assert.Equal((ElevatedOpOutcome.Done, ElevatedOpRoute.Station, 0), (viaStation.Outcome, viaStation.Route, viaStation.ExitCode));
            Assert.Contains("tailscale.ipv6 false", viaStation.Message);
            Assert.Equal(1, (await station)["v"]!.GetValue<int>());
            // Once the server is disposed, no station is left for the next request.
            server.Dispose();

            // Unattended with no station: a destructive op waits for the station, never UAC.
            var deferred = await ElevatedOps.RunAsync(TailscaleIpv6Op.Request(false), ElevatedOps.AlreadyConfirmed);
            Assert.Equal((ElevatedOpOutcome.Deferred, ElevatedOpRoute.None), (deferred.Outcome, deferred.Route));
        }
        finally
        {
            (ElevatedOps.IsElevated, ElevatedOps.IsUnattended, ElevatedOps.Broker, ElevatedOps.RunElevated) = (elevated, unattended, broker, run);
        }
    }

    [Fact]
    public void Self_host_command_line_round_trips_and_tailscale_set_is_allow_listed()
    {
        var request = new ElevatedOpRequest(TailscaleSetOp.OpName, new Dictionary<string, string> { ["shields-up"] = "true", ["accept-routes"] = "false" });
        // SelfHostCommand returns the arguments as one string. Splitting it on spaces and parsing
        // the parts back must rebuild the same Args dictionary.
        var (_, args) = ElevatedOps.SelfHostCommand(request);
        var parsed = ElevatedOps.ParseSelfHostArgs(args.Split(' '))!;
        Assert.Equal(request.Args, parsed.Args);

        Assert.True(ElevatedOps.TryGet(TailscaleSetOp.OpName, out var op));
        Assert.Null(op.Validate(parsed));
        Assert.True(op.IsDestructive(parsed));
        // The built command puts accept-routes before shields-up, not in the dictionary's
        // insertion order.
        Assert.Equal("set --accept-routes=false --shields-up=true", op.BuildCommand(parsed).Arguments);
        // A key outside the allow list, here login-server, makes Validate return a non-null error.
        Assert.NotNull(op.Validate(new ElevatedOpRequest(TailscaleSetOp.OpName, new Dictionary<string, string> { ["login-server"] = "x" })));
    }
}

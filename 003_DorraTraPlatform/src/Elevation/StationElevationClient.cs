/*
 * Passes one administrator operation to the Station over a named pipe: it connects with a
 * server-PID check, writes one JSON request line, reads one reply line and maps it to a
 * Station-routed result. TryRunAsync returns null only when it could not connect, which leaves the
 * caller free to try another route. Once the request is sent, timeouts and I/O errors come back as
 * results instead. ParseReply works on a plain string.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorraTra.Core.Logging;
using DorraTra.Platform.Bus;
using DorraTra.Platform.Resources;
using DorraTra.Shared.Pipes;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// Station 의 승격 관(<see cref="ElevationPipe.Name"/>)에 관리자 작업을 맡기는 쪽.
/// 한 연결에 요청 한 줄(<c>{"v":1,"op":…,"args":{…}}</c>)을 보내고 결과 한 줄
/// (<c>{"v":1,"outcome":"Done","message":…,"exitCode":0}</c>)을 읽는다. Station 이 믿을 만한지는 서버 PID 로 가린다.
/// </summary>
public sealed class StationElevationClient : IElevationBroker
{
    readonly string _pipeName;
    readonly Func<uint, bool> _serverVerifier;

    /// <param name="serverVerifier">서버 PID 확인 — null 이면 <see cref="ElevationPipe.IsTrustedStation"/>.</param>
    public StationElevationClient(string pipeName, Func<uint, bool>? serverVerifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pipeName);
        _pipeName = pipeName;
        // The default verifier is the Station image check.
        _serverVerifier = serverVerifier ?? ElevationPipe.IsTrustedStation;
    }

    public bool IsAvailable()
    {
        using var pipe = SecurePipe.Connect(_pipeName, 0, false, _serverVerifier, true, 0, out var errorCode, out _);
        // A running Station with every instance taken reports busy, yet it still counts as
        // available.
        return pipe != null || errorCode == "busy";
    }

    public async Task<ElevatedOpResult?> TryRunAsync(ElevatedOpRequest request, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var (pipe, errorCode) = await Task.Run(() =>
        {
            // This is a blocking connect on a pool thread: it waits up to 2000 ms and retries once
            // after 100 ms on a busy or I/O failure.
            var p = SecurePipe.Connect(_pipeName, 2000, false, _serverVerifier, true, 1, out var ec, out _);
            return (p, ec);
        }, ct).ConfigureAwait(false);
        if (pipe == null)
        {
            // 맡기지 못함 — 호출자가 UAC 길로 간다.
            if (errorCode == "untrusted-server")
                DiagLog.Warn("Elevation", $"{_pipeName}: 상대가 Station 이 아님 — 맡기지 않음");
            return null;
        }
        using (pipe)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One time budget covers the write, flush and read. The catch filter tells it apart
            // from caller cancellation, which propagates.
            cts.CancelAfter(timeout);
            try
            {
                // Example: accept-dns=true for tailscale.set becomes
                // {"v":1,"op":"tailscale.set","args":{"accept-dns":"true"}} followed by a newline.
                var line = JsonSerializer.Serialize(new StationRequest(1, request.Op, request.Args)) + "\n";
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(line), cts.Token).ConfigureAwait(false);
                await pipe.FlushAsync(cts.Token).ConfigureAwait(false);
                var reply = await new FlowBusLineReader(pipe).ReadLineAsync(cts.Token).ConfigureAwait(false);
                // If the stream closed before a line arrived, the result is Failed, not null,
                // because the request already went out.
                if (reply == null)
                    return Fail(ElevatedOpOutcome.Failed, ElevationText.Elev_StationNoAnswer);
                return ParseReply(reply);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // 이미 맡긴 일이라 다른 길로 다시 돌리지 않는다(두 번 실행 방지).
                return Fail(ElevatedOpOutcome.TimedOut, ElevationText.Elev_StationNoAnswer);
            }
            catch (IOException ex)
            {
                return Fail(ElevatedOpOutcome.Failed, ElevationText.F(ElevationText.Elev_StationErrorFormat, ex.Message));
            }
        }
    }

    /// <summary>Station 의 결과 한 줄을 결과로 옮긴다. 읽을 수 없는 줄은 실패.</summary>
    internal static ElevatedOpResult ParseReply(string line)
    {
        StationReply? r;
        try { r = JsonSerializer.Deserialize<StationReply>(line); }
        catch (JsonException ex) { return Fail(ElevatedOpOutcome.Failed, ElevationText.F(ElevationText.Elev_StationErrorFormat, ex.Message)); }
        // The outcome name matches case-insensitively. A missing or unknown outcome fails, and the
        // message echoes only the first 200 characters of a longer line.
        if (r is null || !Enum.TryParse<ElevatedOpOutcome>(r.Outcome, true, out var outcome))
            return Fail(ElevatedOpOutcome.Failed, ElevationText.F(ElevationText.Elev_StationErrorFormat, line.Length > 200 ? line[..200] : line));
        // Done wraps the message in the via-admin text, and Invalid with reason destructive gets
        // fixed text. The other outcomes pass the message through, or an empty string if there is
        // none.
        var message = outcome switch
        {
            ElevatedOpOutcome.Done => ElevationText.F(ElevationText.Elev_ViaAdminFormat, r.Message ?? ""),
            // Station 은 지우기·멈추기 같은 파괴적 작업을 관으로 받지 않는다.
            ElevatedOpOutcome.Invalid when r.Reason == "destructive" => ElevationText.Elev_DestructiveNotViaPipe,
            _ => r.Message ?? "",
        };
        // The exit code passes through as sent; results built by Fail carry none.
        return new ElevatedOpResult(outcome, ElevatedOpRoute.Station, message, r.ExitCode);
    }

    static ElevatedOpResult Fail(ElevatedOpOutcome outcome, string message) => new(outcome, ElevatedOpRoute.Station, message, null);

    sealed record StationRequest(
        [property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("op")] string Op,
        [property: JsonPropertyName("args")] IReadOnlyDictionary<string, string> Args);

    /// <summary>
    /// There is no v property here, so the reply's version is not read.
    /// </summary>
    sealed record StationReply(
        [property: JsonPropertyName("outcome")] string? Outcome,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("exitCode")] int? ExitCode,
        [property: JsonPropertyName("reason")] string? Reason);
}

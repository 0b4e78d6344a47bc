/*
 * Serves one pipe connection at a time on the receiving side and sends single request lines on the
 * calling side, over a bus of newline-delimited JSON messages. On the receiving side, ServeAsync
 * reads the first line under a timeout and hands non-JSON lines to a legacy callback. Otherwise
 * HandleJsonAsync answers ping, refuses other kinds and non-Station senders, and registers a cmd
 * in the shared _pending map before running the handler. It then waits until TryCompleteCommand
 * fills the entry or the peer disconnects, and writes the result. On the calling side, every
 * request, event, command and ping builds a message and goes through ExchangeAsync, which
 * connects, writes one line and reads until a matching result or an idle timeout. CommandIdMemory
 * stores command ids with their arrival time so repeats inside a window can be refused.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorraTra.Core.Contracts;
using DorraTra.Core.Logging;
using DorraTra.Shared.Pipes;

namespace DorraTra.Platform.Bus;

public static partial class FlowBus
{
    /// <summary>들어온 연결의 첫 줄을 읽어 처리합니다 — JSON 이 아니면 옛 줄 처리기로 넘깁니다.</summary>
    internal static async Task ServeAsync(Stream s, Func<string, Stream, Task> onLegacyLine, int firstLineTimeoutMs, uint clientPid)
    {
        // The same reader is later passed to HandleJsonAsync and WaitEofAsync, so later reads
        // continue from where the first line ended.
        var reader = new FlowBusLineReader(s, MaxFrameBytes);
        string? line;
        try
        {
            // The timeout bounds only the first line; the source is disposed once that read
            // returns, so later reads on this connection have no such limit.
            using var cts = new CancellationTokenSource(firstLineTimeoutMs);
            line = await reader.ReadLineAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            DiagLog.Warn("Bus", $"연결 후 {firstLineTimeoutMs}ms 동안 아무것도 없음 — 끊음");
            return;
        }
        catch (IOException ex)
        {
            DiagLog.Warn("Bus", "첫 줄 읽기 실패: " + ex.Message);
            return;
        }
        // A null line means the stream ended before any complete line arrived.
        if (line == null)
            return; // 빈 연결 — 확인만 하고 닫은 연결이면 늘 이렇습니다.
        if (line == "\0too-long") // FlowBusLineReader 의 한계 표식.
        {
            DiagLog.Warn("Bus", "첫 줄이 너무 김 — 끊음");
            return;
        }
        // The JSON path is chosen only when the trimmed line starts with '{'; anything else,
        // including an empty line, goes to the legacy callback.
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('{'))
        {
            try
            {
                // Only I/O, disposal and invalid-operation exceptions from the callback are logged
                // here; any other exception propagates to the caller of ServeAsync.
                await onLegacyLine(trimmed, s).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
            {
                DiagLog.Warn("Bus", "옛 줄 처리 실패: " + ex.Message);
            }
            return;
        }
        try
        {
            await HandleJsonAsync(s, reader, trimmed, clientPid).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            DiagLog.Warn("Bus", "연결 처리 중 끊김: " + ex.Message);
        }
    }

    /// <remarks>명령이면 처리기가 결과를 남기거나 상대가 끊을 때까지 연결을 붙잡고, 결과를 적어 보낸 뒤 적힘의 끝을 알립니다.</remarks>
    static async Task HandleJsonAsync(Stream s, FlowBusLineReader reader, string line, uint clientPid)
    {
        // One gate per connection keeps the final result line from interleaving with progress
        // lines that ReportProgress writes to the same stream through PendingCommand.Gate.
        var gate = new SemaphoreSlim(1, 1);
        var m = FlowBusWire.Parse(line);
        if (m == null)
        {
            // The request id is unknown when parsing fails, so the failure is sent with an empty
            // Id, which the calling side in ExchangeAsync still accepts as the answer.
            await FlowBusWire.WriteAsync(s, FlowBusMessage.FromResult("", FlowResult.Failure(
                "형식이 틀린 메시지", MessageCode.BadArgument)), gate, CancellationToken.None).ConfigureAwait(false);
            return;
        }
        if (m.Kind == "ping")
        {
            // 이 판의 됨됨이 — 이름·ProcessId·명령 처리기 유무·꼬리표.
            await FlowBusWire.WriteAsync(s, FlowBusMessage.FromResult(m.Id, FlowResult.Success(
                AppId, FlowResult.ToData(new { app = AppId, processId = Environment.ProcessId, busHandler = _commandHandler != null, caps = FlowCaps.Current }))),
                gate, CancellationToken.None).ConfigureAwait(false);
            return;
        }
        // 앱에는 cmd 만 옵니다.
        if (m.Kind != "cmd")
        {
            await FlowBusWire.WriteAsync(s, FlowBusMessage.FromResult(m.Id, FlowResult.Failure(
                $"앱은 '{m.Kind}' 를 받지 않음", MessageCode.Unsupported)), gate, CancellationToken.None).ConfigureAwait(false);
            return;
        }
        // 보낸 쪽이 Station 인지.
        if (!StationVerifier(clientPid))
        {
            DiagLog.Warn("Bus", $"명령 거절 — 보낸 쪽(PID {clientPid})이 Station 이 아님: {m.Command}");
            await FlowBusWire.WriteAsync(s, FlowBusMessage.FromResult(m.Id, FlowResult.Failure(
                "보낸 쪽이 Station 이 아님", MessageCode.Forbidden)), gate, CancellationToken.None).ConfigureAwait(false);
            return;
        }
        // The handler is read once into a local, so a concurrent SetCommandHandler(null) cannot
        // change it between the check and the call.
        var handler = _commandHandler;
        if (handler == null || string.IsNullOrWhiteSpace(m.Command))
        {
            await FlowBusWire.WriteAsync(s, FlowBusMessage.FromResult(m.Id, FlowResult.Failure(
                handler == null ? "이 앱은 bus 명령 처리기가 없음" : "빈 명령",
                handler == null ? MessageCode.Unsupported : MessageCode.BadArgument)), gate, CancellationToken.None).ConfigureAwait(false);
            return;
        }
        // Example: a cmd with Id "abc" and no CmdId is tracked under "bus:abc".
        var cmdId = string.IsNullOrEmpty(m.CmdId) ? "bus:" + m.Id : m.CmdId;
        var pending = new PendingCommand { RequestId = m.Id, Stream = s, Gate = gate };
        // The entry is registered before the handler runs, so the handler can call
        // TryCompleteCommand or ReportProgress with this cmdId. A second connection with the same
        // cmdId, arriving while the first is still pending, gets a Duplicate failure and is
        // closed.
        if (!_pending.TryAdd(cmdId, pending))
        {
            DiagLog.Info("Bus", "중복 명령 무시(bus 대기 중): " + cmdId);
            await FlowBusWire.WriteAsync(s, FlowBusMessage.FromResult(m.Id, FlowResult.Failure(
                "이미 받은 명령(중복 무시)", MessageCode.Duplicate, ReasonDuplicate)), gate, CancellationToken.None).ConfigureAwait(false);
            return;
        }
        DiagLog.Info("Bus", $"Station 명령 수신: {m.Command} ({cmdId})");
        // The AsyncLocal lets IsDuplicateCommand recognise the command running on this flow, and
        // complete this same pending entry with a Duplicate result. Clearing it in finally keeps
        // later work on this flow from seeing a stale id.
        _currentBusCmdId.Value = cmdId;
        try
        {
            handler(new FlowBusCommand(m.Command, m.Params, cmdId, m.App));
        }
        catch (Exception ex)
        {
            DiagLog.Error("Bus", $"명령 처리기 예외({m.Command})", ex);
            // A throwing handler still ends the wait below. If it had already completed the
            // command, TryCompleteCommand returns false and the earlier result stands.
            TryCompleteCommand(cmdId, FlowResult.Failure(ex.Message, MessageCode.Failed));
        }
        finally
        {
            _currentBusCmdId.Value = null;
        }

        using var eofCts = new CancellationTokenSource();
        // WaitEofAsync finishes when the peer closes the pipe, when the read fails, or when any
        // further line arrives. Each of these is treated as the peer leaving.
        var eofTask = WaitEofAsync(reader, eofCts.Token);
        if (await Task.WhenAny(pending.Done.Task, eofTask).ConfigureAwait(false) != pending.Done.Task)
        {
            // 결과 전에 상대가 끊음 — 아직 남아 있으면 기다림을 거두고 적힘의 기다림도 끝냅니다.
            if (_pending.TryRemove(new KeyValuePair<string, PendingCommand>(cmdId, pending)))
                DiagLog.Warn("Bus", $"Station 이 결과 전에 끊음 — 기다림 걷음: {m.Command} ({cmdId})");
            // Setting Written releases anyone awaiting the task from TryCompleteCommand at once,
            // instead of after WrittenWaitCap.
            pending.Written.TrySetResult();
            return;
        }
        // Cancelling stops the background read; WaitEofAsync swallows the resulting
        // OperationCanceledException.
        eofCts.Cancel();
        try
        {
            // Reading Result does not block, because WhenAny showed that Done has already
            // completed.
            await FlowBusWire.WriteAsync(s, FlowBusMessage.FromResult(m.Id, pending.Done.Task.Result), gate, CancellationToken.None).ConfigureAwait(false);
            // 상대가 다 읽을 때까지 관을 붙잡습니다.
            if (s is PipeStream ps)
            {
                try
                {
                    // This is a blocking call on the current thread until the client has read
                    // every byte written.
                    ps.WaitForPipeDrain();
                }
                catch (IOException ex)
                {
                    DiagLog.Warn("Bus", "drain: " + ex.Message); // 상대가 그 사이 관을 끊음 — 답은 이미 보냈음.
                }
            }
        }
        finally
        {
            // Written is set in finally, so it completes even when writing the result throws.
            pending.Written.TrySetResult();
        }
    }

    /// <summary>
    /// Never throws for cancellation, I/O or disposal; only its completion is used, as a disconnect
    /// signal.
    /// </summary>
    static async Task WaitEofAsync(FlowBusLineReader reader, CancellationToken ct)
    {
        try
        {
            await reader.ReadLineAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// ReportProgress calls this without awaiting it, so write failures are logged instead of
    /// thrown. The shared gate orders these writes with the result line.
    /// </summary>
    static async Task WriteQuietAsync(Stream s, FlowBusMessage m, SemaphoreSlim gate)
    {
        try { await FlowBusWire.WriteAsync(s, m, gate, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            DiagLog.Warn("Bus", "진행 보내기 실패: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- 이 판의 편(고객 쪽)

    /// <summary>Station 에 묻기를 보내고 답(FlowResult)을 기다립니다.</summary>
    /// <param name="onProgress">상대가 보낸 진행 줄마다 불림.</param>
    public static Task<FlowResult> RequestStationAsync(string command, IReadOnlyDictionary<string, string?>? parameters = null, TimeSpan? timeout = null,
        Action<FlowBusProgress>? onProgress = null, CancellationToken ct = default)
    {
        // A blank command fails at once, without connecting.
        if (string.IsNullOrWhiteSpace(command))
            return Task.FromResult(FlowResult.Failure("빈 요청", MessageCode.BadArgument));
        var msg = new FlowBusMessage
        {
            Id = FlowBusWire.NewId(),
            Kind = "request",
            App = AppId,
            Command = command,
            Params = Copy(parameters),
        };
        // The 30-second default is an idle limit that restarts on every received line, so progress
        // lines keep a long request alive.
        return ExchangeAsync(StationPipe, msg, StationVerifier, timeout ?? TimeSpan.FromSeconds(30), onProgress, ct);
    }

    /// <summary>Station 에 알림을 보냅니다.</summary>
    public static Task<FlowResult> PublishEventAsync(string name, IReadOnlyDictionary<string, string?>? data = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Task.FromResult(FlowResult.Failure("빈 알림", MessageCode.BadArgument));
        var msg = new FlowBusMessage { Id = FlowBusWire.NewId(), Kind = "event", App = AppId, Command = name, Params = Copy(data) };
        // Events still wait for a result line, with a 5-second idle limit.
        return ExchangeAsync(StationPipe, msg, StationVerifier, TimeSpan.FromSeconds(5), null, ct);
    }

    /// <summary>응답을 기다리지 않는 알림 — 보낸 뒤 잊습니다.</summary>
    public static void PublishEvent(string name, IReadOnlyDictionary<string, string?>? data = null)
    {
        // Runs on the thread pool, and the task is discarded. An Unavailable result, meaning the
        // Station is not running, is not logged.
        _ = Task.Run(async () =>
        {
            var r = await PublishEventAsync(name, data).ConfigureAwait(false);
            if (!r.Ok && r.Code != MessageCode.Unavailable)
                DiagLog.Warn("Bus", $"알림 '{name}' 못 보냄: {r.Reason} {r.Message}");
        });
    }

    /// <summary>Station 이 떠 있는지 알아봅니다(<see cref="StationPipe"/> 에 짧게 연결만 해 봅니다).</summary>
    public static bool IsStationAvailable()
    {
        using var pipe = SecurePipe.Connect(StationPipe, 0, false, StationVerifier, true, 0, out var errorCode, out _);
        // A busy pipe still shows that a server holds the name, so it counts as available.
        return pipe != null || errorCode == "busy";
    }

    /// <summary>
    /// 임의의 이름의 관으로 명령을 보내고 답을 기다립니다.
    /// </summary>
    /// <param name="onProgress">진행 줄마다 불림(RequestStationAsync 와 같은 짝).</param>
    public static Task<FlowResult> SendCommandToAppAsync(string pipeName, string app, string command,
        IReadOnlyDictionary<string, string?>? parameters, string cmdId, Func<uint, bool> serverVerifier, TimeSpan idleTimeout,
        Action<FlowBusProgress>? onProgress, CancellationToken ct)
    {
        // Only the verifier is checked for null; the other arguments go into the message
        // unchecked.
        ArgumentNullException.ThrowIfNull(serverVerifier);
        var msg = new FlowBusMessage
        {
            Id = FlowBusWire.NewId(),
            Kind = "cmd",
            App = app,
            Command = command,
            Params = Copy(parameters),
            CmdId = cmdId,
        };
        return ExchangeAsync(pipeName, msg, serverVerifier, idleTimeout, onProgress, ct);
    }

    /// <summary>
    /// 관에 연결해 한 줄을 보내고, 진행 줄을 넘기며 같은 Id 의 결과가 올 때까지 기다립니다.
    /// 상대가 <paramref name="idleTimeout"/> 동안 아무 줄도 보내지 않으면 답 없음으로 끝냅니다.
    /// </summary>
    internal static async Task<FlowResult> ExchangeAsync(string pipeName, FlowBusMessage msg, Func<uint, bool> serverVerifier,
        TimeSpan idleTimeout, Action<FlowBusProgress>? onProgress, CancellationToken ct)
    {
        NamedPipeClientStream? pipe;
        string? errorCode;
        uint clientPid;
        try
        {
            (pipe, errorCode, clientPid) = await Task.Run(() =>
            {
                // Connect is synchronous, so it runs on the thread pool. ct only stops it from
                // starting; once running it finishes on its own, and the await waits for it.
                var p = SecurePipe.Connect(pipeName, 3000, false, serverVerifier, false, 2, out var ec, out var pid);
                return (p, ec, pid);
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return FlowResult.Failure("취소됨", MessageCode.Cancelled);
        }
        // The connect error code is mapped to a MessageCode; any code not listed becomes Failed,
        // with the code in the message.
        if (pipe == null)
        {
            if (errorCode == "untrusted-server")
            {
                DiagLog.Warn("Bus", $"{pipeName}: 상대(PID {clientPid}) 신원 확인 실패 — 보내지 않음");
                return FlowResult.Failure("상대 신원 확인 실패", MessageCode.Forbidden);
            }
            if (errorCode == "not-running")
                return FlowResult.Failure("상대가 떠 있지 않음", MessageCode.Unavailable);
            if (errorCode == "busy")
                return FlowResult.Failure("상대가 바쁨", MessageCode.Busy);
            return FlowResult.Failure("연결 실패: " + errorCode, MessageCode.Failed);
        }
        using (pipe)
        {
            try
            {
                // A null gate is passed because this connection is owned by this call alone.
                await FlowBusWire.WriteAsync(pipe, msg, null, ct).ConfigureAwait(false);
                FlowBusLineReader reader = new(pipe, MaxFrameBytes);
                while (true)
                {
                    string? line;
                    try
                    {
                        // A fresh linked source per line makes idleTimeout a per-line limit. For
                        // example, with 30 s, a reply that sends a progress line every 10 s can
                        // run for minutes.
                        using var activityCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        activityCts.CancelAfter(idleTimeout);
                        line = await reader.ReadLineAsync(activityCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // 바깥에서 멈추라는 얘기는 없었는데 상대가 먹통.
                        return FlowResult.Failure($"답 없음({idleTimeout.TotalSeconds:0}초)", MessageCode.Timeout);
                    }
                    // The stream ended before any result line arrived.
                    if (line == null)
                        return FlowResult.Failure("상대가 답 없이 끊음", MessageCode.Failed, ReasonClosed);
                    var tl = line.Trim();
                    // A non-JSON reply is taken to come from a peer that only speaks the legacy
                    // line format.
                    if (!tl.StartsWith('{'))
                        return FlowResult.Failure("상대 판이 낮아 bus 를 모름: " + tl, MessageCode.Unsupported, ReasonOldVersion);
                    var reply = FlowBusWire.Parse(tl);
                    if (reply == null)
                        return FlowResult.Failure("형식이 틀린 답", MessageCode.Failed);
                    // 진행 줄 — 처리기에 넘기고 계속 기다립니다.
                    if (reply.Kind == "progress")
                    {
                        if (onProgress != null)
                        {
                            try { onProgress(new FlowBusProgress(reply.Percent, reply.Message)); }
                            catch (Exception ex) { DiagLog.Warn("Bus", "진행 처리기 예외: " + ex.Message); }
                        }
                        continue;
                    }
                    // Lines of any other kind are skipped, and the loop keeps reading.
                    if (reply.Kind != "result") continue;
                    // A result with an empty Id is accepted as the answer, while one with a
                    // different non-empty Id is ignored.
                    if (reply.Id.Length > 0 && !string.Equals(reply.Id, msg.Id, StringComparison.Ordinal)) continue;
                    return reply.ToResult();
                }
            }
            catch (OperationCanceledException)
            {
                return FlowResult.Failure("취소됨", MessageCode.Cancelled);
            }
            catch (IOException ex)
            {
                return FlowResult.Failure("통신 끊김: " + ex.Message, MessageCode.Failed);
            }
        }
    }

    /// <summary>
    /// 임의의 이름의 관에 ping 을 보내 그 상대의 됨됨이(명령 처리기가 있는지·꼬리표)를 돌려줍니다
    /// (data: processId/busHandler/caps).
    /// </summary>
    public static Task<FlowResult> PingAppAsync(string pipeName,
        Func<uint, bool> serverVerifier, CancellationToken ct = default)
        => ExchangeAsync(pipeName, new FlowBusMessage { Id = FlowBusWire.NewId(), Kind = "ping" }, serverVerifier, TimeSpan.FromSeconds(3), null, ct);

    /// <summary>인자 사전을 베낍니다 — 비었으면 null, 키가 null 인 항목은 버리고 값 null 은 빈 문자열로.</summary>
    internal static Dictionary<string, string>? Copy(IReadOnlyDictionary<string, string?>? p)
    {
        // Both null and empty input give null, so the message carries no parameters at all.
        if (p == null || p.Count == 0)
            return null;
        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in p)
        {
            if (kv.Key != null)
                copy[kv.Key] = kv.Value ?? "";
        }
        return copy;
    }

    /// <summary>
    /// JSON 객체 문자열을 인자 사전으로 풉니다 — 객체가 아니거나 틀린 JSON 이면 null.
    /// 문자열 값은 그대로, null 은 빈 문자열, 그 밖의 값은 JSON 원문으로 둡니다.
    /// </summary>
    public static Dictionary<string, string>? ParamsFromJson(string? json)
    {
        // Null or whitespace input returns null without parsing.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Example: {"a":"x","b":null,"c":5,"d":[1]} gives a="x", b="", c="5", d="[1]".
                // With repeated property names the last one wins, through the indexer.
                result[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString() ?? "",
                    JsonValueKind.Null => "",
                    _ => prop.Value.GetRawText(),
                };
            }
            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>같은 창 안에서 같은 명령 번호가 다시 오면 알아봅니다.</summary>
public sealed class CommandIdMemory
{
    /// <summary>
    /// Defaults are FlowBus.DuplicateWindow and Environment.TickCount64; either can be replaced,
    /// for example with a fixed clock.
    /// </summary>
    public CommandIdMemory(TimeSpan? window = null, Func<long>? nowMs = null)
    {
        _window = window ?? FlowBus.DuplicateWindow;
        _nowMs = nowMs ?? (() => Environment.TickCount64);
    }

    readonly TimeSpan _window;
    readonly ConcurrentDictionary<string, long> _seen = new(StringComparer.Ordinal); // 명령 번호 → 그때의 ms
    readonly Func<long> _nowMs;
    /// <summary>
    /// Starts at 0, so the first call sweeps unless the clock still reads under 60,000 ms.
    /// </summary>
    long _lastSweep;

    /// <summary>번호를 기억합니다 — 이 창 안에 이미 보인 번호면 false(처음 보는 번호면 true). 창이 지난 옛 기억은
    /// 덮어쓰고 새 일로 받아들입니다.</summary>
    public bool TryRemember(string id)
    {
        var now = _nowMs();
        Sweep(now);
        var window = (long)_window.TotalMilliseconds;
        // Retries until one of add, refuse or overwrite succeeds against concurrent callers.
        while (true)
        {
            if (_seen.TryAdd(id, now))
                return true;
            if (!_seen.TryGetValue(id, out var at))
                continue; // TryAdd 사이에 다른 자리가 지움 — 한 번 더 시험합니다.
            // Example with a 10-minute window (600,000 ms): an id seen at 1,000 and offered again
            // at 500,000 differs by 499,000, so it is refused. Offered at 700,000, it is old and
            // gets overwritten.
            if (now - at < window)
                return false;
            // TryUpdate fails if another thread changed the time in between; the loop then sees
            // the newer time and usually refuses.
            if (_seen.TryUpdate(id, now, at))
                break; // 한 창이 지난 옛 기억 — 덧씌우고 새 일로 받아들임.
        }
        return true;
    }

    /// <summary>현재 기억 수(시험용).</summary>
    public int Count => _seen.Count;

    /// <summary>창이 지난 기억을 치움 — 1분에 한 번, 또는 기억이 5000 개를 넘으면.</summary>
    void Sweep(long now)
    {
        // Interlocked.Read gives an atomic 64-bit read of the sweep time.
        var last = Interlocked.Read(ref _lastSweep);
        if (now - last < 60_000 && _seen.Count < 5000)
            return;
        // Only the thread whose compare-exchange wins does the sweep; the others return at once.
        if (Interlocked.CompareExchange(ref _lastSweep, now, last) != last)
            return;
        var window = (long)_window.TotalMilliseconds;
        // TryRemove with the pair deletes an entry only if its time is unchanged, so an id
        // refreshed by TryRemember during the sweep is kept.
        foreach (var kv in _seen)
            if (now - kv.Value >= window)
                _seen.TryRemove(kv);
    }
}

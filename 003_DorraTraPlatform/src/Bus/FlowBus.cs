using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using DorraTra.Core.Contracts;
using DorraTra.Core.Logging;
using DorraTra.Platform.Elevation;
using DorraTra.Shared.Pipes;

namespace DorraTra.Platform.Bus;

/// <summary>
/// 판들이 서로 대화하는 길. 각 판이 이름 있는 관(Named Pipe) 하나를 세우고,
/// 다른 판은 그리로 명령·묻기·알림을 JSON 한 줄씩 주고받습니다.
///
///  - Station 은 항상 서버(<see cref="StationPipeName"/>). 앱 판들은 자기 관을 세우고
///    그리로 오는 Station 의 명령을 받습니다.
/// </summary>
public static partial class FlowBus
{
    /// <summary>통신 줄 형식의 판.</summary>
    public const int ProtocolVersion = 1;
    /// <summary>한 줄의 길이 상한(256KB).</summary>
    internal const int MaxFrameBytes = 256 * 1024;

    /// <summary>Station 의 관 이름.</summary>
    public const string StationPipeName = "DorraTra.StationBus.1";

    /// <summary>관 안에서 오가는 사유(reason) 꼬리표.</summary>
    public const string ReasonDuplicate = "duplicate";
    public const string ReasonOldVersion = "bus-unsupported";
    public const string ReasonClosed = "closed";

    /// <summary>중복 명령 기억 창(이 안에 같은 명령 번호가 오면 새 일을 시작하지 않습니다).</summary>
    public static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(10);

    /// <summary>이 판의 이름 — 묻기·알림·ping 답에 실립니다.</summary>
    public static string AppId { get; set; } = "";

    /// <summary>상대 PID 가 믿을 만한 Station 인지 가립니다.</summary>
    internal static Func<uint, bool> StationVerifier { get; set; } = ElevationPipe.IsTrustedStation;

    /// <summary>Station 에 말을 걸 관 이름.</summary>
    internal static string StationPipe { get; set; } = StationPipeName;

    /// <summary>중복 명령 기억(기본).</summary>
    internal static CommandIdMemory Seen { get; set; } = new CommandIdMemory();

    /// <summary>
    /// volatile so a handler swap is seen by connection threads without a lock; HandleJsonAsync
    /// reads it once into a local and uses only that copy.
    /// </summary>
    static volatile Action<FlowBusCommand>? _commandHandler;
    static readonly ConcurrentDictionary<string, PendingCommand> _pending = new(StringComparer.Ordinal);

    /// <summary>지금 처리기가 돌고 있는 bus 명령 번호(cmdId).</summary>
    static readonly AsyncLocal<string?> _currentBusCmdId = new();

    /// <summary>회신을 다 내보내길 기다릴 상한.</summary>
    internal static TimeSpan WrittenWaitCap { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>bus 로 받은 명령 하나를 끝까지 기다리며 묶어 두는 자리.</summary>
    sealed class PendingCommand
    {
        public required string RequestId { get; init; }
        public required Stream Stream { get; init; }
        public required SemaphoreSlim Gate { get; init; }

        /// <summary>끝난 결과 자리 — _pending 에서 뺀 쪽이 결과를 남기고, 연결을 맡은 쪽이 그 결과를 적어 보냅니다.</summary>
        public TaskCompletionSource<FlowResult> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>회신 적힘이 끝났음을 알리는 자리.</summary>
        public TaskCompletionSource Written { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// 명령을 끝내며 회신을 보내게 합니다 — _pending 에서 이 명령을 뺀 쪽만 true 를 받습니다.
    /// </summary>
    public static bool TryCompleteCommand(string cmdId, FlowResult result)
        => TryCompleteCommand(cmdId, result, out _);

    /// <summary>
    /// 명령을 끝내며 회신을 보내게 합니다. <paramref name="written"/> 는 회신 적힘의 끝을 기다리는 일입니다
    /// (상한 <see cref="WrittenWaitCap"/>; 끝내지 못했으면 이미 끝난 일).
    /// </summary>
    public static bool TryCompleteCommand(string cmdId, FlowResult result, out Task written)
    {
        written = Task.CompletedTask;
        // TryRemove is the single claim point: whichever caller removes the entry owns completion,
        // and a second caller for the same cmdId gets false, so Done is never set twice.
        if (string.IsNullOrEmpty(cmdId) || !_pending.TryRemove(cmdId, out var p))
            return false;
        // Done runs continuations asynchronously, so the connection task waiting on it resumes
        // elsewhere instead of inside this call.
        p.Done.TrySetResult(result);
        // The connection side always sets Written, either in a finally after writing or when the
        // peer disconnects first. The cap (WrittenWaitCap, 5 s by default) stops a stalled pipe
        // from holding this caller longer than that.
        written = WaitWrittenQuietAsync(p.Written.Task);
        return true;
    }

    /// <summary>
    /// 적힘의 끝을 기다리되 상한 안에서만 기다립니다 — 상한을 넘으면 Warn 하나만 남기고 넘어갑니다.
    /// </summary>
    static async Task WaitWrittenQuietAsync(Task written)
    {
        try
        {
            // WaitAsync only abandons the wait; the write itself keeps running.
            await written.WaitAsync(WrittenWaitCap).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            DiagLog.Warn("Bus", "결과 쓰기 끝을 기다리다 상한 — 그냥 진행");
        }
    }

    /// <summary>
    /// bus 로 받은 명령의 진행을 보냅니다. 기다리는 명령이 없으면 false.
    /// </summary>
    public static bool ReportProgress(string cmdId, int? percent, string? message)
    {
        // TryGetValue, not TryRemove, so progress leaves the command pending. After completion the
        // entry is gone and progress returns false.
        if (string.IsNullOrEmpty(cmdId) || !_pending.TryGetValue(cmdId, out var p))
            return false;
        var msg = new FlowBusMessage { Id = p.RequestId, Kind = "progress", CmdId = cmdId };
        // Clamped to 0..100, so 150 becomes 100 and -5 becomes 0; null stays null.
        msg.Percent = percent.HasValue ? Math.Clamp(percent.Value, 0, 100) : null;
        msg.Message = message;
        // Not awaited. It shares the connection's Gate with the final result write, so a progress
        // line and the result line are not written over each other.
        _ = WriteQuietAsync(p.Stream, msg, p.Gate);
        return true;
    }

    /// <summary>
    /// 이 명령 번호(cmdId)가 bus 로 회신을 기다리고 있는지.
    /// </summary>
    public static bool IsPendingBusCommand(string cmdId)
        => !string.IsNullOrEmpty(cmdId) && _pending.ContainsKey(cmdId);

    // ---------------------------------------------------------------- 명령을 받는 판(서버 쪽)

    /// <summary>
    /// 이 판이 명령을 직접 받을 때 처리기를 답니다('bus.v1' 꼬리표를 올림). 처리기는 들어오는 연결의 흐름에서
    /// 부르므로 오래 걸리는 일은 따로 맡기세요(Task.Run). 처리기를 안 단 판은 명령을 받지 않는다고 답합니다.
    /// </summary>
    public static void SetCommandHandler(Action<FlowBusCommand>? handler)
    {
        // Passing null clears the handler but leaves the "bus.v1" cap in place.
        _commandHandler = handler;
        if (handler != null)
            FlowCaps.Add("bus.v1");
    }

    /// <summary>이 처리기가 아직 달려 있는지.</summary>
    public static bool IsCommandHandler(Action<FlowBusCommand> handler) => ReferenceEquals(_commandHandler, handler);

    /// <summary>
    /// 명령 번호가 기억 창 안에서 이미 왔었는지 물어본 뒤 기억에 추가합니다(처음 보는 번호면 false,
    /// 같은 번호가 다시 오면 true).
    /// </summary>
    public static bool IsDuplicateCommand(string cmdId, CommandIdMemory? memory = null)
    {
        if (string.IsNullOrEmpty(cmdId))
            return false;
        // TryRemember returns true on first sighting, so the meaning is inverted here.
        if ((memory ?? Seen).TryRemember(cmdId))
            return false;
        DiagLog.Info("Bus", "중복 명령 무시: " + cmdId);
        // 처리기가 도는 바로 그 bus 명령이면 중복으로 답해 회신을 끝냅니다.
        if (string.Equals(_currentBusCmdId.Value, cmdId, StringComparison.Ordinal))
            _ = TryCompleteCommand(cmdId, FlowResult.Failure(
                "이미 받은 명령(중복 무시)", MessageCode.Duplicate, ReasonDuplicate));
        return true;
    }

    /// <summary>
    /// 앱 판의 관에 붙은 연결 하나를 맡습니다 — 상대의 ProcessId 를 읽어(못 읽으면 0)
    /// 명령을 보낸 쪽이 Station 인지 가릴 때 씁니다.
    /// </summary>
    public static async Task ServeAppConnectionAsync(NamedPipeServerStream server, Func<string, Stream, Task> onLegacyLine, int firstLineTimeoutMs)
    {
        ArgumentNullException.ThrowIfNull(server);
        ArgumentNullException.ThrowIfNull(onLegacyLine);
        uint clientPid = 0;
        // The return value is ignored. If the PID can't be read, clientPid stays 0 and is passed
        // to StationVerifier as is.
        try { SecurePipe.TryGetClientProcessId(server.SafePipeHandle, out clientPid); }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            DiagLog.Warn("Bus", "상대 PID 읽기 실패: " + ex.Message);
        }
        await ServeAsync(server, onLegacyLine, firstLineTimeoutMs, clientPid).ConfigureAwait(false);
    }
}

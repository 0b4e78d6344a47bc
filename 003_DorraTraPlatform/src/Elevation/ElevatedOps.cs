using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Text;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Hosting;
using DorraTra.Core.Process;
using DorraTra.Core.Logging;
using DorraTra.Platform.Resources;
using DorraTra.Platform.Security;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// 승격(관리자) 작업의 단일 문 — 호출자는 "이 작업을 해줘" 만 말하고, 검증 → (이미 관리자면) 직접 /
/// (아니면) ① 브로커(Station) ② 같은 인자로 자기 자신을 승격(UAC) ③ 거절로 옮긴다. 등록된 작업만 허용.
/// </summary>
public static class ElevatedOps
{
    /// <summary>승인 창 없이 넘길 때 쓰는 확인 — 늘 승인.</summary>
    public static readonly Func<string, string, bool> AlreadyConfirmed =
        (_, _) => true;

    /// <summary>자기 승격 명령줄의 첫 인자.</summary>
    public const string SelfHostSwitch = "--flow-elevated-op";

    /// <summary>자기 승격 프로세스의 종료 코드.</summary>
    public const int SelfHostExitDone = 0;
    /// <summary>
    /// These values are the self-host process's exit contract; RunCoreAsync reads 3 back as a
    /// timeout, so changing a number breaks the parent side.
    /// </summary>
    public const int SelfHostExitFailed = 1;
    public const int SelfHostExitInvalid = 2;
    public const int SelfHostExitCanceled = 3;
    public const int SelfHostExitNotElevated = 4;

    /// <summary>
    /// Ordinal keys, so "Clean" and "clean" are different entries; IsValidName admits only the
    /// lowercase form anyway.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ElevatedOp> Registry = new(StringComparer.Ordinal);

    /// <summary>이 프로세스가 관리자인지(테스트에서 바꿈).</summary>
    internal static Func<bool> IsElevated { get; set; } = () => ProcessElevation.IsElevated;
    /// <summary>무인 모드인지 — 무인 모드면 UAC를 열지 않는다.</summary>
    internal static Func<bool> IsUnattended { get; set; } = () => UnattendedMode.IsExplicit;
    /// <summary>Station(상시 떠 있는 관리자 세션) 클라이언트(테스트에서 가짜로 바꿈).</summary>
    internal static IElevationBroker Broker { get; set; } = new StationElevationClient("DorraTra.Elevate.1", null);
    /// <summary>UAC 로 상승 실행하는 자리(테스트에서 바꿈).</summary>
    internal static Func<string, string, TimeSpan, CancellationToken, Task<ElevatedResult>> RunElevated { get; set; }
        = (file, args, timeout, ct) =>
            ProcessRunner.RunElevatedAsync(file, args, timeout, ProcessWindowStyle.Hidden, ct);

    /// <summary>
    /// Built-in ops are registered before any lookup, so TryGet on the self-host path sees them
    /// without setup by the caller.
    /// </summary>
    static ElevatedOps() => BuiltInOps.RegisterAll();

    /// <summary>작업을 등록(이름 중복이면 교체).</summary>
    public static void Register(ElevatedOp op)
    {
        ArgumentNullException.ThrowIfNull(op);
        // Names must match the allow-list format, because the same name is written into the
        // self-host command line and parsed back from it.
        if (!IsValidName(op.Name))
            throw new ArgumentException("작업 이름 형식이 틀림: " + op.Name, nameof(op));
        // The indexer overwrites an existing entry, so registering a name a second time replaces
        // the earlier op silently.
        Registry[op.Name] = op;
    }

    /// <summary>등록된 작업 조회.</summary>
    public static bool TryGet(string name, out ElevatedOp op) => Registry.TryGetValue(name, out op!);

    /// <summary>등록된 작업 이름들.</summary>
    public static IReadOnlyCollection<string> Names => Registry.Keys.ToArray();

    /// <summary>작업 이름 형식 — 영소문자·숫자·'-'/'.' 64자 안.</summary>
    internal static bool IsValidName(string name) => name.Length is > 0 and <= 64 &&
        name.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.');

    /// <summary>이미 관리자인지.</summary>
    public static bool CurrentProcessElevated => IsElevated();

    /// <summary>지금이 무인 모드인지.</summary>
    public static bool UnattendedNow => IsUnattended();

    /// <summary>작업이 끝나면 알림(<see cref="RunAsync"/>가 결과마다 한 번).</summary>
    public static event Action<ElevatedOpRequest, ElevatedOpResult> Completed;

    /// <summary>이 요청이 갈 길(계산만 — 실행하지 않음): 이미 관리자 → 직접 / 브로커 가능 → Station /
    /// 무인·비대화 → 없음 / 나머지 UAC.</summary>
    public static ElevatedOpRoute PlannedRoute(bool interactive)
    {
        // The checks run in the same order as RunCoreAsync, so the planned route matches the route
        // a real run would take, including Station being tried before the unattended check.
        if (IsElevated()) return ElevatedOpRoute.InProcess;
        if (Broker.IsAvailable()) return ElevatedOpRoute.Station;
        if (IsUnattended() || !interactive) return ElevatedOpRoute.None;
        return ElevatedOpRoute.Uac;
    }

    /// <summary>이 요청을 실행한다 — 검증 → 물리 승격(이미 관리자면 직접 / 아니면 ① Station ② UAC ③ 거절)
    /// → 결과를 DiagLog에 한 줄로 남김 → "끝" 알림 <see cref="Completed"/>.</summary>
    /// <param name="confirm">승인 받기(제목, 본문 → 예) — null이면 UAC 길로는 실행 안 함.</param>
    public static async Task<ElevatedOpResult> RunAsync(ElevatedOpRequest request,
        Func<string, string, bool>? confirm, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Unknown ops, invalid args and every declined or deferred path still come back as a
        // result and are logged and reported. Only cancellation and exception types that are not
        // caught escape, and those skip the log and Completed.
        var result = await RunCoreAsync(request, confirm, ct).ConfigureAwait(false);
        // 성공·거절은 정보 줄, 나머지는 경고 줄.
        bool info = result.Success || result.Outcome == ElevatedOpOutcome.Declined;
        string summary = $"{request.Op} → {result.Outcome} ({result.Route}) exit={result.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "-"} {result.Message}";
        if (info) DiagLog.Info("Elevation", summary); else DiagLog.Warn("Elevation", summary);
        // A throwing listener must not turn a finished op into a failure, so handler errors are
        // logged and the result is still returned.
        try { Completed?.Invoke(request, result); }
        catch (Exception oops) { DiagLog.Warn("Elevation", "Completed 처리기 오류", oops); }
        return result;
    }

    /// <summary>실행 본체(로그·알림은 RunAsync).</summary>
    private static async Task<ElevatedOpResult> RunCoreAsync(ElevatedOpRequest request,
        Func<string, string, bool>? confirm, CancellationToken ct)
    {
        // Lookup and validation run before any route is chosen, so an unregistered or malformed
        // request never reaches the broker, the UAC prompt or a command line.
        if (!TryGet(request.Op, out var op))
            return new ElevatedOpResult(ElevatedOpOutcome.Invalid, ElevatedOpRoute.None, ElevationText.F(ElevationText.Elev_UnknownOpFormat, request.Op), null);

        var invalid = op.Validate(request);
        if (invalid is not null)
            return new ElevatedOpResult(ElevatedOpOutcome.Invalid, ElevatedOpRoute.None, ElevationText.F(ElevationText.Elev_InvalidArgsFormat, request.Op, invalid), null);

        if (IsElevated())
        {
            try
            {
                // OperationCanceledException is rethrown so that cancellation stays a
                // cancellation. Only the listed failure types become a Failed result; any other
                // exception escapes.
                return await op.ExecuteElevatedAsync(request, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or System.ComponentModel.Win32Exception
                                       or InstallerVerificationException)
            {
                return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                    FriendlyMessage(e), null);
            }
        }

        // ① 브로커(상시 관리자 세션에 맡김 — UAC 안 연다).
        var broker = await Broker.TryRunAsync(request, op.Timeout + TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
        // A null broker result means Station could not take the request, and the code falls
        // through. An Invalid result from Station also falls through, so an older or stricter
        // Station does not block the UAC route.
        if (broker is not null && broker.Outcome != ElevatedOpOutcome.Invalid)
            return broker with { Route = ElevatedOpRoute.Station };
        // 브로커가 Invalid = Station 이 이 작업을 거절 → 로그를 남기고 다른 길로.
        if (broker is not null)
            DiagLog.Warn("Elevation", $"Station 이 {request.Op} 를 거절(옛 판?·지우기/멈추기는 파이프로 안 받음) — 다른 길로: {broker.Message}");
        // This is checked after the broker attempt, so in unattended mode a destructive op runs
        // only if Station accepted it.
        if (IsUnattended() && op.IsDestructive(request))
            // destructive 는 무인 모드에서 브로커로만 실행된다.
            return new ElevatedOpResult(ElevatedOpOutcome.Deferred, ElevatedOpRoute.None,
                ElevationText.F(ElevationText.Elev_DestructiveHubOnlyFormat, op.Describe(request)), null);
        if (IsUnattended())
            // 무인 모드는 UAC 를 열지 않는다.
            return new ElevatedOpResult(ElevatedOpOutcome.Deferred, ElevatedOpRoute.None,
                ElevationText.F(ElevationText.Elev_UnattendedNoStationFormat, op.Describe(request)), null);
        // A null confirm means there is no one to ask. The request is deferred instead of opening
        // a UAC prompt without consent.
        if (confirm is null)
            return new ElevatedOpResult(ElevatedOpOutcome.Deferred, ElevatedOpRoute.None, ElevationText.F(ElevationText.Elev_NonInteractiveFormat, op.Describe(request)), null);
        if (!confirm(ElevationText.Elev_ConfirmTitle, ElevationText.F(ElevationText.Elev_ConfirmFormat, op.Describe(request))))
            return new ElevatedOpResult(ElevatedOpOutcome.Declined, ElevatedOpRoute.None, "", null);

        (string File, string Arguments) cmd;
        // BuildCommand can throw InvalidOperationException, for example from SelfHostCommand when
        // the exe path is unknown or an argument has a disallowed character. That is reported as a
        // start failure, not an exception.
        try { cmd = op.BuildCommand(request); }
        catch (InvalidOperationException oops)
        {
            return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.None,
                ElevationText.F(ElevationText.Elev_StartFailedFormat, oops.Message), null);
        }

        // 명령 파일을 쓰는 작업: 승격 실행 직전에 파일을 읽기 전용으로 고정하고 확인한다.
        FileStream? pinned = null;
        try
        {
            if (op.PinsCommandFile)
            {
                // FileShare.Read lets others read the file but not write it while the stream is
                // open. Verification checks this handle, and the handle stays open until after the
                // elevated process has finished, in the finally block.
                try { pinned = new FileStream(ElevatedOp.ResolveSystemFile(cmd.File), FileMode.Open, FileAccess.Read, FileShare.Read); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.None,
                        ElevationText.F(ElevationText.Elev_StartFailedFormat, e.Message), null);
                }
                if (!op.VerifyCommandFile(pinned))
                {
                    DiagLog.Warn("Elevation", "승격 실행 직전 파일 확인 실패 — 실행 안 함: " + cmd.File);
                    return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.None,
                        ElevationText.F(ElevationText.Elev_StartFailedFormat, cmd.File), null);
                }
            }
            var run = await RunElevated(ElevatedOp.ResolveSystemFile(cmd.File), cmd.Arguments, op.Timeout, ct).ConfigureAwait(false);
            // UAC decline and timeout are checked before Started, because a declined prompt also
            // never starts the process.
            if (run.UacDeclined)
                return new ElevatedOpResult(ElevatedOpOutcome.UacDeclined, ElevatedOpRoute.Uac, ElevationText.Elev_UacDeclined, null);
            if (run.TimedOut)
                return new ElevatedOpResult(ElevatedOpOutcome.TimedOut, ElevatedOpRoute.Uac, ElevationText.Elev_TimedOut, null);
            if (!run.Started)
                return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.Uac,
                    ElevationText.F(ElevationText.Elev_StartFailedFormat, cmd.File), null);
            if (run.ExitCode == 0)
                return new ElevatedOpResult(ElevatedOpOutcome.Done, ElevatedOpRoute.Uac, ElevationText.Elev_Done, 0);
            // Only self-host runs use the SelfHostExit codes, so only for those is exit 3 treated
            // as a timeout; for other commands 3 is a plain failure.
            var selfHost = cmd.Arguments.StartsWith(SelfHostSwitch, StringComparison.Ordinal);
            if (selfHost && run.ExitCode == SelfHostExitCanceled)
                return new ElevatedOpResult(ElevatedOpOutcome.TimedOut, ElevatedOpRoute.Uac,
                    ElevationText.Elev_TimedOut, run.ExitCode);
            // 실패 문구에는 종료 코드만 싣는다.
            return new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.Uac,
                selfHost
                    ? ElevationText.F(ElevationText.Elev_SelfHostFailedFormat, run.ExitCode)
                    : ElevationText.F(ElevationText.Elev_FailedFormat, run.ExitCode, ""), run.ExitCode);
        }
        finally { pinned?.Dispose(); }
    }

    /// <summary>예외 → 운영자에게 보이는 한 줄.</summary>
    internal static string FriendlyMessage(Exception ex) => FriendlyExceptionMessage.Describe(ex, false);

    /// <summary>인자 키·값에 쓸 수 있는 글자(영숫자 + '_' '+' '-' '.' '~', 128자 안) — 인자 이어 붙임의 유일한 통로.</summary>
    internal static bool IsSafeToken(string s) => s.Length is > 0 and <= 128 &&
        s.All(static c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'
            or '_' or '+' or '-' or '.' or '~');

    /// <summary>자기 승격 명령줄 조립: 이 exe를 `--flow-elevated-op 작업이름 키=값...`으로 호출하는 (파일, 인자).
    /// 빈 값은 빼고, 인자는 싣기 전에 검증.</summary>
    public static (string File, string Arguments) SelfHostCommand(ElevatedOpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The elevated process is the path of this process's own exe. A relative or missing path
        // would be resolved against System32 by ResolveSystemFile, so it is refused.
        if (Environment.ProcessPath is not { Length: > 0 } self || !System.IO.Path.IsPathFullyQualified(self))
            throw new InvalidOperationException("이 프로세스 EXE 경로를 알 수 없음 — 자기 승격 불가");
        var sb = new StringBuilder(SelfHostSwitch).Append(' ').Append(request.Op);
        // Keys are sorted ordinally, so the same request always gives the same command line; {b=1,
        // a=2} becomes "--flow-elevated-op op a=2 b=1".
        foreach (var (key, value) in request.Args.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // Empty values are skipped because IsSafeToken rejects zero length; the parsed-back
            // request then lacks that key.
            if (value.Length == 0) continue;
            // Only safe-token characters are allowed, and none of them is a space, quote or '=',
            // so each pair stays a single argv entry and parses back unchanged.
            if (!IsSafeToken(key) || !IsSafeToken(value))
                throw new InvalidOperationException("자기 승격 인자에 쓸 수 없는 글자: " + key);
            sb.Append(' ').Append(key).Append('=').Append(value);
        }
        return (self, sb.ToString());
    }

    /// <summary>자기 승격 명령줄 파싱 — 첫 인자가 스위치일 때만 요청으로 본다(둘째는 작업 이름, 나머지는 "키=값").</summary>
    internal static ElevatedOpRequest? ParseSelfHostArgs(IReadOnlyList<string> args)
    {
        // At least the switch and an op name are required; anything else is treated as a normal
        // launch.
        if (args.Count < 2 || !string.Equals(args[0], SelfHostSwitch, StringComparison.Ordinal)) return null;
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 2; i < args.Count; i++)
        {
            int eq = args[i].IndexOf('=', StringComparison.Ordinal);
            // Only the first '=' splits, so "k=a=b" gives value "a=b". Entries with no '=' or with
            // an empty key are dropped, and a repeated key keeps its last value.
            if (eq > 0) dict[args[i][..eq]] = args[i][(eq + 1)..];
        }
        return new ElevatedOpRequest(args[1], dict);
    }

    /// <summary>자기 승격으로 뜬 프로세스의 명령줄 처리 — 자기 승격 요청이 아니면 null, 맞으면 실행 후 종료 코드(SelfHostExit*).</summary>
    public static async Task<int?> TryHandleCommandLineAsync(IReadOnlyList<string> args, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(args);
        var req = ParseSelfHostArgs(args);
        if (req is null) return null;
        // Elevation is checked before the allow-list, so a non-elevated launch with the switch
        // never runs an op.
        if (!IsElevated())
        {
            DiagLog.Warn("Elevation", "자기 승격 요청인데 관리자 권한이 아님 — 실행 안 함: " + req.Op);
            return SelfHostExitNotElevated;
        }
        // The allow-list and Validate are checked again here, because this command line could have
        // come from somewhere other than SelfHostCommand.
        if (!TryGet(req.Op, out var op))
        {
            DiagLog.Warn("Elevation", "자기 승격 거절 — 허용 목록 밖: " + req.Op);
            return SelfHostExitInvalid;
        }
        var invalid = op.Validate(req);
        if (invalid is not null)
        {
            DiagLog.Warn("Elevation", "자기 승격 거절 — 인자: " + req.Op + " " + invalid);
            return SelfHostExitInvalid;
        }
        DiagLog.Info("Elevation", $"자기 승격 작업 시작: {op.Describe(req)} [{req.Op}]");

        ElevatedOpResult result;
        try
        {
            result = await op.ExecuteElevatedAsync(req, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            DiagLog.Warn("Elevation", "자기 승격 작업 취소: " + req.Op);
            return SelfHostExitCanceled;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                   or System.ComponentModel.Win32Exception
                                   or InstallerVerificationException)
        {
            result = new ElevatedOpResult(ElevatedOpOutcome.Failed, ElevatedOpRoute.InProcess,
                FriendlyMessage(e), null);
        }

        string line = $"자기 승격 작업 {req.Op} → {result.Outcome} exit={result.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "-"} {result.Message}";
        if (result.Success) DiagLog.Info("Elevation", line); else DiagLog.Warn("Elevation", line);

        // Declined and TimedOut both map to 3, which the parent reads as TimedOut; Invalid maps to
        // 2, and every other outcome maps to 1.
        return result.Outcome switch
        {
            ElevatedOpOutcome.Done => SelfHostExitDone,
            ElevatedOpOutcome.Declined or ElevatedOpOutcome.TimedOut => SelfHostExitCanceled,
            ElevatedOpOutcome.Invalid => SelfHostExitInvalid,
            _ => SelfHostExitFailed,
        };
    }
}

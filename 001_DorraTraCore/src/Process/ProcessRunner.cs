using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using DorraTra.Core.Logging;
using DorraTra.Core.Paths;

namespace DorraTra.Core.Process;

/// <summary>
/// 바이너리(yt-dlp, ffmpeg, unrar, 7zz) 및 시스템 도구(rclone, PowerShell)
/// 외부 프로세스 실행을 감싸는 공용 헬퍼.
///
/// 출력 캡처 경로는 UseShellExecute = false 로 강제해 이스케이프 문제를 피한다 — 호출부는
/// 인자 "목록"을 넘길 수 있다. UTF-8 로 출력을 디코딩.
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// 프로세스가 끝난 뒤 표준 출력/오류를 모두 읽는 데 기다릴 최대 시간.
    /// WaitForExit 만으로는 부족하다 — 손자 프로세스가 부모 죽은 뒤에도 파이프를
    /// 물고 있으면 ReadToEnd 가 영원히 돌아오지 않는다.
    /// </summary>
    private const int DrainTimeoutMs = 5000;

    /// <summary>Win32 <c>ERROR_CANCELLED</c> — UAC 프롬프트에서 "아니요"를 눌러 거부됐을 때의 코드.</summary>
    private const int ErrorCancelled = 1223;

    private static string SafeReadToEnd(StreamReader reader)
    {
        try { return reader.ReadToEnd(); }
        catch (Exception ex)
        {
            DiagLog.Warn("ProcessRunner.SafeReadToEnd", ex.GetType().Name + ": " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// 동기 실행: 프로세스 종료까지 대기하고 <see cref="ProcessResult"/>를 반환.
    /// CancellationToken 은 받지 않는다 — 시간 제한은 <paramref name="timeout"/> 으로만 건다.
    /// 중단까지 필요한 호출부는 RunAsync 를 쓴다.
    /// </summary>
    public static ProcessResult Run(string fileName, string arguments,
        TimeSpan? timeout = null, string? workingDirectory = null, Encoding? encoding = null)
        => RunCore(BuildStartInfo(fileName, arguments, null, workingDirectory, encoding),
                   fileName, timeout);

    /// <summary>
    /// 인자 목록 오버로드 — 각 인자를 따옴표 이스케이프 없이 그대로 전달한다
    /// (경로에 공백/한글이 있어도 안전).
    /// </summary>
    public static ProcessResult Run(string fileName, IEnumerable<string> argumentList,
        TimeSpan? timeout = null, string? workingDirectory = null, Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(argumentList);
        return RunCore(BuildStartInfo(fileName, null, argumentList, workingDirectory, encoding),
                       fileName, timeout);
    }

    private static ProcessResult RunCore(System.Diagnostics.ProcessStartInfo psi,
        string fileName, TimeSpan? timeout)
    {
        try
        {
            using var proc = System.Diagnostics.Process.Start(psi)
                ?? throw new InvalidOperationException(fileName + " 시작 실패");

            // 자식 프로세스가 손자 프로세스에 파이프 핸들을 상속시켜 두면, 부모가 끝난 뒤에도
            // 파이프 EOF 가 오지 않아 ReadToEnd 가 반환하지 않는다.
            // 그래서 stdout/stderr 를 별도 Task 에서 동기 API 로 읽고, 종료 후에는 그 결과를
            // 짧은 제한시간(DrainTimeoutMs) 안에서만 기다린다 — 넘기면 남은 출력은 버리고
            // 정상 처리한다(무한 대기 금지).
            var stdoutTask = Task.Run(() => SafeReadToEnd(proc.StandardOutput));
            var stderrTask = Task.Run(() => SafeReadToEnd(proc.StandardError));

            bool exited;
            if (timeout is { } t)
            {
                // A timeout above int.MaxValue milliseconds (about 24.8 days) overflows in this
                // cast. A negative result makes WaitForExit wait without limit.
                exited = proc.WaitForExit((int)t.TotalMilliseconds);
            }
            else
            {
                proc.WaitForExit();
                exited = true;
            }

            if (exited)
            {
                string so;
                string se;
                // Both reads were started before waiting, so their results are only collected
                // here. If the pipes never close, we wait at most DrainTimeoutMs (5 s) and return
                // the exit code anyway.
                if (Task.WaitAll([stdoutTask, stderrTask], DrainTimeoutMs))
                {
                    so = stdoutTask.GetAwaiter().GetResult();
                    se = stderrTask.GetAwaiter().GetResult();
                }
                else
                {
                    // 손자 프로세스가 파이프를 내내 물고 있는 경우 — 남은 출력은 버린다.
                    so = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty;
                    se = stderrTask.IsCompletedSuccessfully ? stderrTask.Result : string.Empty;
                    DiagLog.Warn("ProcessRunner",
                        $"종료 후 출력 배수 시간 초과 ({fileName}) — 자식 프로세스가 파이프를 물고 있어 {DrainTimeoutMs}ms 뒤 남은 출력을 버립니다.");
                }
                return new ProcessResult(false, proc.ExitCode, so, se);
            }

            // 타임아웃 → 트리 전체 강제 종료 (자식/손자 프로세스까지 제거).
            bool killed = true;
            // Killing the whole tree also ends the grandchildren that hold the inherited pipe
            // handles. Without that, the drain below would always wait out its full timeout.
            try { proc.Kill(entireProcessTree: true); }
            catch (Exception killEx)
            {
                killed = false;
                DiagLog.Warn("ProcessRunner", $"타임아웃 후 Kill 실패 ({fileName}): {killEx.GetType().Name}: {killEx.Message}");
                DiagLog.Warn("ProcessRunner.Run", "Kill 실패: " + killEx.GetType().Name + ": " + killEx.Message);
            }

            if (Task.WaitAll([stdoutTask, stderrTask], DrainTimeoutMs))
            {
                // The timed-out result always carries exit code -1 with the TimedOut flag set. The
                // output read before the kill is still returned when both pipes close within the
                // drain window.
                return new ProcessResult(true, -1, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult());
            }

            DiagLog.Warn("ProcessRunner",
                $"타임아웃 후 출력 배수 실패 ({fileName}, kill={killed}) — {DrainTimeoutMs}ms 안에 파이프가 닫히지 않아 출력을 버립니다.");
            // Both reads are still pending, so nothing they hold can be returned. The caller gets
            // a timed-out result with empty output instead of a hang.
            return new ProcessResult(true, -1, string.Empty, string.Empty);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return StartFailedResult(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return StartFailedResult(ex.Message);
        }
    }

    /// <summary>
    /// 비동기 실행. timeout 초과 시 프로세스 트리를 강제 종료하고 타임아웃 결과를 돌려주며,
    /// ct 취소 시에는 강제 종료 뒤 <see cref="OperationCanceledException"/>을 던진다.
    /// </summary>
    public static Task<ProcessResult> RunAsync(string fileName, string arguments,
        TimeSpan? timeout = null, string? workingDirectory = null,
        CancellationToken ct = default, Encoding? encoding = null)
        => RunCoreAsync(BuildStartInfo(fileName, arguments, null, workingDirectory, encoding),
                        fileName, timeout, ct);

    /// <summary>
    /// 인자 목록 오버로드 — 각 인자를 따옴표 이스케이프 없이 그대로 전달한다.
    /// </summary>
    public static Task<ProcessResult> RunAsync(string fileName, IEnumerable<string> argumentList,
        TimeSpan? timeout = null, string? workingDirectory = null,
        CancellationToken ct = default, Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(argumentList);
        return RunCoreAsync(BuildStartInfo(fileName, null, argumentList, workingDirectory, encoding),
                            fileName, timeout, ct);
    }

    /// <summary>
    /// 비동기 실행 — 시작 시의 Win32Exception/InvalidOperationException을 ProcessResult로
    /// 매핑한다 (취소 시의 OperationCanceledException 은 그대로 던진다).
    /// </summary>
    private static async Task<ProcessResult> RunCoreAsync(System.Diagnostics.ProcessStartInfo psi,
        string fileName, TimeSpan? timeout, CancellationToken ct)
    {
            System.Diagnostics.Process proc;
        try
        {
            proc = System.Diagnostics.Process.Start(psi)
                ?? throw new InvalidOperationException(fileName + " 시작 실패");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return StartFailedResult(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return StartFailedResult(ex.Message);
        }

        using (proc)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (timeout is { } t) cts.CancelAfter(t);

            // 종료를 기다리기 전에 stdout/stderr 읽기를 시작해야 한다 — 출력이 파이프 버퍼를
            // 넘으면 자식이 쓰기 블로킹으로 교착한다. 종료 후에는 DrainAsync 의 짧은 제한시간
            // 안에서만 기다린다(무한 대기 금지).
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderrTask = proc.StandardError.ReadToEndAsync(CancellationToken.None);

            bool exited;
            try
            {
                // cts combines the caller's token with the timeout. The catch below then uses
                // ct.IsCancellationRequested to tell a real cancel from a timeout.
                await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
                exited = true;
            }
            catch (OperationCanceledException)
            {
                // 프로세스가 이미 스스로 끝난 상태면 강제 종료 없이 진행한다.
                exited = SafeHasExited(proc);
            }

            // A caller cancel takes priority even when the process has already exited. The method
            // then throws instead of returning a result.
            if (!exited || ct.IsCancellationRequested)
            {
                // timeout / cancel 은 프로세스 트리 전체가 사라진 뒤에만 안전하다 — 직접 자식만
                // 죽이면 손자가 리다이렉트된 stdout/stderr 파이프를 계속 물고 있을 수 있다.
                if (!exited)
                {
                    try { proc.Kill(entireProcessTree: true); }
                    catch (Exception ex)
                    {
                        DiagLog.Warn("ProcessRunner.RunAsync", "Kill 실패: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
                if (ct.IsCancellationRequested)
                {
                    // 버려지는 읽기 작업의 예외가 미관찰 상태로 남지 않도록 관찰해 둔다.
                    Observe(stdoutTask);
                    Observe(stderrTask);
                    // The pending reads are abandoned rather than drained. The caller gets
                    // OperationCanceledException, not a ProcessResult.
                    ct.ThrowIfCancellationRequested();
                }

                // timeout 경로 — 남은 출력이 영영 닫히지 않을 수 있으므로 DrainAsync 의 짧은 제한시간으로 감싼다.
                var (timedOutKillStdout, timedOutKillStderr) = await DrainAsync(stdoutTask, stderrTask, fileName, CancellationToken.None).ConfigureAwait(false);
                return new ProcessResult(true, -1, timedOutKillStdout, timedOutKillStderr);
            }

            // On a normal exit the caller's ct still applies to the drain. Cancelling during the
            // drain therefore throws instead of returning partial output.
            var (so, se) = await DrainAsync(stdoutTask, stderrTask, fileName, ct).ConfigureAwait(false);
            return new ProcessResult(false, proc.ExitCode, so, se);
        }
    }

    /// <summary>
    /// 줄 단위 스트리밍 비동기 실행 — OnOutputLine/OnErrorLine 콜백을 실시간으로 받으며 동시에
    /// 누적 버퍼(stdout/stderr)도 반환한다. "끝나면 한꺼번에 받으면 충분한" 호출부는
    /// RunAsync를 쓰고, 진행 상황을 실시간으로 보여줘야 하는 호출부만 이 메서드를 쓴다.
    /// </summary>
    public static Task<ProcessResult> RunWithLinesAsync(string fileName, string arguments,
        Action<string>? onStdOutLine, Action<string>? onStdErrLine,
        TimeSpan? timeout = null, string? workingDirectory = null,
        CancellationToken ct = default, Encoding? encoding = null)
        => RunLinesCoreAsync(BuildStartInfo(fileName, arguments, null, workingDirectory, encoding),
                             fileName, onStdOutLine, onStdErrLine, timeout, ct);

    /// <summary>인자 목록 오버로드 — 각 인자를 따옴표 이스케이프 없이 그대로 전달한다.</summary>
    public static Task<ProcessResult> RunWithLinesAsync(string fileName, IEnumerable<string> argumentList,
        Action<string>? onStdOutLine, Action<string>? onStdErrLine,
        TimeSpan? timeout = null, string? workingDirectory = null,
        CancellationToken ct = default, Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(argumentList);
        return RunLinesCoreAsync(BuildStartInfo(fileName, null, argumentList, workingDirectory, encoding),
                                 fileName, onStdOutLine, onStdErrLine, timeout, ct);
    }

    /// <summary>
    /// <see cref="RunWithLinesAsync(string, System.Collections.Generic.IEnumerable{string}, Action{string}, Action{string}, TimeSpan?, string?, CancellationToken, Encoding?)"/>와
    /// 동일하지만 자식 프로세스의 환경 변수를 지정된 값으로 덮어쓴다(값이 <see langword="null"/>이면 해당 변수를 제거).
    /// </summary>
    public static Task<ProcessResult> RunWithLinesInEnvAsync(string fileName,
        System.Collections.Generic.IEnumerable<string> argumentList,
        System.Collections.Generic.IReadOnlyDictionary<string, string?> environment,
        Action<string>? onStdOutLine, Action<string>? onStdErrLine,
        TimeSpan? timeout = null, string? workingDirectory = null,
        CancellationToken ct = default, Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(argumentList);
        ArgumentNullException.ThrowIfNull(environment);

        var psi = BuildStartInfo(fileName, null, argumentList, workingDirectory, encoding);
        foreach (var (key, value) in environment)
        {
            if (value is null) psi.Environment.Remove(key);
            else psi.Environment[key] = value;
        }

        return RunLinesCoreAsync(psi, fileName, onStdOutLine, onStdErrLine, timeout, ct);
    }

    private static async Task<ProcessResult> RunLinesCoreAsync(System.Diagnostics.ProcessStartInfo psi,
        string fileName, Action<string>? onOut, Action<string>? onErr, TimeSpan? timeout,
        CancellationToken ct)
    {
        // stdout과 stderr가 서로 다른 버퍼(lock 객체)를 쓰도록 분리한다.
        var outSb = new StringBuilder();
        var errSb = new StringBuilder();
        // A null Data event marks the end of each stream. These sources complete on that event so
        // the drain can wait for both streams to finish. RunContinuationsAsynchronously stops the
        // awaiting code from running on the event thread.
        var outEof = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var errEof = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // EnableRaisingEvents is needed for the Exited event to see the exit. The handlers must be
        // attached before Start so that no early line is missed.
        using var proc = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
        var exitSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        proc.Exited += (_, _) => exitSignal.TrySetResult();
        proc.OutputDataReceived += (_, e) => Emit(e.Data, outSb, onOut, outEof);
        proc.ErrorDataReceived += (_, e) => Emit(e.Data, errSb, onErr, errEof);

        try
        {
            if (!proc.Start()) return StartFailedResult(fileName + " 시작 실패");
        }
        catch (System.ComponentModel.Win32Exception ex) { return StartFailedResult(ex.Message); }
        catch (InvalidOperationException ex) { return StartFailedResult(ex.Message); }

        // Async line reading must start before waiting for exit. Otherwise a full pipe buffer
        // blocks the child and it never exits.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout is { } t) cts.CancelAfter(t);

        bool exited;
        try
        {
            await exitSignal.Task.WaitAsync(cts.Token).ConfigureAwait(false);
            exited = true;
        }
        catch (OperationCanceledException)
        {
            exited = SafeHasExited(proc);
        }

        if (!exited || ct.IsCancellationRequested)
        {
            // 타임아웃/취소 경로 — 트리 전체 강제 종료 (자식/손자 프로세스까지 제거),
            // 그래야 리다이렉트된 stdout/stderr가 EOF를 낼 수 있다(직접 자식만 죽이면 손자가 파이프를 물고 남을 수 있음).
            if (!exited)
            {
                try { proc.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException
                    or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    DiagLog.Warn("ProcessRunner.RunWithLines", "Kill 실패: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // If only the timeout fired, the method goes on to drain the output and returns a
            // timed-out result. Only a caller cancel throws here.
            ct.ThrowIfCancellationRequested();
        }

        // 상속 파이프 핸들이 닫히지 않으면 스트림의 EOF(null Data)가 늦게 들어오거나
        // 아예 안 들어올 수 있으므로 짧은 제한시간 안에서만 기다린다.
        try
        {
            // Stopping at DrainTimeoutMs keeps whatever lines had arrived. Unlike RunAsync,
            // partial output is not thrown away.
            await Task.WhenAll(outEof.Task, errEof.Task)
                .WaitAsync(TimeSpan.FromMilliseconds(DrainTimeoutMs), CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            DiagLog.Warn("ProcessRunner", $"줄 출력 배수 시간 초과 ({fileName}) — {DrainTimeoutMs}ms 뒤 남은 출력을 버립니다.");
        }

        string finalOut, finalErr;
        // Event handlers may still be appending after the drain times out. Reading under the same
        // lock gives a consistent snapshot.
        lock (outSb) { finalOut = outSb.ToString(); }
        lock (errSb) { finalErr = errSb.ToString(); }

        return exited
            ? new ProcessResult(false, proc.ExitCode, finalOut, finalErr)
            : new ProcessResult(true, -1, finalOut, finalErr);
    }

    // 프로세스 시작 실패 결과 — 오류 메시지를 stderr 와 StartError 양쪽에 담는다.
    private static ProcessResult StartFailedResult(string message) => new(false, -1, "", message)
    {
        StartError = message
    };

    private static bool SafeHasExited(System.Diagnostics.Process p)
    {
        try { return p.HasExited; }
        catch (InvalidOperationException ex)
        {
            DiagLog.Warn("ProcessRunner", "HasExited 확인 실패: " + ex.Message);
            return false;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            DiagLog.Warn("ProcessRunner", "HasExited 확인 실패: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 파이프가 닫히지 않는 경우(예: 손자 프로세스가 상속받은 파이프 핸들을 남겨두는 경우)
    /// StandardOutput/StandardError 읽기 작업(<c>ReadToEndAsync</c>)이 EOF를 보지 못해 프로세스
    /// 종료 이후 영영 반환하지 않으므로, 해당 읽기를 기다리는 부분에만 짧은 제한시간
    /// (<see cref="DrainTimeoutMs"/>)을 걸어 무한 대기를 막는다. 타임아웃이 나면 제한시간 동안
    /// 도착하지 못한 출력만 빈 문자열로 버린 뒤 정상적으로 진행한다.
    /// </summary>
    private static async Task<(string stdout, string stderr)> DrainAsync(
        Task<string> stdoutTask, Task<string> stderrTask, string? fileName, CancellationToken ct)
    {
        try
        {
            await Task.WhenAll(stdoutTask, stderrTask)
                .WaitAsync(TimeSpan.FromMilliseconds(DrainTimeoutMs), ct)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The abandoned reads may fail later, for example when the process is disposed.
            // Observing them keeps that exception from going unobserved.
            Observe(stdoutTask);
            Observe(stderrTask);
            DiagLog.Warn("ProcessRunner",
                $"출력 배수 시간 초과 ({fileName}) — 자식 프로세스가 파이프를 물고 있어 {DrainTimeoutMs}ms 뒤 남은 출력을 버립니다.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagLog.Warn("ProcessRunner.Drain", ex.GetType().Name + ": " + ex.Message);
        }

        var outStr = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty;
        var errStr = stderrTask.IsCompletedSuccessfully ? stderrTask.Result : string.Empty;
        return (outStr, errStr);
    }

    /// <summary>
    /// line being null means the stream has ended. Only that event completes eof; every other line
    /// is appended and passed to the callback.
    /// </summary>
    internal static void Emit(string? line, StringBuilder sb, Action<string>? cb, TaskCompletionSource eof)
    {
        if (line is null)
        {
            eof.TrySetResult();
            return;
        }

        // The line is stored before the callback runs. A throwing callback therefore never loses
        // output from the returned buffer.
        lock (sb) { sb.AppendLine(line); }

        // 사용자 콜백이 예외를 던지면 OutputDataReceived/ErrorDataReceived 핸들러는
        // 스레드 풀 스레드에서 돌기 때문에 프로세스 자체를 죽일 수 있다 — 삼키고 끝낸다.
        if (cb is null) return;
        try { cb(line); }
        catch (Exception cbEx)
        {
            DiagLog.Warn("ProcessRunner.RunWithLines", "줄 콜백 예외: " + cbEx.GetType().Name + ": " + cbEx.Message);
        }
    }

    /// <summary>
    /// 읽기 작업이 제한시간을 넘겨 버려진 채로 남아도 예외가 미관찰 상태로 남지 않도록
    /// 관찰해 둔다.
    /// </summary>
    private static void Observe(Task t) => t.ContinueWith(
        static x => x.Exception,
        CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion
            | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    /// <summary>
    /// 관리자 권한(UAC)으로 프로세스를 실행하고 사용자가 거부했는지 감지하기 위한
    /// <c>UseShellExecute=true</c> + <c>Verb="runas"</c> 경로. 기존 <see cref="Run"/>/
    /// <see cref="RunAsync"/>는 모두 <c>UseShellExecute=false</c> + <c>RedirectStandard*</c>로
    /// 묶여 있어 UAC 상승과 stdout 캡처를 함께 운용할 수 없으므로(리디렉션은 반드시
    /// <c>UseShellExecute=false</c> 전제), 이 경로에서는 출력 캡처를 포기하고
    /// 시작 성공 여부/종료 코드/UAC 거부 여부/타임아웃 여부만 반환한다.
    ///
    /// 주의: 타임아웃으로 끝난 경우 프로세스를 종료시키지 않고 돌려준다.
    /// </summary>
    public static Task<ElevatedResult> RunElevatedAsync(string file, string arguments,
        TimeSpan timeout, CancellationToken ct = default)
        => RunElevatedAsync(file, arguments, timeout, ProcessWindowStyle.Hidden, ct);

    /// <summary>
    /// <see cref="RunElevatedAsync(string, string, TimeSpan, CancellationToken)"/> 오버로드 —
    /// 호출부가 자식 프로세스의 창 스타일을 직접 지정한다.
    /// </summary>
    public static async Task<ElevatedResult> RunElevatedAsync(string file, string arguments,
        TimeSpan timeout, ProcessWindowStyle windowStyle, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(file);
        // TimeSpan.Zero 이하와 무한 대기는 거부한다.
        if (timeout <= TimeSpan.Zero || timeout == Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(timeout), timeout,
                "관리자 실행은 무한 대기를 허용하지 않습니다 — 양수 제한 시간을 주세요.");

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = ResolveSystemToolPath(file),
            Arguments = arguments ?? string.Empty,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = windowStyle
        };

        // timeout/ct는 전체 호출(UAC 응답 대기 + WaitForExitAsync) 동안의 마감 시간이다 —
        // UAC가 응답하지 않아 Process.Start 자체가 멈추는 경우도
        // 같은 timeout으로 끝내야 하므로 별도로 분리하지 않는다.
        var deadline = DateTime.UtcNow + timeout;
        // Process.Start blocks until the UAC prompt is answered. It runs on the thread pool so the
        // caller's timeout and ct can give up on it.
        var startTask = Task.Run(() => StartElevated(psi), CancellationToken.None);
        (System.Diagnostics.Process? proc, ElevatedResult? earlyResult) start;
        try
        {
            start = await startTask.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // 나중에라도 시작이 끝나면 프로세스 핸들을 해제한다.
            startTask.ContinueWith(
                static t => { if (t.IsCompletedSuccessfully) t.Result.proc?.Dispose(); },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            DiagLog.Warn("ProcessRunner", "관리자 실행: UAC 응답 대기 중 시간 초과 (" + psi.FileName + ")");
            // Here the start never finished, so Started is false while TimedOut is true.
            return new ElevatedResult(false, false, true, null);
        }
        catch (OperationCanceledException)
        {
            startTask.ContinueWith(
                static t => { if (t.IsCompletedSuccessfully) t.Result.proc?.Dispose(); },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw;
        }
        if (start.earlyResult is not null) return start.earlyResult;

        using var proc = start.proc;
        // With UseShellExecute Process.Start can return null, even though the start request
        // succeeded. Such a case is reported as started with no exit code.
        if (proc is null) return new ElevatedResult(true, false, false, null);

        var leftover = deadline - DateTime.UtcNow;
        // If the deadline has already passed, a zero wait makes the next call time out at once
        // unless the process has already exited.
        if (leftover < TimeSpan.Zero) leftover = TimeSpan.Zero;

        try
        {
            await proc.WaitForExitAsync(ct).WaitAsync(leftover, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            DiagLog.Warn("ProcessRunner",
                $"관리자 실행: {timeout.TotalSeconds:0.#}초 안에 안 끝남 — 종료시키지 않고 돌려줍니다 ({psi.FileName})");
            // Unlike the other run methods, nothing is killed here. The elevated process keeps
            // running after the handle is disposed.
            return new ElevatedResult(true, false, true, null);
        }

        int? exitCode = null;
        // Reading ExitCode can fail for an elevated process. The result then holds a null exit
        // code while still counting as started.
        try { exitCode = proc.ExitCode; }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                   or NotSupportedException)
        {
            DiagLog.Warn("ProcessRunner.RunElevatedAsync", "종료 코드 읽기 실패: " + ex.GetType().Name + ": " + ex.Message);
        }

        return new ElevatedResult(true, false, false, exitCode);
    }

    /// <summary>
    /// <see cref="RunElevatedAsync(string, string, TimeSpan, CancellationToken)"/>에서 분리한
    /// 시작 단계. 성공하면 프로세스를, 실패하면 바로 돌려줄 결과를 반환한다.
    /// </summary>
    private static (System.Diagnostics.Process? proc, ElevatedResult? earlyResult) StartElevated(System.Diagnostics.ProcessStartInfo psi)
    {
        try
        {
            // The caller takes ownership of the returned process and must dispose it.
            return (System.Diagnostics.Process.Start(psi), null);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            var result = MapStartFailure(ex);
            // 사용자 거부는 정상 흐름이므로 경고를 남기지 않는다.
            if (!result.UacDeclined)
                DiagLog.Warn("ProcessRunner", $"관리자 실행 시작 실패 ({psi.FileName}): win32={ex.NativeErrorCode} {ex.Message}");
            return (null, result);
        }
        catch (InvalidOperationException ex)
        {
            DiagLog.Warn("ProcessRunner", "관리자 실행 시작 실패 (" + psi.FileName + "): " + ex.Message);
            return (null, new ElevatedResult(false, false, false, null));
        }
    }

    /// <summary>
    /// 관리자 실행 시작(Process.Start UseShellExecute/runas)이 실패했을 때 원인을 분류한다 —
    /// 사용자 거부(ERROR_CANCELLED 1223)일 때만 <see cref="ElevatedResult.UacDeclined"/>를
    /// 켜고, 그 외 실패(파일 없음 / 권한 정책 등)는 시작 자체가 불가능한 상황으로 따로 구분해
    /// 호출부가 다른 원인을 "사용자가 거부했다"로 잘못 전달하지 않도록 한다.
    /// </summary>
    internal static ElevatedResult MapStartFailure(System.ComponentModel.Win32Exception ex)
        => new(false, ex.NativeErrorCode == ErrorCancelled, false, null);

    /// <summary>
    /// 시스템 도구 경로를 해결한다 — 이미 경로(<c>\</c>·<c>/</c>·<c>:</c> 포함)가 붙은 입력은
    /// 손대지 않고, 파일명만 온 경우만 <see cref="SystemExecutable.Resolve(string)"/>로 절대경로화한다.
    /// </summary>
    public static string ResolveSystemToolPath(string file)
    {
        ArgumentException.ThrowIfNullOrEmpty(file);
        // Any \, / or : means the caller gave a path. It is passed through untouched, so no
        // system-directory lookup happens.
        if (file.AsSpan().IndexOfAny(PathMarkers) >= 0) return file;
        return SystemExecutable.Resolve(file);
    }

    // 경로 포함(절대/상대/드라이브)을 판별하는 문자.
    private static readonly SearchValues<char> PathMarkers = SearchValues.Create(@"\/:");
    /// <summary>
    /// PowerShell 스크립트를 실행한다 — <see cref="SystemExecutable.PowerShell"/> 로
    /// <see cref="BuildPowerShellArguments"/> 의 인자 목록을 넘기고 출력을 UTF-8 로 디코딩한다.
    /// </summary>
    public static Task<ProcessResult> RunPowerShellAsync(string script,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(script);
        return RunAsync(SystemExecutable.PowerShell, BuildPowerShellArguments(script),
            timeout: timeout, ct: ct, encoding: Encoding.UTF8);
    }

    /// <summary>
    /// <see cref="RunPowerShellAsync"/>가 실제 띄우는 인자 목록. 시스템 인코딩(예: 한국어
    /// Windows 의 CP949)에 흔들리지 않도록 <c>[Console]::OutputEncoding = UTF8</c> 접두어를 붙인 뒤
    /// UTF-16 base64 EncodedCommand 형태로 전달한다.
    /// </summary>
    public static IReadOnlyList<string> BuildPowerShellArguments(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        // The prefix sets UTF-8 console output before the user script runs. That matches the
        // Encoding.UTF8 that RunPowerShellAsync decodes with.
        var wrapped = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; " + script;
        // -EncodedCommand expects base64 of UTF-16LE, which is what Encoding.Unicode produces.
        // This avoids quoting problems for any script text.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
        return ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-EncodedCommand", encoded];
    }

    private static System.Diagnostics.ProcessStartInfo BuildStartInfo(
        string fileName, string? arguments, IEnumerable<string>? argumentList,
        string? workingDirectory, Encoding? encoding)
    {
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = SystemExecutable.Resolve(fileName),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = encoding ?? Encoding.UTF8,
            StandardErrorEncoding = encoding ?? Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? "",
        };
        // When argumentList is given, arguments is ignored. The two are never combined, because
        // ProcessStartInfo does not allow both at once.
        if (argumentList is not null)
        {
            foreach (var a in argumentList) psi.ArgumentList.Add(a);
        }
        else
        {
            psi.Arguments = arguments ?? "";
        }
        return psi;
    }
}

/// <summary>
/// 윈도우/시스템 실행 파일(cmd.exe·explorer.exe·powershell.exe 등)의 절대경로 해결.
/// 파일명만 주어지면 시스템 디렉터리(%SystemRoot%\System32)와 Windows 디렉터리에서 찾고,
/// 찾지 못하면 입력을 그대로 돌려준다.
/// </summary>
public static class SystemExecutable
{
    private static readonly char[] PathChars = ['\\', '/', ':'];

    /// <summary>
    /// 파일명을 절대경로로 해결한다. 이미 경로가 붙은 입력과 찾지 못한 파일명은 그대로 돌려준다.
    /// </summary>
    public static string Resolve(string fileName)
    {
        // Whitespace-only input comes back unchanged, not trimmed.
        if (string.IsNullOrWhiteSpace(fileName)) return fileName ?? string.Empty;
        var leaf = fileName.Trim();
        try
        {
            // 명시된 경로(\ / : 포함)는 손대지 않는다.
            if (leaf.IndexOfAny(PathChars) >= 0) return leaf;

            foreach (var dir in SearchDirectories())
            {
                var candidate = Path.Combine(dir, leaf);
                if (File.Exists(candidate)) return candidate;
                // 확장자가 빠진 입력은 .exe 를 붙여서도 찾아본다.
                if (!Path.HasExtension(leaf) && File.Exists(candidate + ".exe"))
                    return candidate + ".exe";
            }
            // An unresolved name is returned trimmed. The process start will then find it by the
            // usual search rules.
            return leaf;
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn("SystemExecutable.Resolve", leaf + ": " + ex.Message);
            return leaf;
        }
    }

    /// <summary><paramref name="fileName"/>이 비어 있으면 <paramref name="fallbackName"/>으로 <see cref="Resolve(string)"/>한다.</summary>
    public static string Resolve(string? fileName, string fallbackName)
        => Resolve(string.IsNullOrWhiteSpace(fileName) ? fallbackName : fileName);

    /// <summary>
    /// Windows PowerShell 실행 파일 — System32\WindowsPowerShell\v1.0\powershell.exe 가 있으면
    /// 그 절대경로, 없으면 "powershell.exe".
    /// </summary>
    public static string PowerShell
    {
        get
        {
            try
            {
                var sys = Environment.SystemDirectory;
                if (!string.IsNullOrEmpty(sys))
                {
                    var candidate = Path.Combine(sys, "WindowsPowerShell", "v1.0", "powershell.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            }
            catch (Exception ex)
            {
                DorraTra.Core.Logging.DiagLog.Warn("SystemExecutable.PowerShell", ex.Message ?? "");
            }
            return "powershell.exe";
        }
    }

    public static string Cmd => Resolve("cmd.exe");

    public static string Explorer => Resolve("explorer.exe");

    private static IEnumerable<string> SearchDirectories()
    {
        var sys = Environment.SystemDirectory;
        if (!string.IsNullOrEmpty(sys)) yield return sys;

        var windir = FlowFolders.WindowsDir;
        // If the Windows directory is the same as the system directory, it is skipped so that no
        // directory is searched twice.
        if (!string.IsNullOrEmpty(windir) && !string.Equals(windir, sys, StringComparison.OrdinalIgnoreCase))
            yield return windir;

    }
}

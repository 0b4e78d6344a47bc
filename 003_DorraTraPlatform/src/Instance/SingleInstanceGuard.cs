using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Instance
{
    /// <summary>
    /// 단일 인스턴스 가드. Windows 이름 있는 뮤텍스로 "첫 인스턴스" 판정,
    /// 이름 있는 파이프로 두 번째 인스턴스가 첫 인스턴스에 신호.
    /// 사용 관례:
    /// <code>
    /// using var guard = new SingleInstanceGuard(mutexName, pipeName);
    /// if (!guard.TryAcquire())
    /// {
    ///     guard.SendToRunningInstance("Handoff");
    ///     return;          // 두 번째 인스턴스는 여기서 종료
    /// }
    /// guard.StartListening(msg => Dispatcher.Invoke(() => HandleHandoff(msg)));
    /// app.Run();
    /// guard.Dispose();
    /// </code>
    /// <para>
    /// 뮤텍스 스코프: 호출자가 넘긴 이름 그대로 쓴다 — "Global\…" 이면 전 세션에서, "Local\…" 이면 현재 세션 안에서만
    /// 가로막힌다(집행은 Windows 가 한다).
    /// </para>
    /// <para>
    /// 파이프 스코프: 서버는 호출자가 넘긴 이름 뒤에 현재 세션 번호를 붙인 이름(<see cref="EffectivePipeName"/>)으로 듣는다.
    /// 보내는 쪽은 그 이름을 먼저 보고, 이어서 접미사 없는 예전 이름을 짧게 본다.
    /// </para>
    /// </summary>
    /// <remarks>
    /// 기본 타임아웃 값은 호출자 주도의 보내기(SendToRunningInstance)/신호 경로에 적용된다.
    /// </remarks>
    public sealed class SingleInstanceGuard : IDisposable
    {
        private const string LogArea = "SingleInstanceGuard";
        public const int DefaultConnectTimeoutMs = 1_000;

        public string MutexName { get; }
        public string PipeName { get; }
        /// <summary>
        /// 실제로 서버가 듣는 파이프 이름(세션 접미사가 붙는다). 진단·테스트용.
        /// </summary>
        public string EffectivePipeName { get; }

        private Mutex? _mutex;
        private bool _acquired;

        private CancellationTokenSource? _listenerCts;
        private Task? _listenerTask;
        private bool _disposed;

        /// <summary>
        /// 접미사가 붙기 전(세션 접미사가 없던) 이름의 파이프를 볼 때의 연결 대기 상한 —
        /// 예전 이름으로 듣는 인스턴스에도 전달이 끊기지 않게 짧게만 본다.
        /// </summary>
        private const int LegacyFallbackTimeoutMs = 300;

        /// <summary>
        /// 이름 규칙은 호출자가 정한다.
        /// </summary>
        /// <param name="mutexName">뮤텍스 이름</param>
        /// <param name="pipeName">호출자가 넘긴 파이프의 밑이다. 실제 서버는 세션 번호를 뒤에 붙인다.</param>
        public SingleInstanceGuard(string mutexName, string pipeName)
        {
            if (string.IsNullOrWhiteSpace(mutexName))
                throw new ArgumentException("mutexName이 비었습니다.", nameof(mutexName));
            if (string.IsNullOrWhiteSpace(pipeName))
                throw new ArgumentException("pipeName이 비었습니다.", nameof(pipeName));
            MutexName = mutexName;
            PipeName = pipeName;
            // Example: pipe "App.FileHandoff" in session 2 listens on "App.FileHandoff.s2". Sender
            // and server must compute the same suffix.
            EffectivePipeName = pipeName + ".s" + CurrentSessionId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 현재 프로세스의 세션 번호.
        /// 얻지 못하면 세션 0 으로 폴백한다.
        /// </summary>
        private static int CurrentSessionId
        {
            get
            {
                try
                {
                    using var process = Process.GetCurrentProcess();
                    return process.SessionId;
                }
                catch (Exception ex)
                {
                    DiagLog.Warn(LogArea, "SessionId: " + ex.Message);
                    // When the session cannot be read, the suffix becomes ".s0". Two processes
                    // only meet on the pipe if both fell back, or both really are in session 0.
                    return 0;
                }
            }
        }

        /// <summary>
        /// 뮤텍스 획득 시도. 이 프로세스가 "첫 인스턴스"라면 true.
        /// 반환값이 false면 뮤텍스를 바로 해제하고 _mutex 를 null 로 둔다.
        /// </summary>
        public bool TryAcquire()
        {
            // The createdNew flag is ignored. Ownership is decided solely by the non-blocking
            // WaitOne(0) below, which returns at once.
            _mutex = new Mutex(initiallyOwned: false, MutexName, out _);
            try
            {
                _acquired = _mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // 이전 인스턴스가 뮤텍스를 Release 없이 죽음 —
                // OS 가 소유권을 넘겼으니 내가 첫 인스턴스다.
                _acquired = true;
            }

            if (!_acquired)
            {
                // A losing process drops its handle at once, so that only the owner keeps the
                // named mutex referenced.
                _mutex.Dispose();
                _mutex = null;
            }

            return _acquired;
        }

        /// <summary>
        /// 실행 중인 첫 인스턴스에 메시지 전송. 짧은 타임아웃 — 연결 안 되면 조용히 포기.
        /// 세션 접미사가 붙은 이름을 먼저, 예전 이름(접미사 없음)을 짧게 본다.
        /// </summary>
        public bool SendToRunningInstance(string message, int connectTimeoutMs = DefaultConnectTimeoutMs)
        {
            // The unsuffixed legacy name is tried only when the session name fails. Its timeout is
            // capped: 1000 ms becomes 300 ms, while 200 ms stays 200 ms. The worst case with the
            // defaults is about 1.3 s.
            return TrySend(EffectivePipeName, message, connectTimeoutMs)
                || TrySend(PipeName, message, Math.Min(connectTimeoutMs, LegacyFallbackTimeoutMs));
        }

        private static bool TrySend(string pipeName, string message, int connectTimeoutMs)
        {
            try
            {
                using var client = new NamedPipeClientStream(
                    ".", pipeName, PipeDirection.Out, PipeOptions.None);
                // On expiry, Connect throws TimeoutException, which is logged and turned into
                // false below.
                client.Connect(connectTimeoutMs);

                using var writer = new StreamWriter(client) { AutoFlush = true };
                // The trailing newline ends the message. The server reads exactly one line per
                // connection.
                writer.WriteLine(message);
                return true;
            }
            catch (TimeoutException ex)
            {
                DiagLog.Warn(LogArea, $"기존 인스턴스 연결 타임아웃({connectTimeoutMs}ms) — 파이프 '{pipeName}' 리스너 없음일 가능성: {ex.Message}");
                return false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                               or ObjectDisposedException or InvalidOperationException
                                               or Win32Exception)
            {
                // 기존 인스턴스가 막 죽었거나 리스너가 아직 준비 안 됨 — 무시한다.
                DiagLog.Warn(LogArea, $"기존 인스턴스에 '{message}' 전달 실패 (파이프 {pipeName}): {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 현재 사용자 SID로 제한한 파이프 서버 생성. ACL이 실패하면 로그 남기고 기본 보안으로 폴백.
        /// </summary>
        private NamedPipeServerStream CreateServer()
        {
            try
            {
                var userSid = WindowsIdentity.GetCurrent().User;
                if (userSid != null)
                {
                    var pipeSecurity = new PipeSecurity();
                    // This is the only rule on the descriptor, so only the current user's SID is
                    // granted access.
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        userSid,
                        PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                        PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes |
                        PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes |
                        PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions,
                        AccessControlType.Allow));

                    return NamedPipeServerStreamAcl.Create(
                        EffectivePipeName,
                        PipeDirection.In,
                        NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        inBufferSize: 0,
                        outBufferSize: 0,
                        pipeSecurity);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException or InvalidOperationException or PlatformNotSupportedException)
            {
                DiagLog.Warn(LogArea, $"ACL 지정 실패 — 기본 보안으로 폴백: {ex.Message}");
            }

            // 폴백: ACL 없이 기본 보안
            return new NamedPipeServerStream(
                EffectivePipeName,
                PipeDirection.In,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        /// <summary>
        /// 파이프 수신 시작. 수신한 문자열마다 handler 호출 — handler에서 UI 쓰레드로
        /// 마샬링은 호출자 책임. 이미 시작되어 있으면 no-op.
        /// </summary>
        public void StartListening(Action<string> handler)
        {
            // The mutex must be held first. That way the pipe is served only by the instance that
            // owns the mutex.
            if (!_acquired)
                throw new InvalidOperationException("Mutex를 먼저 획득해야 합니다.");
            // A second call is ignored, even with a different handler. The first handler stays in
            // effect.
            if (_listenerTask != null)
                return;

            // The null check comes after the early return, so a repeat call with null does not
            // throw.
            ArgumentNullException.ThrowIfNull(handler);

            _listenerCts = new CancellationTokenSource();
            // The loop runs on the thread pool. Handlers are invoked off the caller's thread.
            _listenerTask = Task.Run(() => ListenLoopAsync(handler, _listenerCts.Token));
        }

        /// <summary>
        /// 파이프 수신 루프: 클라이언트가 연결할 때마다 메시지를 읽어 handler로 전달한다 — 연결 하나, 메시지 한 줄.
        /// 취소되기 전까진 계속 반복하며 핸들러 예외/파이프 예외는 DiagLog 로 남기고 다음 클라이언트 대기를 방해하지 않는다.
        /// </summary>
        /// <param name="handler">수신한 한 줄의 메시지마다 호출되는 콜백(UI 쓰레드 마샬링은 호출자 책임)</param>
        /// <param name="ct">exit 시점에 cancel</param>
        private async Task ListenLoopAsync(Action<string> handler, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    server = CreateServer();
                    // Cancellation surfaces here as OperationCanceledException, which ends the
                    // loop through the break below.
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    // Only the first line is read. Any further text on the same connection is
                    // discarded when the server is disposed.
                    string? message = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(message))
                    {
                        try
                        {
                            handler(message);
                        }
                        catch (Exception ex)
                        {
                            // 핸들러 예외는 리스너에서 먹는다 — UI 가 깨져도 파이프는 계속.
                            DiagLog.Warn(LogArea, $"핸들러 예외: {ex}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break; // 의도된 종료 경로.
                }
                catch (Exception ex)
                {
                    // 핸들러 외 파이프 예외(서버 생성 실패·연결 읽기 실패 등)를 최상위에서 잡는다.
                    // 로그 후 다음 클라이언트를 기다리며 의도치 않은 리스너 종료를 막는다.
                    DiagLog.Warn(LogArea, "파이프 예외: " + ex.Message);
                    // The 500 ms pause keeps a persistently failing CreateServer from spinning.
                    // Cancelling during the pause still exits.
                    try { await Task.Delay(500, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                finally
                {
                    // Each connection gets its own server instance, which is disposed here even
                    // after errors. A new one is created on the next pass.
                    server?.Dispose();
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                _listenerCts?.Cancel();
            }
            catch (Exception ex)
            {
                DiagLog.Warn(LogArea, $"listener Cancel: {ex}");
            }

            try
            {
                // This waits at most 1000 ms. On timeout it returns false rather than throwing,
                // and disposal continues.
                _listenerTask?.Wait(DefaultConnectTimeoutMs);
            }
            catch (Exception ex)
            {
                DiagLog.Warn(LogArea, $"listener Wait: {ex}");
            }

            _listenerCts?.Dispose();
            // The mutex is disposed last, after the listener has been asked to stop.
            _mutex?.Dispose();
        }
    }
}

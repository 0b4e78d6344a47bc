using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.Platform.Settings;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using File = System.IO.File;

namespace DorraTra.Platform.Audio;

/// <summary>
/// 흐름 안내음. WAV/MP3/WMA/M4A 를 <see cref="MediaPlayer"/> 로 재생한다 — NAudio 같은 외부 라이브러리를
/// 들이지 않아 MSIX/사이닝·설치 없는 배포 경로를 지킨다.
///
/// WPF MediaPlayer 는 반드시 Dispatcher 가 도는 STA 스레드에서 만든다. 설정창은 닫히면 다음에
/// 다시 만들어지는 일이 잦아 대기·알림 창을 띄울 때마다 전용 스레드를 세우면 재생기를 해제하지
/// 못할 때도 있다 — 전용 스레드·Dispatcher·재생기를 프로세스당 하나만 두고 재사용한다.
/// </summary>
public static class FlowSound
{
    /// <summary>재생할 수 있는 형식. 설정창의 파일 선택 필터도 이 목록을 쓴다.</summary>
    public static readonly string[] SupportedExtensions = [".wav", ".mp3", ".wma", ".m4a"];

    /// <summary>
    /// Gate guards only the creation of the thread and dispatcher; _player and the _pending fields
    /// are touched only on the player thread, so they are not locked.
    /// </summary>
    private static readonly object Gate = new();
    private static Thread? _thread;
    private static Dispatcher? _dispatcher;
    private static MediaPlayer? _player;
    /// <summary>
    /// These two fields belong to the most recent PlayFile call, because the single shared player
    /// raises MediaFailed through one handler.
    /// </summary>
    private static Action<string>? _pendingError;
    private static FlowSoundKind? _pendingFallback;

    /// <summary>
    /// 테스트 전용 가로채기. null 이 아니면 실제 소리 대신 (시스템 소리 종류, 파일 경로) 를 받는다.
    /// 운영 경로는 두지 않는다 — 설정을 바꿔도 바이너리 안의 이 값은 null 이라 재생은 바뀌지 않는다.
    /// </summary>
    internal static Action<FlowSoundKind?, string?, double>? TestSink { get; set; }

    /// <summary>테스트 전용: 설정 파일 대신 이 값으로 켜짐을 정한다(null 이면 설정을 읽는다).</summary>
    internal static Func<bool>? EnabledOverride { get; set; }

    /// <summary>소리 켬/끔. 설정에서 켠 때만 울린다(전역 기본값 꺼짐). 설정을 읽지 못하면 켠다 — 신호는 실패하면 없어도 된다.</summary>
    public static bool IsEnabled
    {
        get
        {
            // The delegate is read once into a local so a test clearing it during the call cannot
            // cause a null invocation.
            var over = EnabledOverride;
            if (over is not null)
            {
                return over();
            }
            try
            {
                return SoundFeedbackSettings.IsEnabled();
            }
            catch (Exception ex)
            {
                // 신호가 실패해 없어도 본 기능은 돌아가야 한다 — 설정을 못 읽으면 신호는 켜 둔다.
                DiagLog.Warn("FlowSound", $"설정 읽기 실패: {ex.Message}");
                // A settings read failure turns sound on, even though the default in settings is
                // off.
                return true;
            }
        }
    }

    /// <summary>흐름 안내음을 울린다. 소리가 설정에서 꺼져 있으면 아무 일도 일어나지 않고 false 를 돌려준다.</summary>
    public static bool Play(FlowSoundKind kind)
    {
        if (!IsEnabled)
        {
            return false;
        }
        var sink = TestSink;
        if (sink is not null)
        {
            // Built-in sounds are reported to the test sink with a fixed volume of 1.0 and no
            // path.
            sink(kind, null, 1.0);
            return true;
        }
        return PlaySystem(kind);
    }

    /// <summary>지원하는 형식인지(설정 저장 전 검증).</summary>
    public static bool IsSupportedFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return Array.IndexOf(SupportedExtensions, ext) >= 0;
    }

    /// <summary>지원하는 형식이고 파일이 있는지.</summary>
    public static bool CanPlayFile(string path) => IsSupportedFile(path) && File.Exists(path);

    /// <summary>
    /// 파일을 재생한다. 재생 중이던 것(같은 창에서 다시 울린 신호 포함)은 끊고 처음부터 울린다.
    /// </summary>
    /// <param name="onError">재생 실패 사유(파일 깨짐·삭제). 호출부가 알림 창에 표시한다. 정상 재생이면 불리지 않는다.</param>
    /// <param name="fallbackToSystem">파일을 못 재생할 때 내장 소리로 대신할지 — 설정 화면 시험 재생에서는 끈다(대신 재생이 원인 진단을 가로막는다).</param>
    /// <param name="fallbackKind">대체 소리 종류.</param>
    /// <returns>재생을 시작했으면 true — 설정이 꺼져 있거나 대체 없이 파일을 못 재생하면 false.</returns>
    public static bool PlayFile(string path, double volume = 1.0, Action<string>? onError = null,
        bool fallbackToSystem = true, FlowSoundKind fallbackKind = FlowSoundKind.Info)
    {
        if (!IsEnabled)
        {
            return false;
        }
        // NaN 은 음소거로 조용히 들리므로 상한 경계만이 아니라 값 자체를 정한다.
        volume = double.IsNaN(volume) ? 1.0 : Math.Clamp(volume, 0.0, 1.0);
        // A missing or unsupported file is caught here, before anything is posted to the player
        // thread; a file that exists but is damaged is caught later by MediaFailed.
        if (!CanPlayFile(path))
        {
            if (!fallbackToSystem)
            {
                onError?.Invoke($"파일을 재생할 수 없습니다: {path}");
                return false;
            }
            var sink = TestSink;
            if (sink is not null)
            {
                sink(fallbackKind, null, 1.0);
                return true;
            }
            return PlaySystem(fallbackKind);
        }
        var testSink = TestSink;
        if (testSink is not null)
        {
            testSink(null, path, volume);
            return true;
        }
        // The path is made absolute on the caller's thread, because Uri with UriKind.Absolute
        // rejects relative paths and the current directory could change before the posted work
        // runs.
        var full = Path.GetFullPath(path);
        // True means the work was queued, not that playback started; failures while opening the
        // file reach onError asynchronously.
        return Post(() =>
        {
            var player = EnsurePlayerOnPlayerThread();
            // Stop and Close come first so a signal that is still playing is cut off and the new
            // file starts from the beginning.
            player.Stop();
            player.Close();
            // The error handler and fallback are set before Open so that a MediaFailed raised by
            // this Open sees this call's values.
            _pendingError = onError;
            _pendingFallback = fallbackToSystem ? fallbackKind : null;
            player.Open(new Uri(full, UriKind.Absolute));
            // Volume is set after Open because Close may reset the player state.
            player.Volume = volume;
            player.Play();
        });
    }

    /// <summary>재생 중인 안내음을 끊는다 — 사용자가 소리를 켜거나 끌 때 쓰는 시험 재생을 멈출 때.</summary>
    public static void Stop()
    {
        // If the thread was never created there is nothing to stop; returning here avoids starting
        // a thread just to stop it.
        if (_thread is null)
        {
            return;
        }
        Post(() =>
        {
            _player?.Stop();
            _player?.Close();
        });
    }

    /// <summary>
    /// 파일 길이(초)를 잰다. 설정창 경고용이라 5초(기본값) 안에 못 재면 null 에 만족한다.
    /// </summary>
    public static Task<double?> ProbeDurationAsync(string path, TimeSpan? timeout = null)
    {
        // Continuations run asynchronously so that awaiting code does not resume on the player's
        // Dispatcher thread.
        var tcs = new TaskCompletionSource<double?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!File.Exists(path))
        {
            tcs.TrySetResult(null);
            return tcs.Task;
        }
        var full = Path.GetFullPath(path);
        if (!Post(() =>
        {
            // A separate short-lived player is used so that measuring a file does not interrupt a
            // signal already playing on the shared player.
            var p = new MediaPlayer();
            p.MediaOpened += (_, _) =>
            {
                // Media with no known length, such as a stream, reports 0 rather than null; null
                // means failure or timeout.
                tcs.TrySetResult(p.NaturalDuration.HasTimeSpan ? p.NaturalDuration.TimeSpan.TotalSeconds : 0);
                p.Close();
            };
            p.MediaFailed += (_, _) =>
            {
                tcs.TrySetResult(null);
                p.Close();
            };
            p.Open(new Uri(full, UriKind.Absolute));
        }))
        {
            // If the work could not be posted, complete with null now instead of waiting for the
            // timeout.
            tcs.TrySetResult(null);
        }
        // The timeout always completes the task, so callers are never left waiting; TrySetResult
        // makes a late open or failure harmless.
        _ = Task.Delay(timeout ?? TimeSpan.FromSeconds(5))
            .ContinueWith(_ => tcs.TrySetResult(null), TaskScheduler.Default);
        return tcs.Task;
    }

    private static bool PlaySystem(FlowSoundKind kind)
    {
        try
        {
            System.Media.SystemSound sound = kind switch
            {
                FlowSoundKind.Warning => System.Media.SystemSounds.Exclamation,
                FlowSoundKind.Error => System.Media.SystemSounds.Hand,
                FlowSoundKind.Question => System.Media.SystemSounds.Question,
                FlowSoundKind.Beep => System.Media.SystemSounds.Beep,
                _ => System.Media.SystemSounds.Asterisk,
            };
            sound.Play();
            return true;
        }
        catch (Exception ex)
        {
            // 소리 실패 — 대기·알림과 본 기능은 멈추지 않는다.
            DiagLog.Warn("FlowSound", $"시스템 소리 실패({kind}): {ex.Message}");
            return false;
        }
    }

    /// <summary>재생 스레드에 일을 건다. 만들지 못했으면 false.</summary>
    private static bool Post(Action work)
    {
        try
        {
            var dispatcher = EnsureThread();
            if (dispatcher is null)
            {
                return false;
            }
            // Exceptions thrown inside the work are caught on the player thread; the outer catch
            // covers only creating the thread or queuing the work.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    // 파일 재생은 본 기능과 무관한 보조 신호라 실패해도 다른 기능은 돌아가야 한다.
                    DiagLog.Warn("FlowSound", $"재생 실패: {ex.Message}");
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("FlowSound", $"재생 스레드 오류: {ex.Message}");
            return false;
        }
    }

    private static Dispatcher? EnsureThread()
    {
        lock (Gate)
        {
            // A dispatcher that has begun shutting down is replaced by a new thread instead of
            // being reused.
            if (_dispatcher is not null && !_dispatcher.HasShutdownStarted)
            {
                return _dispatcher;
            }
            Dispatcher? dispatcher;
            Thread thread;
            // The event waits until the thread has published its Dispatcher, so the dispatcher
            // variable is set before it is read after Wait.
            using var ready = new ManualResetEventSlim(false);
            dispatcher = null;
            thread = new Thread(() =>
            {
                dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            })
            {
                // A background thread keeps this always-running Dispatcher loop from holding the
                // process open at exit.
                IsBackground = true,
                Name = "FlowSound",
            };
            // WPF MediaPlayer needs an STA thread, and the apartment state must be set before
            // Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!ready.Wait(TimeSpan.FromSeconds(5)))
            {
                // On timeout nothing is stored, so the next call tries again while the started
                // thread may keep running.
                return null;
            }
            _thread = thread;
            _dispatcher = dispatcher;
            return dispatcher;
        }
    }

    /// <summary>재생기는 만든 스레드(여기 STA 재생 스레드)에서만 다룬다.</summary>
    private static MediaPlayer EnsurePlayerOnPlayerThread()
    {
        // The player is created once, on the first call on this thread, and then reused; its
        // MediaFailed handler is attached only that one time.
        if (_player is not null)
        {
            return _player;
        }
        var p = new MediaPlayer();
        p.MediaFailed += (_, e) =>
        {
            var message = e.ErrorException?.Message ?? "재생 실패";
            DiagLog.Info("FlowSound", $"파일 재생 실패: {message}");
            try
            {
                _pendingError?.Invoke(message);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("FlowSound", $"onError 처리기 예외: {ex.Message}");
            }
            var fallback = _pendingFallback;
            if (fallback is { } kind)
            {
                // The fallback runs after onError, so a failing onError handler does not block the
                // built-in sound.
                PlaySystem(kind);
            }
        };
        _player = p;
        return p;
    }
}

using System;
using System.Threading;

namespace DorraTra.Platform.Hardware;

/// <summary>GPU 사용량·VRAM을 주기적으로 읽어 이벤트로 알린다.<br/>
/// GPU 경량 경로(<see cref="GpuUsageProbe"/>)만 호출한다.</summary>
public sealed class GpuMonitor : IDisposable
{
    private readonly Timer _timer;
    private readonly Lazy<bool> _available;
    private bool _running;

    /// <summary>가장 최근 측정값. 아직 측정 전이거나 GPU PDH 카운터를 쓸 수 없으면 null.</summary>
    public GpuUsage? Latest { get; private set; }

    public event Action<GpuUsage>? Updated;

    /// <summary>이 PC에서 GPU 사용량을 읽을 수 있는지(측정 결과 캐시). UI가 미지원 상태를 보여 줄 때 쓴다.</summary>
    public bool IsAvailable => _available.Value;

    /// <summary>PDH 프로브 예외(경로 없음·권한 등) 경고 출력. 세션 로그(DiagLog)에 남길 때 연결한다.</summary>
    public Action<string>? WarnLogger { get; set; }

    public GpuMonitor()
    {
        // Availability is probed once, on first use, and cached for the life of the monitor; a GPU
        // that becomes readable later is not picked up.
        _available = new Lazy<bool>(() => Query() is not null);
        _timer = new Timer(_ => Poll(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start(TimeSpan interval)
    {
        // Start does nothing on an unavailable machine, so Updated never fires there and Latest
        // stays null.
        if (_running || !IsAvailable)
            return;
        _running = true;
        // A zero due time takes the first sample at once instead of after one interval.
        _timer.Change(TimeSpan.Zero, interval);
    }

    public void Stop()
    {
        _running = false;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>지금 한 번 측정한다(폴링 주기와 무관한 임시 측정용).</summary>
    public GpuUsage? Sample() => Query();

    private void Poll()
    {
        // Guards against a callback already queued on the thread pool when Stop ran.
        if (!_running)
            return;

        var usage = Query();
        // A failed reading keeps the previous Latest rather than clearing it.
        if (usage is null)
            return;

        Latest = usage;
        // Raised on a thread-pool thread; WPF subscribers must marshal to the dispatcher.
        Updated?.Invoke(usage);
    }

    private GpuUsage? Query()
    {
        try
        {
            var snapshot = GpuUsageProbe.GetSnapshot();
            return ToUsage(snapshot, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // PDH 프로브 I/O·API 실패는 값 하나를 비우는 데만 쓴다. 이 보호가 없으면
            // 타이머 스레드에서 예외가 전파돼 앱이 종료된다.
            WarnLogger?.Invoke($"GPU 읽기 실패(무시): {ex.Message}");
            return null;
        }
    }

    /// <summary>프로브 스냅샷을 <see cref="GpuUsage"/>로 변환한다. VRAM 전체를 알 수 없으면 null.</summary>
    public static GpuUsage? ToUsage(GpuSnapshot snapshot, DateTime atUtc)
    {
        if (snapshot.VramUsedBytes is not { } used ||
            snapshot.VramTotalBytes is not { } total ||
            total <= 0)
        {
            return null;
        }

        // A missing GPU percentage is reported as 0, so only VRAM decides whether a usage value
        // exists.
        return new GpuUsage(used, total, snapshot.GpuPercent ?? 0, atUtc);
    }

    public void Dispose() => _timer.Dispose();
}

/*
 * Records microphone audio through winmm waveIn as 16kHz mono 16-bit PCM, rotating eight 100ms
 * native buffers that the device fills in turn. Start opens the device without callbacks,
 * allocates and queues every buffer, starts capture, and only then launches the background Pump
 * thread. Pump polls each header's done flag, copies the bytes into a MemoryStream shared under
 * _lock, updates Level and requeues the buffer. StopAsync raises _stopping, waits for Pump, stops
 * and resets the device to gather partly filled buffers, frees native memory through ReleaseDevice
 * and returns the bytes. Static helpers wrap PCM as WAV and test it for speech energy.
 */
using System.IO;
using System.Runtime.InteropServices;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Audio;

/// <summary>
/// 녹음 — winmm waveIn(16kHz mono 16bit PCM) 을 충을 8개씩 돌려 쌓는다.
/// NAudio 같은 외부 라이브러리를 들이지 않아 MSIX/사이닝·설치 없는 배포 경로를 지킨다.
///
/// 장치는 콜백 없이(CALLBACK_NULL) 열고, 전용 Pump 스레드가 충의 WHDR_DONE 을 짧게 폴링해 거둔다.
/// </summary>
public sealed class MicRecorder : IDisposable
{
    public const int SampleRate = 16000;
    private const int BufferMs = 100;
    private const int BufferCount = 8;
    /// <summary>
    /// 16000 samples per second × 2 bytes × 100ms / 1000 gives 3200 bytes per buffer.
    /// </summary>
    private const int BytesPerBuffer = SampleRate * 2 * BufferMs / 1000;   // 3200

    /// <summary>
    /// Zero means no open device: Start refuses to run while it is nonzero, and ReleaseDevice sets
    /// it back to zero.
    /// </summary>
    private nint _handle;
    /// <summary>
    /// Parallel to _data by index. A zero entry means nothing is allocated there, and the release
    /// and harvest loops rely on that.
    /// </summary>
    private readonly nint[] _headers = new nint[BufferCount];
    private readonly nint[] _data = new nint[BufferCount];
    /// <summary>
    /// Pump writes here while Seconds and StopAsync read it from other threads, so every access
    /// takes _lock.
    /// </summary>
    private readonly MemoryStream _pcm = new();
    private readonly object _lock = new();
    private Thread? _pump;
    /// <summary>
    /// Volatile so the Pump loop sees a stop raised by StopAsync or Dispose on another thread.
    /// </summary>
    private volatile bool _stopping;
    private readonly int _maxBytes;
    private bool _disposed;

    /// <summary>지금까지 녹음한 길이(초).</summary>
    public double Seconds { get { lock (_lock) { return _pcm.Length / 2.0 / SampleRate; } } }

    /// <summary>최대 길이에 걸려 자동으로 멈췄는지 — 호출자가 파일을 버리는 이유가 된다.</summary>
    public bool HitMaxLength { get; private set; }

    /// <summary>방금 레벨(0~1) — UI 가 부른다.</summary>
    public double Level { get; private set; }

    public MicRecorder(TimeSpan maxLength)
    {
        // For example, 60 seconds gives 60 × 16000 × 2 = 1,920,000 bytes. The int.MaxValue / 2 cap
        // keeps the int arithmetic against _pcm.Length in range.
        _maxBytes = (int)Math.Min(int.MaxValue / 2, maxLength.TotalSeconds * SampleRate * 2);
    }

    /// <summary>이 PC 에 마이크가 잡히는지.</summary>
    public static bool HasDevice() => waveInGetNumDevs() > 0;

    /// <summary>녹음을 시작한다. 마이크를 못 잡으면 예외(InvalidOperationException).</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_handle != 0)
        {
            throw new InvalidOperationException("already started");   // 그대로 Pump 스레드 두 개 + 충 리스트 덮어쓰기로 이어진다(버퍼 누수).
        }
        // Describes the same PCM layout that ToWav writes. Block align 2 is one 16-bit mono
        // sample.
        var fmt = new WaveFormatEx
        {
            wFormatTag = 1,                       // WAVE_FORMAT_PCM
            nChannels = 1,
            nSamplesPerSec = SampleRate,
            wBitsPerSample = 16,
            nBlockAlign = 1 * 2,
            nAvgBytesPerSec = SampleRate * 2,
            cbSize = 0,
        };
        // WaveMapper lets the system choose the input device. CallbackNull means the driver sends
        // no notification, which is why Pump has to poll.
        var rc = waveInOpen(out _handle, WaveMapper, ref fmt, 0, 0, CallbackNull);
        if (rc != 0)
        {
            // Clearing the handle lets a later Start try again instead of throwing "already
            // started".
            _handle = 0;
            throw new InvalidOperationException(ErrorText(rc));
        }
        try
        {
            var hdrSize = Marshal.SizeOf<WaveHdr>();
            // If any step throws partway through, ReleaseDevice frees only the slots allocated so
            // far, because it skips zero pointers.
            for (var i = 0; i < BufferCount; i++)
            {
                _data[i] = Marshal.AllocHGlobal(BytesPerBuffer);
                _headers[i] = Marshal.AllocHGlobal(hdrSize);
                var hdr = new WaveHdr { lpData = _data[i], dwBufferLength = BytesPerBuffer };
                Marshal.StructureToPtr(hdr, _headers[i], false);
                Check(waveInPrepareHeader(_handle, _headers[i], hdrSize));
                Check(waveInAddBuffer(_handle, _headers[i], hdrSize));
            }
            Check(waveInStart(_handle));
        }
        catch
        {
            ReleaseDevice();
            throw;
        }
        // The same instance can record again after StopAsync, so the previous take is discarded
        // here.
        lock (_lock)
        {
            _pcm.SetLength(0);
        }
        HitMaxLength = false;
        _stopping = false;
        // The thread starts after the buffers are queued and _stopping is cleared. With the flag
        // still set, the loop would exit at once.
        _pump = new Thread(Pump) { IsBackground = true, Name = "DorraTra.MicRecorder" };
        _pump.Start();
    }

    /// <summary>충을 비우고(WHDR_DONE → 레벨 계산 → 쌓기 → 다시 넣기), 다 찬 충이 없으면 25ms 쉬고 다시 본다.</summary>
    private void Pump()
    {
        var hdrSize = Marshal.SizeOf<WaveHdr>();
        // This managed copy is reused for every buffer and is overwritten up to n bytes each time.
        var buf = new byte[BytesPerBuffer];
        try
        {
            while (!_stopping)
            {
                var any = false;
                for (var i = 0; i < BufferCount; i++)
                {
                    // The header is read again on each pass because the driver updates dwFlags in
                    // native memory.
                    var hdr = Marshal.PtrToStructure<WaveHdr>(_headers[i]);
                    if ((hdr.dwFlags & WhdrDone) == 0)
                    {
                        continue;
                    }
                    any = true;
                    var n = (int)Math.Min(hdr.dwBytesRecorded, BytesPerBuffer);
                    if (n > 0)
                    {
                        Marshal.Copy(_data[i], buf, 0, n);
                        Level = Rms(buf, n);
                        lock (_lock)
                        {
                            // For example, with _maxBytes at 1,920,000 and 1,918,400 bytes stored,
                            // room is 1,600. Only half of a 3200-byte buffer is kept, the length
                            // then reaches the limit, and recording stops.
                            var room = _maxBytes - (int)_pcm.Length;
                            if (room > 0)
                            {
                                _pcm.Write(buf, 0, Math.Min(n, room));
                            }
                            if (_pcm.Length >= _maxBytes)
                            {
                                HitMaxLength = true;
                                _stopping = true;       // 더는 큐에 넣지 않는다
                            }
                        }
                    }
                    // Clearing the done flag and byte count before requeueing keeps the next poll
                    // from collecting the same data twice.
                    hdr.dwFlags &= ~WhdrDone;
                    hdr.dwBytesRecorded = 0;
                    Marshal.StructureToPtr(hdr, _headers[i], false);
                    if (_stopping)       // StructureToPtr 뒤에 다시 확인한다 — 사용자 중지와 겹치면 다시 넣지 않는다
                    {
                        break;
                    }
                    var rcAdd = waveInAddBuffer(_handle, _headers[i], hdrSize);
                    if (rcAdd != 0)   // 충이 안 되돌아오면 녹음이 조용히 중단된다. 중단을 알린다.
                    {
                        DiagLog.Warn("Speech", $"waveInAddBuffer 실패: {ErrorText(rcAdd)}");
                        _stopping = true;
                        break;
                    }
                }
                if (!any)
                {
                    // At 25ms the wait is a quarter of one 100ms buffer, so a filled buffer is
                    // picked up long before all eight are used.
                    Thread.Sleep(25);   // 다 찬 충이 없으면 잠깐 기다린다
                }
            }
        }
        catch (Exception e)
        {
            // An exception ends the thread without requeueing, but the bytes already in _pcm
            // remain for StopAsync.
            DiagLog.Warn("Speech", $"녹음 거두기 예외: {e.Message}");
        }
    }

    /// <summary>멈추고(waveInStop 이 쌓인 충을 돌려주고) 지금까지 모은 PCM 을 돌려준다.</summary>
    public async Task<byte[]> StopAsync()
    {
        _stopping = true;
        var pump = _pump;
        if (pump is not null)
        {
            // The join runs on the thread pool so the caller is not blocked, and it gives up after
            // 2 seconds.
            await Task.Run(() => pump.Join(2000)).ConfigureAwait(false);
        }
        if (_handle != 0)
        {
            // waveInStop 이 큐에 남은 충을 전부 돌려준다 — 그래서 앞 100ms 조각이나 뒤쪽 충이 유실되지 않는다
            waveInStop(_handle);
            waveInReset(_handle);
            // 여기까지 덜 거둔 충을 거둔다
            for (var i = 0; i < BufferCount; i++)
            {
                // Skips slots already freed by an earlier ReleaseDevice.
                if (_headers[i] == 0)
                {
                    continue;
                }
                var hdr = Marshal.PtrToStructure<WaveHdr>(_headers[i]);
                // Partly filled buffers returned by the device add their recorded bytes, under the
                // same _maxBytes room limit as Pump.
                var n = (int)Math.Min(hdr.dwBytesRecorded, BytesPerBuffer);
                if (n > 0)
                {
                    var tail = new byte[n];
                    Marshal.Copy(_data[i], tail, 0, n);
                    lock (_lock)
                    {
                        var room = _maxBytes - (int)_pcm.Length;
                        if (room > 0)
                        {
                            _pcm.Write(tail, 0, Math.Min(n, room));
                        }
                    }
                }
            }
        }
        // Also frees the native buffers, so this instance can call Start again afterwards.
        ReleaseDevice();
        lock (_lock)
        {
            return _pcm.ToArray();
        }
    }

    /// <summary>
    /// Works after a partial Start failure and does nothing on a second call, because it checks the
    /// handle and each pointer for zero and zeroes them after freeing.
    /// </summary>
    private void ReleaseDevice()
    {
        if (_handle != 0)
        {
            var hdrSize = Marshal.SizeOf<WaveHdr>();
            // The reset comes before unprepare so the driver gives back every queued buffer first.
            waveInReset(_handle);
            for (var i = 0; i < BufferCount; i++)
            {
                if (_headers[i] != 0)
                {
                    waveInUnprepareHeader(_handle, _headers[i], hdrSize);
                }
            }
            waveInClose(_handle);
            _handle = 0;
        }
        for (var i = 0; i < BufferCount; i++)
        {
            if (_headers[i] != 0)
            {
                Marshal.FreeHGlobal(_headers[i]);
                _headers[i] = 0;
            }
            if (_data[i] != 0)
            {
                Marshal.FreeHGlobal(_data[i]);
                _data[i] = 0;
            }
        }
    }

    /// <summary>
    /// Stops capture and frees native memory without returning any recorded data.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _stopping = true;
        _pump?.Join(2000);
        ReleaseDevice();
        _pcm.Dispose();
    }

    /// <summary>표본을 double 로 올려 제곱해 오버플로를 막는다.</summary>
    private static double Rms(byte[] buf, int n)
    {
        // For example, a full 3200-byte buffer holds 1600 samples.
        var samples = n / 2;
        if (samples == 0)
        {
            return 0;
        }
        double sum = 0;
        for (var i = 0; i + 1 < n; i += 2)
        {
            // Joins two little-endian bytes into a signed sample.
            var s = (short)(buf[i] | (buf[i + 1] << 8));
            sum += (double)s * s;
        }
        // 사람 말소리는 RMS 가 작게 잡혀 눈금끼리 차이가 작다 — 4배 키워 0~1 범위 안에 둔다.
        return Math.Min(1.0, Math.Sqrt(sum / samples) / 32768.0 * 4);
    }

    /// <summary>16bit mono PCM → WAV(44바이트 헤더). 16kHz 라 1시간이 약 115MB 다.</summary>
    public static byte[] ToWav(byte[] pcm, int sampleRate = SampleRate)
    {
        // The 44 reserved bytes are the RIFF header, the 16-byte fmt chunk and the data chunk
        // header.
        using var ms = new MemoryStream(44 + pcm.Length);
        using var bw = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size excludes the 8 bytes of the tag and the size field itself: 44 − 8 = 36,
        // plus the data length.
        bw.Write(36 + pcm.Length);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
        bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
        // A fmt chunk of 16 bytes is the plain PCM form, with no extension.
        bw.Write(16);
        bw.Write((short)1);          // PCM
        bw.Write((short)1);          // mono
        bw.Write(sampleRate);
        bw.Write(sampleRate * 2);    // byte rate
        bw.Write((short)2);          // block align
        bw.Write((short)16);         // bits
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(pcm.Length);
        bw.Write(pcm);
        return ms.ToArray();
    }

    /// <summary>
    /// PCM 에 말소리 수준의 소리가 실제로 들어 있는지.
    ///
    /// 마이크 장치는 잡히는데 소리가 하나도 안 들어오는 경우(권한이 막혔거나 음소거)를 가려낸다 —
    /// 100ms 구간 가운데 하나라도 RMS 가 문턱을 넘으면 소리가 있다고 본다.
    /// </summary>
    public static bool HasSpeechEnergy(byte[] pcm, double threshold = 0.004)
    {
        var samples = pcm.Length / 2;
        // Shorter input is treated as silent, whatever its level.
        if (samples < SampleRate / 4)   // 0.25초(4000표본) 미만은 판단하지 않는다
        {
            return false;
        }
        const int window = 1600;         // 100ms(16kHz)
        // Only whole windows are measured. For example, with 4500 samples two windows are checked,
        // and samples 3200–4499 are ignored.
        for (var start = 0; start + window <= samples; start += window)
        {
            double sum = 0;
            for (var i = start; i < start + window; i++)
            {
                var s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                sum += (double)s * s;
            }
            // The default threshold 0.004 matches an RMS of about 131 on the 32768 scale.
            var rms = Math.Sqrt(sum / window) / 32768.0;
            if (rms >= threshold)
            {
                return true;
            }
        }
        return false;
    }

    private static void Check(int rc)
    {
        if (rc != 0)
        {
            throw new InvalidOperationException(ErrorText(rc));
        }
    }

    private static string ErrorText(int rc)
    {
        var buf = new char[256];
        if (waveInGetErrorText(rc, buf, buf.Length) != 0)
        {
            return $"MMSYSERR {rc}";
        }
        // An empty or unterminated text falls back to the numeric form.
        var idx = Array.IndexOf(buf, '\0');
        return idx > 0 ? new string(buf, 0, idx) : $"MMSYSERR {rc}";
    }

    // ---------- winmm P/Invoke ----------

    private const int WaveMapper = -1;
    private const int CallbackNull = 0;
    /// <summary>
    /// Bit that the driver sets in dwFlags when it has finished with a buffer. Pump and StopAsync
    /// test this bit to find filled buffers.
    /// </summary>
    private const uint WhdrDone = 0x00000001;

    [DllImport("winmm.dll")]
    private static extern int waveInGetNumDevs();

    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out nint hWaveIn, int uDeviceID, ref WaveFormatEx lpFormat,
        nint dwCallback, nint dwInstance, int dwFlags);

    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(nint hWaveIn, nint lpWaveHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(nint hWaveIn, nint lpWaveHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(nint hWaveIn, nint lpWaveHdr, int uSize);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(nint hWaveIn);

    [DllImport("winmm.dll")]
    private static extern int waveInStop(nint hWaveIn);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(nint hWaveIn);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(nint hWaveIn);

    [DllImport("winmm.dll", EntryPoint = "waveInGetErrorTextW", CharSet = CharSet.Unicode)]
    private static extern int waveInGetErrorText(int mmrError, [Out] char[] pszText, int cchText);

    /// <summary>
    /// Pack = 2 keeps the fields on two-byte boundaries, with no wider padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    /// <summary>
    /// Pump and StopAsync copy this between native memory and managed code through PtrToStructure
    /// and StructureToPtr. The nint fields follow pointer width.
    /// </summary>
    private struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }
}

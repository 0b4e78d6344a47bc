using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DorraTra.Core.Logging;

namespace DorraTra.Platform.Hardware;

/// <summary>GPU(3D) 사용률과 전용 VRAM 사용량을 WMI 없이 읽는다.<br/>
/// <c>pdh.dll</c>·<c>dxgi.dll</c>만 직접 호출한다. 반환값은 부분적으로 유효할 수 있다:
/// GPU %와 VRAM 사용량은 서로 다른 PDH 카운터다.</summary>
public static partial class GpuUsageProbe
{
    private static readonly object _gate = new();

    // ── PDH 쿼리는 매 폴링마다 열고 닫지 않고 유지한다 ──
    private static nint _query;
    private static nint _engineCounter;
    private static nint _vramCounter;

    /// <summary>이 쿼리로 첫 측정(델타 기준 채우기)을 마쳤는지. 두 번째 측정부터 값을 낸다.</summary>
    private static bool _primed;

    private static GpuSnapshot _last;

    /// <summary>마지막 측정 시각. <see cref="MinSampleMs"/> 안에 다시 묻으면 직전 값을 돌려준다.</summary>
    private static long _lastTick = long.MinValue;
    private static long _queryOpenedTick;
    private static long _unavailableUntilTick;
    private const int UnavailableRetryMs = 600_000;

    // ── 어댑터 LUID별 전용 VRAM(바이트) 캐시 ──
    private static Dictionary<string, long>? _dedicatedByLuid;
    private static long _dedicatedReadTick;
    private const int DedicatedRefreshMs = 600_000;

    private const int MinSampleMs = 1000;

    /// <summary>이 주기마다 PDH 쿼리를 닫고 새로 연다(VRAM 카운터가 멈춘 증상을 피하려 핸들을 주기적으로 재생성한다).</summary>
    private const int ReopenMs = 300_000;

    public static int? GetGpuPercent() => GetSnapshot().GpuPercent;

    public static GpuSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            // After a failed open the probe stays silent for ten minutes (600_000 ms) instead of
            // retrying PDH every poll.
            if (_unavailableUntilTick != 0)
            {
                if (now < _unavailableUntilTick)
                    return default;
                _unavailableUntilTick = 0;
            }

            // 1초보다 촘촘히 묻는 호출자가 있으면 직전 값을 그대로 돌려준다.
            if (_lastTick != long.MinValue && now - _lastTick < MinSampleMs)
                return _last;
            // The tick is taken before collecting, so a failed collection also starts the
            // one-second hold.
            _lastTick = now;

            try
            {
                var reopened = false;
                if (_query != nint.Zero && now - _queryOpenedTick > ReopenMs)
                {
                    // Closing also clears _primed, so the next collection after a reopen only
                    // re-establishes the baseline.
                    CloseQuery();
                    reopened = true;
                }

                if (_query == nint.Zero && !OpenQuery(now))
                    return _last = default;

                var collect = PdhCollectQueryData(_query);
                if (collect != 0)
                {
                    Trace($"PdhCollectQueryData 0x{collect:X8}");
                    return _last = default;
                }

                // Must be cleared before both reads, since ReadArray sets it for either counter.
                _transientInvalid = false;
                var (vramUsed, vramTotal) = ReadVram(now);

                // Utilization is a rate counter and needs two collections; the first read after
                // opening would yield no valid value.
                if (!_primed)
                {
                    // 첫 수집까지는 기준만 잡고 값은 비운다. 주기적으로 쿼리를 다시 연 직후에는
                    // 마지막 성공값을 임시로 보여 준다.
                    _primed = true;
                    // Only a periodic reopen carries the last GPU percentage over; a first open
                    // leaves it null.
                    var hold = reopened ? _last.GpuPercent : null;
                    return _last = new GpuSnapshot(hold, vramUsed, vramTotal);
                }

                var gpu = ReadMaxEngine();

                // 데이터 무효 상태는 일시적으로 일어나는 정상 상태라 예외 없이 처리하고,
                // 연속 세 번째에 한 번만 흔적을 남긴다.
                if (_transientInvalid)
                {
                    _invalidStreak++;
                    // A streak of 1 or 2 reuses the last values; from the third on the raw,
                    // possibly null values are returned, and the trace is written once at exactly
                    // 3.
                    if (_invalidStreak <= 2)
                    {
                        // 일시 무효 두 틱까지만 직전 값을 잇는다 — 계속되면 값을 비운다.
                        gpu ??= _last.GpuPercent;
                        if (vramUsed is null)
                        {
                            vramUsed = _last.VramUsedBytes;
                            vramTotal = _last.VramTotalBytes;
                        }
                    }
                    else if (_invalidStreak == 3)
                    {
                        Trace("PDH 데이터 무효가 계속됨(0xC0000BBA) — GPU 값을 비운다");
                    }
                }
                else
                {
                    _invalidStreak = 0;
                }

                return _last = new GpuSnapshot(gpu, vramUsed, vramTotal);
            }
            catch (Exception ex)
            {
                Trace("GetSnapshot: " + ex.Message);
                // Any failure resets the cached snapshot so later throttled calls do not repeat
                // stale values.
                return _last = default;
            }
        }
    }

    private static bool OpenQuery(long now)
    {
        // Status 0 means success; any other value marks PDH as unavailable for the retry window.
        var status = PdhOpenQueryW(null, nint.Zero, out _query);
        if (status != 0)
        {
            Trace($"PdhOpenQuery 0x{status:X8}");
            _query = nint.Zero;
            _unavailableUntilTick = now + UnavailableRetryMs;
            return false;
        }

        status = PdhAddEnglishCounterW(_query, @"\GPU Engine(*)\Utilization Percentage", nint.Zero, out _engineCounter);
        if (status != 0)
        {
            Trace($"GPU Engine 카운터 없음 0x{status:X8} — {UnavailableRetryMs / 60000}분 뒤 다시 시도");
            // Without the engine counter the query is useless, so it is closed rather than kept
            // for VRAM alone.
            CloseQuery();
            _unavailableUntilTick = now + UnavailableRetryMs;
            return false;
        }

        // VRAM 카운터는 구형 드라이버에 없을 수 있으므로 실패해도 GPU %는 계속 낸다.
        status = PdhAddEnglishCounterW(_query, @"\GPU Adapter Memory(*)\Dedicated Usage", nint.Zero, out _vramCounter);
        if (status != 0)
        {
            Trace($"GPU Adapter Memory 카운터 없음 0x{status:X8} — VRAM 은 표시하지 않는다");
            _vramCounter = nint.Zero;
        }

        _queryOpenedTick = now;
        // A new query has no baseline yet, so the next successful collection only primes.
        _primed = false;
        return true;
    }

    private static void CloseQuery()
    {
        if (_query != nint.Zero)
        {
            var status = PdhCloseQuery(_query);
            if (status != 0)
                Trace($"PdhCloseQuery 0x{status:X8}");
        }

        _query = nint.Zero;
        _engineCounter = nint.Zero;
        _vramCounter = nint.Zero;
        // Handles are zeroed even if PdhCloseQuery fails, so a closed handle is never reused.
        _primed = false;
    }

    /// <summary>지금 가장 바쁜 어뎁터 LUID의 엔진 사용률 합계. 카운터를 읽지 못하면 null.</summary>
    private static int? ReadMaxEngine()
    {
        var items = ReadArray(_engineCounter);
        if (items is null)
            return null;

        // 항목 이름: pid_1234_luid_0x..._phys_0_engtype_3D. 어뎁터가 여럿이면 가장 바쁜 하나만 쓴다.
        var byLuid = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (name, value) in items)
        {
            var at = name.IndexOf("luid_", StringComparison.Ordinal);
            // Instances are grouped by the text from "luid_" onward, so all processes on one
            // adapter and engine sum together; names without it form their own group.
            var key = at >= 0 ? name[at..] : name;
            byLuid[key] = byLuid.TryGetValue(key, out var prev) ? prev + value : value;
        }

        // Starting at 0 means an empty item list reports 0%, not null.
        var worst = 0d;
        foreach (var value in byLuid.Values)
            if (value > worst)
                worst = value;

        // 3D 외에 copy·video·compute 엔진이 따로 있으면 합계가 100을 넘을 수 있어 상한을 둔다.
        return Math.Clamp((int)Math.Round(worst), 0, 100);
    }

    /// <summary>전용 VRAM 사용량과 전체 용량. 카운터가 없거나 값을 읽지 못하면 둘 다 null.</summary>
    private static (long? Used, long? Total) ReadVram(long now)
    {
        if (_vramCounter == nint.Zero)
            return (null, null);

        if (_dedicatedByLuid is null)
        {
            // The LUID table is cached and rebuilt only when set back to null by the refresh paths
            // below.
            _dedicatedByLuid = ReadDedicatedByLuid();
            _dedicatedReadTick = now;
        }

        // 전용 VRAM 가장 큰 어뎁터 — 통합 그래픽(작은 값)이 따로 있어도 본체를 고른다.
        string? luid = null;
        var total = 0L;
        foreach (var (name, value) in _dedicatedByLuid)
        {
            // Strict comparison keeps the first adapter on ties and ignores adapters reporting 0
            // bytes.
            if (value <= total)
                continue;
            total = value;
            luid = name;
        }

        if (luid is null)
        {
            // 전용 메모리를 가진 어뎁터가 없다. DedicatedRefreshMs가 지나면 다시 읽는다.
            if (now - _dedicatedReadTick > DedicatedRefreshMs)
                _dedicatedByLuid = null;
            return (null, null);
        }

        // 전용 VRAM이 512MB 미만인 GPU는 iGPU라 표시하지 않는다(통합 그래픽은 시스템 RAM을 공유한다).
        if (total < MinDedicatedBytes)
            return (null, null);

        var items = ReadArray(_vramCounter);
        if (items is null)
            return (null, null);

        double used = 0;
        var found = false;
        foreach (var (name, value) in items)
        {
            // Prefix match against the chosen adapter key; VRAM instances for that adapter are
            // summed.
            if (!name.StartsWith(luid, StringComparison.OrdinalIgnoreCase))
                continue;
            used += value;
            found = true;
        }

        // 항목은 오는데 이 LUID가 없다(어뎁터 교체·핫플러그)면 LUID 사전을 다시 읽는다.
        if (!found && items.Count > 0 && now - _dedicatedReadTick > 60_000)
            _dedicatedByLuid = null;
        if (!found)
            return (null, null);

        return ((long)used, total);
    }

    private static List<(string Name, double Value)>? ReadArray(nint counter)
    {
        uint bufferSize = 0;
        uint itemCount = 0;
        // The first call passes no buffer to learn the required size; PDH_MORE_DATA is the
        // expected answer.
        var status = PdhGetFormattedCounterArrayW(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref bufferSize, ref itemCount, nint.Zero);
        if (status != PDH_MORE_DATA)
        {
            // Success with zero items means no instances right now and yields an empty list, not a
            // failure.
            if (itemCount != 0 || status != 0)
                return null;
            return [];
        }

        // Size from PDH already includes the instance name strings that szName points into, so the
        // whole block is freed together.
        var buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            status = PdhGetFormattedCounterArrayW(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref bufferSize, ref itemCount, buffer);
            if (status != 0)
            {
                if (status == PDH_CSTATUS_INVALID_DATA)
                {
                    // 일시적인 무효 상태 — 예외로 틱을 깨트리지 않는다.
                    _transientInvalid = true;
                    return null;
                }

                Trace($"PdhGetFormattedCounterArray 0x{status:X8}");
                return null;
            }

            var list = new List<(string Name, double Value)>((int)itemCount);
            var itemSize = Marshal.SizeOf<PDH_FMT_COUNTERVALUE_ITEM>();
            for (var i = 0; i < itemCount; i++)
            {
                var item = Marshal.PtrToStructure<PDH_FMT_COUNTERVALUE_ITEM>(buffer + (i * itemSize));
                // Items with any other per-instance status are skipped instead of failing the
                // whole array.
                if (item.CStatus != PDH_CSTATUS_VALID_DATA && item.CStatus != PDH_CSTATUS_NEW_DATA)
                    continue;

                var name = Marshal.PtrToStringUni(item.szName);
                if (name is not null)
                    list.Add((name, item.Value));
            }

            return list;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static void Trace(string msg) => DiagLog.Info(nameof(GpuUsageProbe), msg ?? "");

    // ── native ─────────────────────────────────────────────────────────────

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out nint factory);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bufferSize, ref uint itemCount, nint buffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);

    /// <summary>PDH_MORE_DATA(0x800007D2).</summary>
    private const uint PDH_MORE_DATA = 0x800007D2;
    private const uint PDH_CSTATUS_VALID_DATA = 0x0;
    private const uint PDH_CSTATUS_NEW_DATA = 0x1;

    /// <summary>PDH_CSTATUS_INVALID_DATA(0xC0000BBA) — 유효한 값을 돌려주지 않음. 일시적인 상태로 다룬다.</summary>
    private const uint PDH_CSTATUS_INVALID_DATA = 0xC0000BBA;

    private static bool _transientInvalid;
    private static int _invalidStreak;

    private const uint PDH_FMT_DOUBLE = 0x00000200;
    private const uint PDH_FMT_NOCAP100 = 0x00008000;

    // ── DXGI VRAM ──

    private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;

    /// <summary>통합 그래픽(iGPU)은 전용 VRAM이 작거나 없다. 이 값보다 작으면 표시하지 않는다.</summary>
    private const long MinDedicatedBytes = 512L << 20;

    /// <summary>DXGI_ADAPTER_DESC1(dxgi.h). Description은 wchar_t[128]이다.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct DXGI_ADAPTER_DESC1
    {
        public fixed char Description[128];
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    /// <summary>
    /// Sequential layout by default; the double is 8-byte aligned as in the native union.
    /// </summary>
    private struct PDH_FMT_COUNTERVALUE_ITEM
    {
        public nint szName;
        public uint CStatus;
        public double Value;
    }
}

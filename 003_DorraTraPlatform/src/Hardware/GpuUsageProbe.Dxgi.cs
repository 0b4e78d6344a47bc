/*
 * Collects dedicated VRAM for each hardware adapter by calling DXGI COM methods straight through
 * their vtable slots. It creates a factory, enumerates adapters by index until the call fails,
 * reads each adapter's GetDesc1 and skips software adapters. Each adapter and the factory are
 * released in finally blocks. A missing DLL, a missing entry point or a COM error is traced, and
 * the entries gathered so far are returned.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace DorraTra.Platform.Hardware;

public static partial class GpuUsageProbe
{
    /// <summary>IID_IDXGIFactory1.</summary>
    private static readonly Guid IidDxgiFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>
    /// 어뎁터마다 전용 VRAM 바이트(DXGI). 키는 PDH 인스턴스 이름의 앞부분과 같은 "luid_0x{High:X8}_0x{Low:X8}".
    /// 소프트웨어 어뎁터(WARP)는 뺀다. DXGI 를 쓸 수 없으면 빈 사전.
    /// </summary>
    private static unsafe Dictionary<string, long> ReadDedicatedByLuid()
    {
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // A readonly static field cannot be passed by ref, so the call gets a local copy.
        var iid = IidDxgiFactory1;
        try
        {
            // A negative HRESULT means failure.
            if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory == nint.Zero)
                return result;
            try
            {
                // IDXGIFactory1 vtable: IUnknown(3) + IDXGIObject(4) + IDXGIFactory(5) → EnumAdapters1 = 12.
                var enumAdapters1 = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)(*(nint**)factory)[12];
                for (uint i = 0; ; i++)
                {
                    nint adapter;
                    if (enumAdapters1(factory, i, &adapter) < 0 || adapter == nint.Zero)
                        break; // DXGI_ERROR_NOT_FOUND — 더 없음
                    try
                    {
                        // IDXGIAdapter1 vtable: IUnknown(3) + IDXGIObject(4) + IDXGIAdapter(3) → GetDesc1 = 10.
                        var getDesc1 = (delegate* unmanaged[Stdcall]<nint, DXGI_ADAPTER_DESC1*, int>)(*(nint**)adapter)[10];
                        DXGI_ADAPTER_DESC1 desc;
                        // A failed GetDesc1 also skips the adapter, and continue still runs the
                        // finally that releases it.
                        if (getDesc1(adapter, &desc) < 0 || (desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0)
                            continue;
                        // Example: a high part of 0 and a low part of 0xD2A4 give the key
                        // luid_0x00000000_0x0000D2A4.
                        var key = string.Create(CultureInfo.InvariantCulture, $"luid_0x{(uint)desc.LuidHigh:X8}_0x{desc.LuidLow:X8}");
                        // A repeated LUID overwrites the earlier entry.
                        result[key] = (long)desc.DedicatedVideoMemory;
                    }
                    finally
                    {
                        Release(adapter);
                    }
                }
            }
            finally
            {
                Release(factory);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            Trace("DXGI 어뎁터 목록 실패: " + ex.Message);
        }
        // The dictionary is empty when the factory could not be created.
        return result;
    }

    /// <summary>IUnknown::Release(vtable 2).</summary>
    private static unsafe void Release(nint unknown)
        => ((delegate* unmanaged[Stdcall]<nint, uint>)(*(nint**)unknown)[2])(unknown);
}

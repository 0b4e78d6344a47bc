using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

using DorraTra.Core.Logging;

namespace DorraTra.Platform.Hotkey;

/// <summary>창에 부착된 WndProc 훅으로 WM_HOTKEY(0x0312)만 받아 콜백을 호출한다.<br/>
/// 폴링 없이 Win32 메시지만 받으므로 항상 CPU 0%에 가깝다.</summary>
public sealed class GlobalHotkeyManager : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WM_HOTKEY = 0x0312;

    /// <summary>RegisterHotKey id 발급 시작값. 앱 내 다른 hotkey id(확장 API 등)와의 충돌을 방지한다.</summary>
    private const int HotkeyIdBase = 9000;

    private readonly System.Windows.Window _owner;
    private HwndSource? _source;
    private readonly ConcurrentDictionary<int, Action> _callbacks = new();
    private int _nextId = HotkeyIdBase;
    private bool _disposed;

    public GlobalHotkeyManager(System.Windows.Window owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>창 핸들을 확보하고 메시지 훅을 단다. SourceInitialized 이후 호출해야 한다.</summary>
    public void Hook()
    {
        if (_source is not null || _disposed)
            return;

        var hwnd = new WindowInteropHelper(_owner).Handle;
        if (hwnd == IntPtr.Zero)
            throw new InvalidOperationException("창 HWND가 아직 준비되지 않았습니다. Loaded 이후 Hook을 호출하세요.");

        // FromHwnd returns null when the handle has no WPF source; the hook is then skipped,
        // _source stays null and Register keeps throwing until Hook succeeds.
        _source = HwndSource.FromHwnd(hwnd);
        _source?.AddHook(WndProc);
    }

    /// <summary>RegisterHotKey 실패 시 GetLastWin32Error 원인 코드를 담은 예외 대신 -1 반환(호출부 호환 유지).</summary>
    public int Register(HotkeyConfig config, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        if (_disposed)
            return -1;
        if (_source is null)
            throw new InvalidOperationException("Hook()을 먼저 호출하세요.");

        var hwnd = new WindowInteropHelper(_owner).Handle;
        // Ids come from an interlocked counter and are never reused, so the first registration
        // gets 9000; a failed registration still uses up its id.
        var id = Interlocked.Increment(ref _nextId) - 1;

        // MOD_NOREPEAT = 0x4000 : 키를 누른 채 유지해도 WM_HOTKEY가 반복 발생하지 않는다.
        var modifiers = (uint)config.Modifiers | 0x4000u;
        if (!RegisterHotKey(hwnd, id, modifiers, config.VirtualKey))
        {
            var win32 = Marshal.GetLastWin32Error();
            // Set on every call, so it only describes the most recent Register; concurrent callers
            // can overwrite each other's code.
            LastRegisterErrorCode = win32;
            DiagLog.Warn(
                nameof(GlobalHotkeyManager),
                $"RegisterHotKey 실패 (Win32 {win32}) — id={id} mod={modifiers} vk={config.VirtualKey}");
            return -1;
        }

        LastRegisterErrorCode = 0;
        // The callback is stored only after the OS accepts the hotkey, so WndProc never fires for
        // an id that failed to register.
        _callbacks[id] = callback;
        return id;
    }

    /// <summary>직전 Register 호출이 실패했다면 그 Win32 오류 코드, 성공했다면 0이다.</summary>
    public int LastRegisterErrorCode { get; private set; }

    public void Unregister(int id)
    {
        if (id < 0 || _disposed)
            return;

        var hwnd = new WindowInteropHelper(_owner).Handle;
        if (!UnregisterHotKey(hwnd, id))
        {
            var win32 = Marshal.GetLastWin32Error();
            DiagLog.Warn(nameof(GlobalHotkeyManager), $"UnregisterHotKey 실패 (Win32 {win32}) — id={id}");
        }

        // The callback is dropped even if UnregisterHotKey failed, so a hotkey that stays
        // registered with the OS no longer runs anything.
        _callbacks.TryRemove(id, out _);
    }

    public void UnregisterAll()
    {
        if (_disposed)
            return;

        var hwnd = new WindowInteropHelper(_owner).Handle;
        // Keys are copied to a list first so the loop does not depend on the live dictionary while
        // it is being emptied.
        foreach (var id in _callbacks.Keys.ToList())
        {
            if (!UnregisterHotKey(hwnd, id))
            {
                var win32 = Marshal.GetLastWin32Error();
                // 종료 과정의 일괄 해제는 창·핸들이 이미 정리됐으면 실패해도 무해한 종료 노이즈라 Info로 남긴다.
                DiagLog.Info(nameof(GlobalHotkeyManager) + ".UnregisterAll", $"Win32 {win32} — id={id}");
            }
        }
        _callbacks.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_HOTKEY)
            return IntPtr.Zero;

        // wParam carries the id passed to RegisterHotKey; ids this manager did not issue are left
        // unhandled for other hooks.
        if (_callbacks.TryGetValue(wParam.ToInt32(), out var callback))
        {
            try
            {
                // Callback exceptions are logged and swallowed so that one faulty action cannot
                // break the window's message loop.
                callback();
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(GlobalHotkeyManager), $"콜백 예외: {ex}");
            }

            handled = true;
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // UnregisterAll must run before _disposed is set, because it returns at once on a disposed
        // manager.
        UnregisterAll();
        _disposed = true;
        _source?.RemoveHook(WndProc);
        _source = null;
    }
}

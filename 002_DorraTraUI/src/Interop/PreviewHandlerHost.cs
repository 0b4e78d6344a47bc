using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Interop;

/// <summary>
/// Shows a file through the shell's preview handler (IPreviewHandler) inside a child window.
/// The handler lives on its own STA thread, so a slow handler never blocks the UI: OpenAsync
/// completes when the handler has drawn, Close only asks it to unload, and CloseAndWait waits
/// for that, for callers that need the handler's file handle gone.
/// </summary>
public sealed class PreviewHandlerHost : HwndHost
{
    /// <summary>The shellex key under which a file type names its preview handler; it is also IPreviewHandler's IID.</summary>
    private const string PreviewHandlerKey = "{8895b1c6-b41f-4c1c-a562-0d564250836f}";

    /// <summary>Handler per extension, null when the type has none; the registry answers by type, not by file.</summary>
    private static readonly ConcurrentDictionary<string, Guid?> Handlers = new(StringComparer.OrdinalIgnoreCase);

    private IntPtr _hwnd;
    private Dispatcher? _worker;
    private Color? _background;
    private Color? _text;

    // Touched only on the worker thread.
    private object? _handler;
    private object? _initSource;

    /// <summary>Raised by every Open and Close, so a queued open that was overtaken does nothing.</summary>
    private int _generation;

    /// <summary>The preview handler registered for <paramref name="extension"/> (".pdf"), or null.</summary>
    public static Guid? FindHandler(string extension)
    {
        if (string.IsNullOrEmpty(extension)) return null;
        return Handlers.GetOrAdd(extension, ext =>
        {
            uint size = 64;
            var buffer = new StringBuilder((int)size);
            int hr = AssocQueryString(ASSOCF_INIT_DEFAULTTOSTAR, ASSOCSTR_SHELLEXTENSION, ext, PreviewHandlerKey, buffer, ref size);
            return hr == 0 && Guid.TryParse(buffer.ToString(), out var clsid) ? clsid : null;
        });
    }

    /// <summary>The colours the handler should draw with (handlers that support IPreviewHandlerVisuals); used from the next open on.</summary>
    public void SetColors(Color background, Color text)
    {
        _background = background;
        _text = text;
    }

    /// <summary>Opens <paramref name="path"/> with the handler <paramref name="clsid"/>; false when the handler cannot be created or refuses the file.</summary>
    public Task<bool> OpenAsync(string path, Guid clsid, CancellationToken ct)
    {
        int generation = Interlocked.Increment(ref _generation);
        var hwnd = _hwnd;
        if (hwnd == IntPtr.Zero || ct.IsCancellationRequested) return Task.FromResult(false);
        GetClientRect(hwnd, out var rect);
        var background = _background;
        var text = _text;
        return Worker.InvokeAsync(() =>
        {
            UnloadOnWorker();
            if (ct.IsCancellationRequested || generation != Volatile.Read(ref _generation)) return false;
            return LoadOnWorker(path, clsid, hwnd, rect, background, text);
        }).Task;
    }

    /// <summary>Asks the handler to unload, without waiting.</summary>
    public void Close()
    {
        Interlocked.Increment(ref _generation);
        _worker?.BeginInvoke(UnloadOnWorker);
    }

    /// <summary>Unloads the handler and waits up to <paramref name="timeout"/> for it, so its file is free again.</summary>
    public void CloseAndWait(TimeSpan timeout)
    {
        Interlocked.Increment(ref _generation);
        _worker?.BeginInvoke(UnloadOnWorker).Wait(timeout);
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        _hwnd = CreateWindowEx(0, "static", string.Empty, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
            0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // The handler draws into this window, so it goes first.
        CloseAndWait(TimeSpan.FromSeconds(2));
        DestroyWindow(hwnd.Handle);
        _hwnd = IntPtr.Zero;
    }

    protected override void OnWindowPositionChanged(Rect rcBoundingBox)
    {
        base.OnWindowPositionChanged(rcBoundingBox);
        var rect = new NativeWindowing.RECT(0, 0, (int)rcBoundingBox.Width, (int)rcBoundingBox.Height);
        _worker?.BeginInvoke(() =>
        {
            if (_handler is IPreviewHandler handler)
            {
                try { handler.SetRect(ref rect); }
                catch (COMException) { }
            }
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _worker is { } worker)
        {
            Close();
            worker.BeginInvokeShutdown(DispatcherPriority.Normal);
            _worker = null;
        }
        base.Dispose(disposing);
    }

    private Dispatcher Worker => _worker ??= StartWorker();

    private static Dispatcher StartWorker()
    {
        Dispatcher? dispatcher = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            dispatcher = Dispatcher.CurrentDispatcher;
            ready.Set();
            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = nameof(PreviewHandlerHost),
        };
        // Preview handlers are apartment-threaded COM objects.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return dispatcher!;
    }

    private bool LoadOnWorker(string path, Guid clsid, IntPtr hwnd, NativeWindowing.RECT rect, Color? background, Color? text)
    {
        try
        {
            // Out of process first, as the shell runs them (a crashing handler cannot take the app down).
            var iid = typeof(IPreviewHandler).GUID;
            int hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_LOCAL_SERVER, ref iid, out var handler);
            if (hr != 0)
                hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX_INPROC_SERVER, ref iid, out handler);
            if (hr != 0 || handler is not IPreviewHandler preview)
                return false;
            _handler = handler;

            if (!Initialize(handler, path))
            {
                UnloadOnWorker();
                return false;
            }

            if (handler is IPreviewHandlerVisuals visuals && background is { } back && text is { } fore)
            {
                visuals.SetBackgroundColor(ColorRef(back));
                visuals.SetTextColor(ColorRef(fore));
            }

            preview.SetWindow(hwnd, ref rect);
            preview.DoPreview();
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or UnauthorizedAccessException or ArgumentException)
        {
            DiagLog.Warn(nameof(PreviewHandlerHost), $"미리 보기 핸들러 실패({clsid}): {ex.Message}");
            UnloadOnWorker();
            return false;
        }
    }

    /// <summary>Hands the file over the way the handler takes it: as a stream, a shell item or a path.</summary>
    private bool Initialize(object handler, string path)
    {
        switch (handler)
        {
            case IInitializeWithStream withStream:
                if (SHCreateStreamOnFileEx(path, STGM_READ | STGM_SHARE_DENY_NONE, 0, false, null, out var stream) != 0) return false;
                _initSource = stream;
                withStream.Initialize(stream, STGM_READ);
                return true;
            case IInitializeWithItem withItem:
                var iid = typeof(IShellItem).GUID;
                if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var item) != 0) return false;
                _initSource = item;
                withItem.Initialize(item, STGM_READ);
                return true;
            case IInitializeWithFile withFile:
                withFile.Initialize(path, STGM_READ);
                return true;
            default:
                return false;
        }
    }

    private void UnloadOnWorker()
    {
        if (_handler is IPreviewHandler preview)
        {
            try { preview.Unload(); }
            catch (COMException) { }
        }
        if (_handler is not null && Marshal.IsComObject(_handler)) Marshal.FinalReleaseComObject(_handler);
        if (_initSource is not null && Marshal.IsComObject(_initSource)) Marshal.FinalReleaseComObject(_initSource);
        _handler = null;
        _initSource = null;
    }

    /// <summary>COLORREF is 0x00BBGGRR.</summary>
    private static uint ColorRef(Color c) => (uint)(c.R | (c.G << 8) | (c.B << 16));

    // ----- Win32 / COM -----

    private const uint ASSOCF_INIT_DEFAULTTOSTAR = 0x00000004;
    private const int ASSOCSTR_SHELLEXTENSION = 16;
    private const uint CLSCTX_INPROC_SERVER = 0x1;
    private const uint CLSCTX_LOCAL_SERVER = 0x4;
    private const uint STGM_READ = 0x0;
    private const uint STGM_SHARE_DENY_NONE = 0x40;
    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;

    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPreviewHandler
    {
        void SetWindow(IntPtr hwnd, ref NativeWindowing.RECT rect);
        void SetRect(ref NativeWindowing.RECT rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr hwnd);
        [PreserveSig] int TranslateAccelerator(IntPtr msg);
    }

    [ComImport, Guid("196bf9a5-b346-4ef0-aa1e-5dcdb76768b1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPreviewHandlerVisuals
    {
        void SetBackgroundColor(uint color);
        void SetFont(IntPtr font);
        void SetTextColor(uint color);
    }

    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithStream
    {
        void Initialize(IStream stream, uint mode);
    }

    [ComImport, Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithItem
    {
        void Initialize(IShellItem item, uint mode);
    }

    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInitializeWithFile
    {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string path, uint mode);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(uint flags, int str, string assoc, string? extra, StringBuilder? output, ref uint size);

    [DllImport("ole32.dll")]
    private static extern int CoCreateInstance(ref Guid clsid, IntPtr outer, uint context, ref Guid iid,
        [MarshalAs(UnmanagedType.IUnknown)] out object instance);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, IStream? template, out IStream stream);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid, out IShellItem item);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hwnd, out NativeWindowing.RECT rect);
}

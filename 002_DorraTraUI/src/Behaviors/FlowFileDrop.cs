/*
 * Attached properties that turn any WPF element into a file drop target: assigning a Handler
 * command wires preview drag events, and each drag is filtered by the Accept extension list and
 * AllowFolders before the command's CanExecute and Execute run. Nested targets are resolved to the
 * innermost element carrying a handler. In an elevated process each loaded window is switched from
 * OLE drop registration to WM_DROPFILES, whose paths reach the same Dispatch through a hit test at
 * the drop point. Because that switch leaves the window without an OLE target, DoInternalDragDrop
 * registers a temporary proxy that replays in-app drags as WPF routed events.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DorraTra.Core.Logging;
using DorraTra.Platform.Security;
using DorraTra.UI.Interop;

namespace DorraTra.UI.Behaviors;

public static class FlowFileDrop
{
    /// <summary>
    /// Read only when a window is hooked, so changing it later leaves windows that were already
    /// switched as they are; false keeps ordinary OLE drops even when elevated.
    /// </summary>
    public static bool UseNativeDropWhenElevated { get; set; } = true;

    /// <summary>
    /// Setting a non-null command wires the drag handlers; setting null unwires them and clears
    /// IsDragOver.
    /// </summary>
    public static readonly DependencyProperty HandlerProperty =
        DependencyProperty.RegisterAttached(
            "Handler", typeof(ICommand), typeof(FlowFileDrop),
            new PropertyMetadata(null, OnHandlerChanged));

    public static ICommand? GetHandler(DependencyObject d) => (ICommand?)d.GetValue(HandlerProperty);
    public static void SetHandler(DependencyObject d, ICommand? value) => d.SetValue(HandlerProperty, value);

    /// <summary>
    /// Wraps the delegate in an ActionCommand that accepts every filtered path list.
    /// </summary>
    public static void SetHandler(UIElement element, Action<string[]> onDrop)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(onDrop);
        element.SetValue(HandlerProperty, new ActionCommand(onDrop));
    }

    public static void SetHandler(UIElement element, Action<string[]> onDrop, Func<string[], bool> canAccept)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(onDrop);
        ArgumentNullException.ThrowIfNull(canAccept);
        element.SetValue(HandlerProperty, new ActionCommand(onDrop, canAccept));
    }

    /// <summary>
    /// Cached result of the elevation check, filled on first use by IsElevated.
    /// </summary>
    private static bool? _elevated;

    /// <summary>
    /// Extension list parsed by ParseAccept; empty means every file passes.
    /// </summary>
    public static readonly DependencyProperty AcceptProperty =
        DependencyProperty.RegisterAttached(
            "Accept", typeof(string), typeof(FlowFileDrop),
            new PropertyMetadata(string.Empty));

    public static string GetAccept(DependencyObject d) => (string)d.GetValue(AcceptProperty);
    public static void SetAccept(DependencyObject d, string value) => d.SetValue(AcceptProperty, value);

    /// <summary>
    /// When false, dropped directories are dropped from the list whatever Accept says.
    /// </summary>
    public static readonly DependencyProperty AllowFoldersProperty =
        DependencyProperty.RegisterAttached(
            "AllowFolders", typeof(bool), typeof(FlowFileDrop),
            new PropertyMetadata(false));

    public static bool GetAllowFolders(DependencyObject d) => (bool)d.GetValue(AllowFoldersProperty);
    public static void SetAllowFolders(DependencyObject d, bool value) => d.SetValue(AllowFoldersProperty, value);

    /// <summary>
    /// Only this class can set the key; it is true while a drag the command would accept hovers
    /// over the element, so styles can trigger on it.
    /// </summary>
    private static readonly DependencyPropertyKey IsDragOverPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "IsDragOver", typeof(bool), typeof(FlowFileDrop),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsDragOverProperty = IsDragOverPropertyKey.DependencyProperty;

    public static bool GetIsDragOver(DependencyObject d) => (bool)d.GetValue(IsDragOverProperty);

    /// <summary>
    /// Normalises an Accept string into a case-insensitive set of dotted extensions, e.g. "*.PNG,
    /// jpg;." gives {".PNG", ".jpg"}: the star is stripped, a dot is added when missing, and bare
    /// "." or "*" entries are skipped.
    /// </summary>
    internal static HashSet<string> ParseAccept(string? accept)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(accept)) return set;
        // The separators stay local: a static field here would run the class's WPF property
        // registrations, which the Linux test run cannot load.
        foreach (var raw in accept.Split([';', ',', '|', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            var v = raw.Trim();
            if (v.StartsWith('*')) v = v[1..];
            if (v.Length == 0 || v == ".") continue;
            if (!v.StartsWith('.')) v = "." + v;
            set.Add(v);
        }
        return set;
    }

    /// <summary>
    /// Keeps paths in their original order, dropping blanks and case-insensitive duplicates;
    /// directories pass only with allowFolders and are never matched against extensions. With
    /// accept "txt" and no folders, ["C:\a.txt", "c:\A.TXT", "C:\dir"] becomes ["C:\a.txt"]. The
    /// isDirectory delegate lets a caller replace the file-system check.
    /// </summary>
    internal static string[] FilterPaths(
        IEnumerable<string>? paths, string? accept, bool allowFolders,
        Func<string, bool>? isDirectory = null)
    {
        if (paths is null) return Array.Empty<string>();
        isDirectory ??= SafeIsDirectory;
        var types = ParseAccept(accept);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p) || !seen.Add(p)) continue;
            if (isDirectory(p))
            {
                if (allowFolders) kept.Add(p);
                continue;
            }
            // Path.GetExtension returns an empty string for a name without a dot, so such files
            // pass only when no extensions are listed.
            if (types.Count == 0 || types.Contains(Path.GetExtension(p)))
                kept.Add(p);
        }
        return kept.ToArray();
    }

    /// <summary>
    /// A path that cannot be inspected is treated as a file, so it still goes through the extension
    /// filter.
    /// </summary>
    private static bool SafeIsDirectory(string p)
    {
        try { return Directory.Exists(p); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    private static bool IsElevated => _elevated ??= ProcessElevation.IsElevated;

    /// <summary>
    /// Handlers are removed before being added so setting the property repeatedly never subscribes
    /// twice.
    /// </summary>
    private static void OnHandlerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement fe) return;
        fe.PreviewDragEnter -= OnDragOver;
        fe.PreviewDragOver -= OnDragOver;
        fe.PreviewDragLeave -= OnDragLeave;
        fe.PreviewDrop -= OnDrop;
        if (fe is FrameworkElement fx) fx.Loaded -= OnLoaded;

        if (e.NewValue is null)
        {
            fe.ClearValue(IsDragOverPropertyKey);
            return;
        }
        fe.AllowDrop = true;
        fe.PreviewDragEnter += OnDragOver;
        fe.PreviewDragOver += OnDragOver;
        fe.PreviewDragLeave += OnDragLeave;
        fe.PreviewDrop += OnDrop;
        if (fe is FrameworkElement f)
        {
            f.Loaded += OnLoaded;
            // Loaded has already fired for an element that is on screen, so the window is hooked
            // right away.
            if (f.IsLoaded) EnsureNativeHook(f);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe) EnsureNativeHook(fe);
    }

    /// <summary>
    /// Walks up from a hit element to the nearest element that has a handler or is a FlowDropZone,
    /// using the visual parent for visuals and the logical parent for content elements that have
    /// none.
    /// </summary>
    private static UIElement? OwnerOf(DependencyObject? d)
    {
        while (d is not null)
        {
            if (d is UIElement ue && ue.GetValue(HandlerProperty) is not null) return ue;
            if (d is Controls.FlowDropZone fdz) return fdz;
            d = d is Visual or Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Any failure while reading the drag data is logged and treated as a drag without files.
    /// </summary>
    private static string[] ReadFileDrop(IDataObject? data)
    {
        try
        {
            if (data is null || !data.GetDataPresent(DataFormats.FileDrop))
                return Array.Empty<string>();
            return data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowFileDrop), $"끌기 데이터 읽기 실패: {ex.GetType().Name}: {ex.Message}");
            return Array.Empty<string>();
        }
    }

    private static string[] Accepted(UIElement owner, string[] raw) =>
        raw.Length == 0
            ? raw
            : FilterPaths(raw, GetAccept(owner), GetAllowFolders(owner));

    /// <summary>
    /// Preview events tunnel from the root down, so an outer target sees the drag first; comparing
    /// with OwnerOf lets only the innermost target respond while outer ones return without
    /// handling. Drags without file data are left unhandled for other drop logic.
    /// </summary>
    private static void OnDragOver(object sender, DragEventArgs e)
    {
        if (sender is not UIElement owner || OwnerOf(e.OriginalSource as DependencyObject) != owner)
            return;
        var raw = ReadFileDrop(e.Data);
        if (raw.Length == 0) return;
        var paths = Accepted(owner, raw);
        var cmd = paths.Length > 0 ? GetHandler(owner) : null;
        var accept = cmd is not null && SafeCanExecute(cmd, paths);
        // Marked handled even when refused, so the None effect is the one reported to the drag
        // source.
        e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
        owner.SetValue(IsDragOverPropertyKey, accept);
        e.Handled = true;
    }

    /// <summary>
    /// No owner check here, so any leave passing through a target clears its hover flag.
    /// </summary>
    private static void OnDragLeave(object sender, DragEventArgs e)
    {
        if (sender is UIElement owner)
            owner.SetValue(IsDragOverPropertyKey, false);
    }

    private static void OnDrop(object sender, DragEventArgs e)
    {
        if (sender is not UIElement owner || OwnerOf(e.OriginalSource as DependencyObject) != owner)
            return;
        // The hover flag is cleared first so the element's look resets even when nothing is
        // accepted.
        owner.SetValue(IsDragOverPropertyKey, false);
        var raw = ReadFileDrop(e.Data);
        if (raw.Length == 0) return;
        e.Handled = true;
        Dispatch(owner, raw);
    }

    /// <summary>
    /// Shared by the OLE drop and the WM_DROPFILES path; returns true only when the command
    /// actually ran, and logs any exception from filtering, CanExecute or Execute instead of
    /// letting it escape into the drag loop or the window procedure.
    /// </summary>
    internal static bool Dispatch(UIElement owner, string[] raw)
    {
        try
        {
            var paths = Accepted(owner, raw);
            if (paths.Length == 0) return false;
            var cmd = GetHandler(owner);
            if (cmd is null || !SafeCanExecute(cmd, paths)) return false;
            cmd.Execute(paths);
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowFileDrop),
                $"놓은 파일 처리 실패: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    private static bool SafeCanExecute(ICommand cmd, string[] files)
    {
        try { return cmd.CanExecute(files); }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowFileDrop), $"CanExecute 실패: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Weakly keyed by window, so each window is hooked once and its entry goes with it; also
    /// records which windows are in native drop mode for DoInternalDragDrop and IsNativeDropWindow.
    /// </summary>
    private static readonly ConditionalWeakTable<HwndSource, object> _hooked = new();

    private static void EnsureNativeHook(FrameworkElement fe)
    {
        if (!UseNativeDropWhenElevated || !IsElevated) return;
        try
        {
            // With no handle yet the window is not recorded, so a later Loaded can try again.
            if (PresentationSource.FromVisual(fe) is not HwndSource hs || hs.Handle == IntPtr.Zero)
                return;
            if (_hooked.TryGetValue(hs, out _)) return;
            // Recorded before the native calls, so a window whose setup throws is not attempted
            // again.
            _hooked.Add(hs, new object());

            nint h = hs.Handle;
            // The OLE target is removed so the shell sends WM_DROPFILES; a nonzero result is only
            // logged as info since the window may have had none registered.
            int res = NativeWindowing.RevokeDragDrop(h);
            if (res != 0)
                DiagLog.Info(nameof(FlowFileDrop),
                    $"RevokeDragDrop 0x{res:X8}(등록된 OLE 대상이 없으면 정상)");
            NativeWindowing.DragAcceptFiles(h, true);
            // The drop message and the copy messages are let through the window's message filter
            // so that a less privileged process such as the shell can deliver them.
            NativeWindowing.ChangeWindowMessageFilterEx(
                h, NativeWindowing.WM_DROPFILES, NativeWindowing.MSGFLT_ALLOW, IntPtr.Zero);
            NativeWindowing.ChangeWindowMessageFilterEx(
                h, NativeWindowing.WM_COPYDATA, NativeWindowing.MSGFLT_ALLOW, IntPtr.Zero);
            NativeWindowing.ChangeWindowMessageFilterEx(
                h, NativeWindowing.WM_COPYGLOBALDATA, NativeWindowing.MSGFLT_ALLOW, IntPtr.Zero);
            hs.AddHook(WndProc);
            DiagLog.Info(nameof(FlowFileDrop),
                "관리자 권한 — 이 창은 WM_DROPFILES 로 파일 놓기를 받습니다(OLE 끌어놓기 해제).");
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowFileDrop), $"관리자 권한 파일 놓기 준비 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Other messages pass through with handled left false. For WM_DROPFILES the message is claimed
    /// up front and the drop handle is released in the finally block on every path, including the
    /// early returns.
    /// </summary>
    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != (int)NativeWindowing.WM_DROPFILES) return IntPtr.Zero;

        handled = true;
        nint hDrop = wParam;
        try
        {
            var files = QueryFiles(hDrop);
            if (files.Length == 0) return IntPtr.Zero;

            // The drop point is in client coordinates; it is turned into screen pixels because
            // FindDropTarget converts from the screen with PointFromScreen.
            NativeWindowing.DragQueryPoint(hDrop, out var p);
            NativeWindowing.ClientToScreen(hwnd, ref p);

            if (HwndSource.FromHwnd(hwnd)?.RootVisual is not UIElement root)
                return IntPtr.Zero;

            var target = FindDropTarget(root, new Point(p.X, p.Y));
            if (target is null)
            {
                DiagLog.Info(nameof(FlowFileDrop), "놓인 자리에 받을 요소가 없습니다.");
                return IntPtr.Zero;
            }
            Dispatch(target, files);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowFileDrop),
                $"WM_DROPFILES 처리 실패: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            try { NativeWindowing.DragFinish(hDrop); }
            catch (Exception ex)
            { DiagLog.Warn(nameof(FlowFileDrop), $"DragFinish: {ex.Message}"); }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// DragQueryFile with index 0xFFFFFFFF gives the file count, and with a null buffer the length
    /// of one name without its terminator, so each buffer gets one extra char. The list's starting
    /// capacity is capped at 4096; for "C:\a.txt" len is 8, the buffer 9 and got 8.
    /// </summary>
    private static string[] QueryFiles(nint hDrop)
    {
        const uint queryCount = 0xFFFFFFFF;
        uint count = NativeWindowing.DragQueryFile(hDrop, queryCount, null, 0);
        var list = new List<string>((int)Math.Min(count, 4096));
        for (uint i = 0; i < count; i++)
        {
            uint len = NativeWindowing.DragQueryFile(hDrop, i, null, 0);
            if (len == 0) continue;
            var buf = new char[len + 1];
            uint got = NativeWindowing.DragQueryFile(hDrop, i, buf, len + 1);
            if (got > 0) list.Add(new string(buf, 0, (int)Math.Min(got, len)));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Hit-tests the drop point first; when that finds no owner or the point cannot be converted,
    /// falls back to scanning the visual tree and picks a target only if exactly one visible
    /// element has a handler, since two or more make the drop ambiguous.
    /// </summary>
    private static UIElement? FindDropTarget(UIElement root, System.Windows.Point screenPx)
    {
        try
        {
            var client = root.PointFromScreen(screenPx);
            if (root.InputHitTest(client) is DependencyObject hit)
            {
                var owner = OwnerOf(hit);
                if (owner is not null) return owner;
            }
        }
        catch (InvalidOperationException ex)
        {
            DiagLog.Warn(nameof(FlowFileDrop), $"좌표 변환 실패: {ex.Message}");
        }

        UIElement? only = null;
        int found = 0;
        void Walk(DependencyObject o)
        {
            // Stops descending once a second candidate is found, as the result is already null.
            if (found > 1) return;
            if (o is UIElement ue && ue.GetValue(HandlerProperty) is not null && ue.IsVisible)
            {
                only = ue;
                found++;
            }
            int n = VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < n; i++) Walk(VisualTreeHelper.GetChild(o, i));
        }
        Walk(root);
        return found == 1 ? only : null;
    }

    /// <summary>
    /// Starts an in-app drag. For a window in native drop mode no OLE target is registered, so a
    /// proxy is registered for the length of the modal DoDragDrop and revoked afterwards so shell
    /// file drops keep reaching WM_DROPFILES. Other windows, and a failed registration, use plain
    /// DoDragDrop.
    /// </summary>
    public static DragDropEffects DoInternalDragDrop(
        DependencyObject dragSource, object data, DragDropEffects allowedEffects)
    {
        ArgumentNullException.ThrowIfNull(dragSource);
        ArgumentNullException.ThrowIfNull(data);

        HwndSource? hs = (dragSource as Visual) is Visual v
            ? PresentationSource.FromVisual(v) as HwndSource : null;
        if (hs is null || hs.Handle == IntPtr.Zero || !_hooked.TryGetValue(hs, out _))
            return DragDrop.DoDragDrop(dragSource, data, allowedEffects);

        var proxy = new InternalDropProxy((hs.RootVisual as UIElement)!, allowedEffects);
        int res = RegisterDragDrop(hs.Handle, proxy);
        if (res != 0)
        {
            DiagLog.Warn(nameof(FlowFileDrop),
                $"섞음 모드 — 끌기 동안 놓기 대상 등록 실패 0x{res:X8}(앱 안 끌기가 놓이지 않을 수 있음).");
            return DragDrop.DoDragDrop(dragSource, data, allowedEffects);
        }
        try
        {
            return DragDrop.DoDragDrop(dragSource, data, allowedEffects);
        }
        finally
        {
            int rr = RevokeDragDrop(hs.Handle);
            if (rr != 0)
                DiagLog.Warn(nameof(FlowFileDrop),
                    $"섞음 모드 — 놓기 대상 해제 실패 0x{rr:X8}(탐색기 파일 놓기가 막힐 수 있음).");
        }
    }

    /// <summary>
    /// True when the element's window was switched to WM_DROPFILES by EnsureNativeHook.
    /// </summary>
    public static bool IsNativeDropWindow(DependencyObject element)
    {
        if (element is Visual v && PresentationSource.FromVisual(v) is HwndSource hs)
            return _hooked.TryGetValue(hs, out _);
        return false;
    }

    [DllImport("ole32.dll", EntryPoint = "RegisterDragDrop")]
    private static extern int RegisterDragDrop(
        nint hwnd, [MarshalAs(UnmanagedType.Interface)] IOleDropTarget target);

    [DllImport("ole32.dll", EntryPoint = "RevokeDragDrop")]
    private static extern int RevokeDragDrop(nint hwnd);

    /// <summary>
    /// CanExecute is true for any parameter when no predicate was given; Execute ignores anything
    /// that is not a string array. CanExecuteChanged is never raised, so bound controls do not
    /// re-query.
    /// </summary>
    private sealed class ActionCommand : ICommand
    {
        private readonly Action<string[]> _run;
        private readonly Func<string[], bool>? _can;
        public ActionCommand(Action<string[]> run, Func<string[], bool>? can = null)
        { _run = run; _can = can; }
        public bool CanExecute(object? parameter) =>
            _can is null || (parameter is string[] s && _can(s));
        public void Execute(object? parameter)
        {
            if (parameter is string[] s) _run(s);
        }
        public event EventHandler? CanExecuteChanged { add { } remove { } }
    }

    /// <summary>
    /// Drop target interface passed to RegisterDragDrop; COM calls its members by slot, so their
    /// order must stay as declared.
    /// </summary>
    [ComImport]
    [Guid("00000122-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleDropTarget
    {
        void DragEnter(
            [MarshalAs(UnmanagedType.Interface)] object pDataObj,
            uint grfKeyState, PointL pt, ref uint pdwEffect);
        void DragOver(uint grfKeyState, PointL pt, ref uint pdwEffect);
        void DragLeave();
        void Drop(
            [MarshalAs(UnmanagedType.Interface)] object pDataObj,
            uint grfKeyState, PointL pt, ref uint pdwEffect);
    }

    /// <summary>
    /// Pointer position in screen pixels, passed by value in X, Y order.
    /// </summary>
    internal struct PointL
    {
        public int X, Y;
        public PointL(int x, int y) { X = x; Y = y; }
    }

    /// <summary>
    /// Replays OLE drag callbacks as WPF preview and bubbling drag events on the element under the
    /// pointer, tracking the data for the current drag and the element last entered so it can raise
    /// leave and enter when the pointer moves between targets.
    /// </summary>
    [ComVisible(true)]
    internal sealed class InternalDropProxy : IOleDropTarget
    {
        /// <summary>
        /// Values of the OLE drop effect flags returned through pdwEffect.
        /// </summary>
        private const uint EffectNone = 0, EffectCopy = 1, EffectMove = 2, EffectLink = 4;

        private static readonly ConstructorInfo? ArgsCtor = FindArgsCtor();

        internal static bool IsSupported => ArgsCtor is not null;

        /// <summary>
        /// DragEventArgs has no public constructor, so the non-public one is found by reflection;
        /// without it IsSupported is false and every replayed event reports no effect.
        /// </summary>
        private static ConstructorInfo? FindArgsCtor()
        {
            try
            {
                return typeof(DragEventArgs).GetConstructor(
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new[]
                    {
                        typeof(IDataObject),
                        typeof(DragDropKeyStates),
                        typeof(DragDropEffects),
                        typeof(DependencyObject),
                        typeof(Point),
                    },
                    null);
            }
            catch (Exception ex) when (ex is AmbiguousMatchException or System.Security.SecurityException)
            {
                DiagLog.Warn(nameof(FlowFileDrop),
                    $"DragEventArgs 생성자 없음 — 섞음 모드 앱 안 끌기 불가: {ex.Message}");
                return null;
            }
        }

        private readonly UIElement _root;
        private readonly DragDropEffects _allowed;
        private IDataObject? _data;
        private UIElement? _over;

        public InternalDropProxy(UIElement root, DragDropEffects allowed)
        { _root = root; _allowed = allowed; }

        public void DragEnter(object pDataObj, uint grfKeyState, PointL pt, ref uint pdwEffect)
        {
            _data = ToWpfData(pDataObj);
            _over = null;
            pdwEffect = Over(pt, grfKeyState);
        }

        public void DragOver(uint grfKeyState, PointL pt, ref uint pdwEffect)
        {
            pdwEffect = Over(pt, grfKeyState);
        }

        public void DragLeave()
        {
            if (_over is not null && _data is not null)
                Raise(DragDrop.PreviewDragLeaveEvent, DragDrop.DragLeaveEvent,
                    _over, default, 0);
            _over = null;
            _data = null;
        }

        public void Drop(object pDataObj, uint grfKeyState, PointL pt, ref uint pdwEffect)
        {
            // Falls back to the drop's own data when DragEnter produced none.
            _data ??= ToWpfData(pDataObj);
            uint eff = EffectNone;
            var target = HitTest(pt);
            if (target is not null && _data is not null)
            {
                var result = Raise(DragDrop.PreviewDropEvent, DragDrop.DropEvent,
                    target, pt, grfKeyState);
                eff = ToOle(result);
            }
            _over = null;
            _data = null;
            pdwEffect = eff;
        }

        /// <summary>
        /// Moving from A to B raises leave on A, enter on B, then over on B, and returns B's
        /// effect; moving off every target raises leave on the previous one and returns no effect.
        /// </summary>
        private uint Over(PointL pt, uint keys)
        {
            if (_data is null) return EffectNone;
            var target = HitTest(pt);
            if (_over is not null && !ReferenceEquals(_over, target))
                Raise(DragDrop.PreviewDragLeaveEvent, DragDrop.DragLeaveEvent, _over, pt, keys);
            if (target is not null && !ReferenceEquals(_over, target))
                Raise(DragDrop.PreviewDragEnterEvent, DragDrop.DragEnterEvent, target, pt, keys);
            _over = target;

            if (target is null) return EffectNone;
            var eff = Raise(DragDrop.PreviewDragOverEvent, DragDrop.DragOverEvent, target, pt, keys);
            return ToOle(eff);
        }

        /// <summary>
        /// Raised on the target, the preview event tunnels through its ancestors, so FlowFileDrop's
        /// own handlers see replayed drags. If the preview is handled its effects are final;
        /// otherwise the bubbling event starts with the preview's effects.
        /// </summary>
        private DragDropEffects Raise(
            RoutedEvent preview, RoutedEvent bubble,
            UIElement target, PointL pt, uint keys)
        {
            if (ArgsCtor is null || _data is null) return DragDropEffects.None;
            try
            {
                var c = ToClient(pt);
                var pe = Make(preview, target, c, keys);
                target.RaiseEvent(pe);
                if (pe.Handled) return pe.Effects;

                var be = Make(bubble, target, c, keys);
                be.Effects = pe.Effects;
                target.RaiseEvent(be);
                return be.Effects;
            }
            catch (Exception ex) when (ex is TargetInvocationException or InvalidOperationException or ArgumentException)
            {
                DiagLog.Warn(nameof(FlowFileDrop),
                    $"섞음 모드 끌기 이벤트 전달 실패: {ex.GetType().Name}: {ex.Message}");
                return DragDropEffects.None;
            }
        }

        private DragEventArgs Make(RoutedEvent evt, UIElement target, Point client, uint keys)
        {
            var args = (DragEventArgs)ArgsCtor!.Invoke(new object?[]
            {
                _data!, (DragDropKeyStates)keys, _allowed, target, client,
            });
            args.RoutedEvent = evt;
            args.Source = target;
            return args;
        }

        /// <summary>
        /// When the root is not connected to a presentation source the raw screen point is used,
        /// because PointFromScreen would throw.
        /// </summary>
        private Point ToClient(PointL pt)
        {
            if (_root is null || PresentationSource.FromVisual(_root) is null)
                return new Point(pt.X, pt.Y);
            return _root.PointFromScreen(new Point(pt.X, pt.Y));
        }

        /// <summary>
        /// Unlike OwnerOf, any ancestor with AllowDrop counts, so every WPF drop target in the
        /// window can receive in-app drags.
        /// </summary>
        internal UIElement? HitTest(PointL pt)
        {
            if (_root is null) return null;
            var client = ToClient(pt);
            if (_root.InputHitTest(client) is not DependencyObject hit) return null;

            var cur = hit;
            while (cur is not null)
            {
                if (cur is UIElement ue && ue.AllowDrop) return ue;
                cur = cur is Visual or Visual3D
                    ? VisualTreeHelper.GetParent(cur)
                    : LogicalTreeHelper.GetParent(cur);
            }
            return null;
        }

        /// <summary>
        /// A COM data object from another source is wrapped in a WPF DataObject; a failure to wrap
        /// leaves the drag without data, so it reports no effect.
        /// </summary>
        private static IDataObject? ToWpfData(object pDataObj)
        {
            if (pDataObj is IDataObject wpf) return wpf;
            try
            {
                return pDataObj is System.Runtime.InteropServices.ComTypes.IDataObject com
                    ? new DataObject(com)
                    : null;
            }
            catch (COMException ex)
            {
                DiagLog.Warn(nameof(FlowFileDrop), $"끌기 데이터 감싸기 실패: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// The handler's effects are masked by the allowed ones, then a single flag is picked with
        /// Move before Copy before Link; Copy|Move with only Copy allowed gives EffectCopy (1).
        /// </summary>
        private uint ToOle(DragDropEffects e)
        {
            e &= _allowed;
            if (e.HasFlag(DragDropEffects.Move)) return EffectMove;
            if (e.HasFlag(DragDropEffects.Copy)) return EffectCopy;
            if (e.HasFlag(DragDropEffects.Link)) return EffectLink;
            return EffectNone;
        }
    }
}

/*
 * Reads and writes the Windows clipboard through raw user32 and kernel32 calls, wrapping every
 * operation in ClipboardRetryPolicy.Run so that a clipboard held open by another process is
 * retried with growing pauses inside a one-second budget. Each operation opens the clipboard
 * through Open, whose Scope closes it on dispose, and moves bytes between managed arrays and
 * movable global memory with Get and Put. Capture and Restore form a pair: Capture copies formats
 * to bytes, and Restore empties the clipboard and writes those bytes back under their original
 * format ids.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using DorraTra.Core.Logging;

namespace DorraTra.Platform.Clipboard;

/// <summary>클립보드에 쓸 때 덧붙이는 표시.</summary>
[Flags]
public enum ClipboardMarks
{
    None = 0,
    /// <summary>민감한 내용 — 클립보드 기록·클라우드 동기화·감시 프로그램에서 빼 달라고 표시한다.</summary>
    Sensitive = 1,
}

/// <summary>클립보드의 모든 HGLOBAL 형식을 바이트로 떠 둔 것(그림 핸들 형식 GDI 는 빠진다).</summary>
public sealed record ClipboardSnapshot(IReadOnlyList<ClipboardSnapshot.Item> Items)
{
    public sealed record Item(uint Format, byte[] Data);

    public static ClipboardSnapshot Empty { get; } = new([]);

    public bool IsEmpty => Items.Count == 0;
}

/// <summary>클립보드 쓰기·읽기가 끝내 실패한 한 번 — <see cref="Holder"/> 는 그때 클립보드를 쥔 프로세스 이름.</summary>
public sealed record ClipboardFailure(string What, string? Holder, Exception? Error);

/// <summary>
/// 클립보드는 다른 프로그램이 잠깐씩 쥐고 있어 열기가 실패한다 — 짧게 물러서며 다시 해 보고,
/// 끝내 실패하면 <see cref="Failed"/> 를 알린다.
/// </summary>
public static class ClipboardRetryPolicy
{
    /// <summary>끝내 실패할 때마다(실패한 스레드에서) 불린다.</summary>
    public static event Action<ClipboardFailure>? Failed;

    /// <summary>
    /// <paramref name="op"/> 를 최대 <paramref name="attempts"/> 번, 모두 합쳐 <paramref name="budgetMs"/> 안에서
    /// 해 본다. 클립보드 오류(<see cref="ExternalException"/>)만 다시 해 보며, 끝내 실패하면 <paramref name="failed"/>.
    /// </summary>
    public static T Run<T>(string what, Func<T> op, T failed, int attempts, int budgetMs)
    {
        ArgumentNullException.ThrowIfNull(op);
        var sw = Stopwatch.StartNew();
        ExternalException? last = null;
        for (var i = 0; i < Math.Max(1, attempts); i++)
        {
            // Only ExternalException is caught; any other exception escapes Run from the first
            // call that throws it, with no retry and no Failed event.
            try { return op(); }
            catch (ExternalException ex) { last = ex; }
            // Pauses double from 10 ms to a 160 ms cap and never exceed the budget left: with 10
            // attempts the nine pauses are 10, 20, 40, 80 and then 160 five times, 950 ms before
            // counting the time op itself takes.
            var left = budgetMs - sw.ElapsedMilliseconds;
            if (left <= 0 || i + 1 >= attempts)
                break;
            Thread.Sleep((int)Math.Min(left, 10 << Math.Min(i, 4)));
        }
        // Looked up after the last failure, so it names whoever has the clipboard open at that
        // moment.
        var holder = Win32Clipboard.HolderName();
        DiagLog.Warn("Clipboard", $"{what} 실패{(holder is null ? "" : " — " + holder + " 가 쥐고 있음")}: {last?.Message}");
        // Subscribers run synchronously on the failing thread before the fallback value is
        // returned.
        Failed?.Invoke(new ClipboardFailure(what, holder, last));
        return failed;
    }
}

/// <summary>Win32 클립보드 API 를 직접 쓰는 텍스트·HTML 쓰기와 스냅숏·복원.</summary>
public static class Win32Clipboard
{
    const int Attempts = 10;
    const int BudgetMs = 1000;
    const uint CF_UNICODETEXT = 13;

    /// <summary>텍스트(와 있으면 CF_HTML)를 한 번에 쓴다.</summary>
    public static bool TrySetText(string text, string? html, ClipboardMarks marks, string what)
        => ClipboardRetryPolicy.Run(what, () =>
        {
            using (Open())
            {
                EmptyClipboard();
                // UTF-16 bytes with a terminating NUL appended; null text is written as an empty
                // string.
                Put(CF_UNICODETEXT, Encoding.Unicode.GetBytes((text ?? "") + "\0"));
                if (html is not null)
                    Put(RegisterClipboardFormat("HTML Format"), BuildCfHtml(html));
                // Marks are written in the same open session after EmptyClipboard, so they apply
                // to this content only.
                Mark(marks);
            }
            return true;
        }, false, Attempts, BudgetMs);

    /// <summary>텍스트를 읽는다(텍스트가 없으면 빈 문자열). 열지 못하면 false.</summary>
    public static bool TryGetText(out string text, string what)
    {
        // null is the failure value here, letting the caller tell a failed open apart from a
        // clipboard that simply holds no text.
        var read = ClipboardRetryPolicy.Run<string?>(what, () =>
        {
            using (Open())
            {
                if (!IsClipboardFormatAvailable(CF_UNICODETEXT))
                    return "";
                var bytes = Get(CF_UNICODETEXT);
                // Cut at the first NUL because the bytes read back are the whole allocation and
                // may run past the string's terminator.
                return bytes is null ? "" : Encoding.Unicode.GetString(bytes).Split('\0')[0];
            }
        }, null, Attempts, BudgetMs);
        text = read ?? "";
        return read is not null;
    }

    /// <summary>지금 클립보드를 떠 둔다. 열지 못하면 빈 스냅숏.</summary>
    public static ClipboardSnapshot Capture()
        => ClipboardRetryPolicy.Run("클립보드 떠 두기", () =>
        {
            var items = new List<ClipboardSnapshot.Item>();
            using (Open())
            {
                // EnumClipboardFormats(0) starts the walk and each call returns the format after
                // the one given, ending at 0.
                for (var f = EnumClipboardFormats(0); f != 0; f = EnumClipboardFormats(f))
                {
                    if (IsGdiFormat(f))
                        continue;
                    // A format whose data cannot be fetched or locked is left out of the snapshot
                    // instead of failing it.
                    if (Get(f) is { } data)
                        items.Add(new(f, data));
                }
            }
            return new ClipboardSnapshot(items);
        }, ClipboardSnapshot.Empty, Attempts, BudgetMs);

    /// <summary>떠 둔 내용을 되돌린다(빈 스냅숏이면 비운다).</summary>
    public static bool Restore(ClipboardSnapshot snapshot, ClipboardMarks marks)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return ClipboardRetryPolicy.Run("클립보드 되돌리기", () =>
        {
            using (Open())
            {
                EmptyClipboard();
                foreach (var item in snapshot.Items)
                    Put(item.Format, item.Data);
                // An empty snapshot leaves the clipboard empty and adds no marks.
                if (!snapshot.IsEmpty)
                    Mark(marks);
            }
            return true;
        }, false, Attempts, BudgetMs);
    }

    /// <summary>지금 클립보드를 열고 있는 프로세스 이름(없거나 모르면 null).</summary>
    public static string? HolderName()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        var hwnd = GetOpenClipboardWindow();
        // Zero from either call means nobody has the clipboard open or the owning process is
        // unknown.
        if (hwnd == 0 || GetWindowThreadProcessId(hwnd, out var pid) == 0)
            return null;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// CF_HTML 본문 — 머리의 오프셋은 UTF-8 바이트 위치(10자리)이고 조각은 StartFragment/EndFragment 주석 사이에 둔다.
    /// </summary>
    internal static byte[] BuildCfHtml(string fragment)
    {
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        const string pre = "<html><body>\r\n<!--StartFragment-->";
        const string post = "<!--EndFragment-->\r\n</body></html>";
        // Measured with zeros because every offset is padded to ten digits, so the real values
        // give the same byte count.
        var headerLen = Encoding.UTF8.GetByteCount(string.Format(System.Globalization.CultureInfo.InvariantCulture, header, 0, 0, 0, 0));
        // Example: the header is 105 bytes and the prefix 34, so StartHTML is 105 and
        // StartFragment 139; the 8-byte fragment <b>x</b> gives EndFragment 147 and, with the
        // 34-byte suffix, EndHTML 181, the trailing NUL not counted.
        var startFragment = headerLen + Encoding.UTF8.GetByteCount(pre);
        var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        var endHtml = endFragment + Encoding.UTF8.GetByteCount(post);
        var text = string.Format(System.Globalization.CultureInfo.InvariantCulture, header, headerLen, endHtml, startFragment, endFragment)
            + pre + fragment + post + "\0";
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Capture skips every id in this list, so a snapshot and its restore never carry these
    /// formats.
    /// </summary>
    static bool IsGdiFormat(uint f) => f is 2 or 3 or 9 or 14 or 0x80 or 0x82 or 0x83 or 0x8E;

    static void Mark(ClipboardMarks marks)
    {
        if (!marks.HasFlag(ClipboardMarks.Sensitive))
            return;
        var zero = BitConverter.GetBytes(0);
        Put(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), zero);
        Put(RegisterClipboardFormat("CanIncludeInClipboardHistory"), zero);
        Put(RegisterClipboardFormat("CanUploadToCloudClipboard"), zero);
    }

    static byte[]? Get(uint format)
    {
        // Valid only while the clipboard is open; the clipboard keeps the handle, so it is locked
        // and unlocked here but never freed.
        var h = GetClipboardData(format);
        if (h == 0)
            return null;
        var size = (int)GlobalSize(h);
        var p = GlobalLock(h);
        if (p == 0)
            return null;
        try
        {
            var bytes = new byte[size];
            Marshal.Copy(p, bytes, 0, size);
            return bytes;
        }
        finally
        {
            GlobalUnlock(h);
        }
    }

    static void Put(uint format, byte[] data)
    {
        // At least one byte is requested so an empty array still gets a block to hand over.
        var h = GlobalAlloc(0x0002, (nuint)Math.Max(1, data.Length)); // GMEM_MOVEABLE
        if (h == 0)
            throw new ExternalException("GlobalAlloc", Marshal.GetHRForLastWin32Error());
        var p = GlobalLock(h);
        Marshal.Copy(data, 0, p, data.Length);
        GlobalUnlock(h);
        // 성공하면 메모리는 클립보드 것이 된다 — 실패했을 때만 돌려준다.
        if (SetClipboardData(format, h) == 0)
        {
            GlobalFree(h);
            throw new ExternalException("SetClipboardData", Marshal.GetHRForLastWin32Error());
        }
    }

    /// <summary>
    /// Open failures throw ExternalException so Run retries them, whereas the
    /// PlatformNotSupportedException on other systems is not retried and escapes Run.
    /// </summary>
    static Scope Open()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Win32 clipboard");
        if (!OpenClipboard(0))
            throw new ExternalException("OpenClipboard", Marshal.GetHRForLastWin32Error());
        return new Scope();
    }

    /// <summary>
    /// Disposing closes the clipboard, so a throw inside a using block still releases it for other
    /// processes.
    /// </summary>
    readonly struct Scope : IDisposable
    {
        public void Dispose() => CloseClipboard();
    }

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern bool EmptyClipboard();
    [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll")] static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll")] static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll", SetLastError = true)] static extern nint SetClipboardData(uint format, nint mem);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
    [DllImport("user32.dll")] static extern nint GetOpenClipboardWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint mem);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint mem);
    [DllImport("kernel32.dll")] static extern nuint GlobalSize(nint mem);
    [DllImport("kernel32.dll")] static extern nint GlobalFree(nint mem);
}

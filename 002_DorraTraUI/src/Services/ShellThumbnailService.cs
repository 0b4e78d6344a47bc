using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Services;

/// <summary>
/// Shell thumbnails (IShellItemImageFactory) for files and folders, made off the UI thread,
/// frozen, and cached by path, pixel size and a content stamp such as the modification time.
/// Cloud placeholders get their icon only, since a thumbnail would download them.
/// </summary>
internal static class ShellThumbnailService
{
    /// <summary>Beyond this many entries the cache is emptied and starts over, as the icon caches do.</summary>
    private const int MaxCacheEntries = 512;

    private static readonly ConcurrentDictionary<string, BitmapSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Few requests at a time, so a large folder does not flood the shell's handlers.</summary>
    private static readonly SemaphoreSlim Gate = new(4);

    /// <summary>The cache key of one thumbnail.</summary>
    internal static string MakeKey(string path, int pixels, long stamp) => $"{path}|{pixels}|{stamp}";

    /// <summary>The cached thumbnail for this path, size and stamp, or null.</summary>
    internal static BitmapSource? TryGetCached(string path, int pixels, long stamp) =>
        Cache.TryGetValue(MakeKey(path, pixels, stamp), out var hit) ? hit : null;

    /// <summary>
    /// The thumbnail scaled to fit <paramref name="pixels"/> square (the type's icon when the file
    /// has no thumbnail), or null when the shell gives nothing.
    /// </summary>
    internal static async Task<BitmapSource?> GetThumbnailAsync(string path, bool isDirectory, int pixels, long stamp, CancellationToken ct)
    {
        var key = MakeKey(path, pixels, stamp);
        if (Cache.TryGetValue(key, out var hit)) return hit;

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            var image = await Task.Run(() => Extract(path, isDirectory, pixels), ct).ConfigureAwait(false);
            if (image is not null)
            {
                if (Cache.Count >= MaxCacheEntries) Cache.Clear();
                Cache[key] = image;
            }
            return image;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static BitmapSource? Extract(string path, bool isDirectory, int pixels)
    {
        var flags = !isDirectory && FilePreviewClassifier.IsCloudOnlyPath(path) ? SIIGBF_ICONONLY : SIIGBF_RESIZETOFIT;
        IShellItemImageFactory? factory = null;
        var bitmap = IntPtr.Zero;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out factory) != 0 || factory is null) return null;
            var size = Math.Max(1, pixels);
            if (factory.GetImage(new SIZE { cx = size, cy = size }, flags, out bitmap) != 0 || bitmap == IntPtr.Zero) return null;
            return ToBitmapSource(bitmap);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidCastException)
        {
            DiagLog.Warn(nameof(ShellThumbnailService), $"썸네일 실패: {ex.GetType().Name}: {ex.Message} — {path}");
            return null;
        }
        finally
        {
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            if (factory is not null) Marshal.ReleaseComObject(factory);
        }
    }

    /// <summary>
    /// Copies the 32-bit bitmap top-down into a frozen source: premultiplied alpha when the shell
    /// filled the alpha channel, else opaque.
    /// </summary>
    private static BitmapSource? ToBitmapSource(IntPtr hbitmap)
    {
        if (GetObject(hbitmap, Marshal.SizeOf<BITMAP>(), out var bm) == 0 || bm.bmWidth <= 0 || bm.bmHeight == 0) return null;
        int width = bm.bmWidth, height = Math.Abs(bm.bmHeight), stride = width * 4;
        var pixels = new byte[stride * height];
        // A negative height asks for top-down rows whatever the bitmap's own order.
        var header = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32 };
        var dc = GetDC(IntPtr.Zero);
        try
        {
            if (GetDIBits(dc, hbitmap, 0, (uint)height, pixels, ref header, 0) == 0) return null;
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, dc);
        }

        bool hasAlpha = false;
        for (int i = 3; i < pixels.Length && !hasAlpha; i += 4) hasAlpha = pixels[i] != 0;
        var source = BitmapSource.Create(width, height, 96, 96, hasAlpha ? PixelFormats.Pbgra32 : PixelFormats.Bgr32, null, pixels, stride);
        source.Freeze();
        return source;
    }

    // ----- Win32 / COM -----

    private const int SIIGBF_RESIZETOFIT = 0x00;
    private const int SIIGBF_ICONONLY = 0x04;

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [ComImport, Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? factory);

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    private static extern int GetObject(IntPtr hgdiobj, int cbBuffer, out BITMAP bitmap);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr hdc, IntPtr hbmp, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER header, uint usage);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
}

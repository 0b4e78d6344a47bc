/*
 * Produces a 256-pixel .ico file in cacheDir that shows a base icon with a short text badge in its
 * top-right corner. CreateOrGet reuses an existing non-empty file whose write time is not older
 * than DesignStampUtc. Otherwise it renders a PNG with RenderPng, wraps it in a one-image ICO
 * container with WriteIcoContainer and moves it into place. Blank badge text or any exception
 * yields null.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Services;

public static class FlowShortcutBadgeIcon
{
    private const int RenderSize = 256;
    private static readonly object _gate = new();
    private static readonly DateTime DesignStampUtc = new(2026, 10, 15, 12, 0, 0, DateTimeKind.Utc);

    public static string? CreateOrGet(Uri baseIconUri, string? badgeText, string cacheDir, string fileName)
    {
        if (string.IsNullOrWhiteSpace(badgeText)) return null;
        try
        {
            Directory.CreateDirectory(cacheDir);
            var path = Path.Combine(cacheDir, fileName + ".ico");
            // The lock serialises the check, render and write steps within this process, so two
            // callers for the same file name never write the same .tmp file at once.
            lock (_gate)
            {
                if (File.Exists(path))
                {
                    var fi = new FileInfo(path);
                    if (fi is { Length: > 0 } && fi.LastWriteTimeUtc >= DesignStampUtc)
                        return path;
                }
                var png = RenderPng(baseIconUri, badgeText.Trim());
                if (png is null || png.Length == 0) return null;
                // Writing to a .tmp file and then moving it over the target means the final path
                // never holds a half-written icon.
                var tmp = path + ".tmp";
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    WriteIcoContainer(fs, png);
                File.Move(tmp, path, overwrite: true);
                return path;
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowShortcutBadgeIcon), "생성 실패(기본 아이콘 폴백): " + ex.Message);
            return null;
        }
    }

    private static byte[]? RenderPng(Uri baseIconUri, string badgeText)
    {
        // Text longer than four characters is cut to its first four, so "ABCDEF" is drawn as
        // "ABCD".
        var text = badgeText.Length > 4 ? badgeText[..4] : badgeText;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // A failed base image load is only logged, so the badge is still drawn, on an empty
            // background.
            try
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.UriSource = baseIconUri;
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.DecodePixelWidth = RenderSize;
                source.EndInit();
                dc.DrawImage(source, new Rect(0, 0, RenderSize, RenderSize));
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowShortcutBadgeIcon), "원본 아이콘 로드 실패: " + ex.Message);
            }

            // The factor 2.56 (256/100) scales sizes given for a 100-pixel design to the 256-pixel
            // canvas, so the badge is 107.52 pixels tall.
            const double badgeH = 42 * 2.56;
            // Width grows with character count but never drops below the height. Four characters
            // give 107.52 × (0.42×4 + 0.36) ≈ 219.3. One character gives ≈ 83.9, which is raised
            // to 107.52.
            var badgeW = Math.Max(badgeH, badgeH * 0.42 * text.Length + badgeH * 0.36);
            var plate = new Rect(RenderSize - badgeW - 6, 6, badgeW, badgeH);

            var bg = new SolidColorBrush(Color.FromRgb(0xF1, 0xD9, 0xA3));
            var border = new Pen(new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1C)), 2.2 * 2.56);
            var fg = new SolidColorBrush(Color.FromRgb(0x51, 0x3C, 0x0C));
            bg.Freeze(); border.Freeze(); fg.Freeze();

            dc.DrawRoundedRectangle(bg, border, plate, badgeH * 0.18, badgeH * 0.18);

            var type = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                FontWeights.Bold, FontStretches.Normal);
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                type, badgeH * 0.62, fg, 96) ;
            dc.DrawText(ft, new Point(plate.X + (plate.Width - ft.Width) / 2,
                                      plate.Y + (plate.Height - ft.Height) / 2));
        }

        var rtb = new RenderTargetBitmap(RenderSize, RenderSize, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static void WriteIcoContainer(Stream s, byte[] png)
    {
        using var w = new BinaryWriter(s, Encoding.ASCII, leaveOpen: true);
        // ICO header: reserved 0, type 1 for an icon, and an image count of 1.
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)1);
        // In the directory entry, width and height bytes of 0 mean 256 pixels; the colour count
        // and the reserved byte are 0.
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write((byte)0);
        w.Write((byte)0);
        // The entry ends with 1 plane, 32 bits per pixel, the PNG byte size and its offset. The
        // offset is 22, the 6-byte header plus the 16-byte entry, so the PNG data follows
        // directly.
        w.Write((ushort)1);
        w.Write((ushort)32);
        w.Write(png.Length);
        w.Write(22);
        w.Write(png);
    }
}

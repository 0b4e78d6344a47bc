/*
 * Shrinks a WPF bitmap so its longest edge fits a limit, then encodes it as JPEG, or as PNG when
 * the source format can carry alpha and a sampled scan finds a see-through pixel. EncodeSmart
 * first calls Downscale, then HasTransparentPixels on the scaled image, picks the encoder,
 * converts to Bgr24 for JPEG, and returns the bytes with the media type and the scaled size.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace DorraTra.UI.Bitmaps;

public static class BitmapEncodeHelper
{
    public static BitmapSource Downscale(BitmapSource source, int maxEdge)
    {
        int longest = Math.Max(source.PixelWidth, source.PixelHeight);
        // A maxEdge of zero or less turns scaling off. For example, 4000x3000 with maxEdge 1600
        // gives scale 0.4 and a 1600x1200 result.
        if (maxEdge <= 0 || longest <= maxEdge)
            return source;

        double scale = (double)maxEdge / longest;
        return new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
    }

    public static Encoded EncodeSmart(BitmapSource source, int maxEdge = 0, int jpegQuality = 88)
    {
        var frozen = Downscale(source, maxEdge);
        int width = frozen.PixelWidth;
        int height = frozen.PixelHeight;

        // The format test reads the unscaled source, but the pixel scan runs on the scaled image.
        // Any four-mask format counts as alpha-capable.
        bool hasAlpha = (source.Format.Masks.Count == 4
                         || source.Format == System.Windows.Media.PixelFormats.Bgra32
                         || source.Format == System.Windows.Media.PixelFormats.Pbgra32
                         || source.Format == System.Windows.Media.PixelFormats.Rgba64)
                        && HasTransparentPixels(frozen);

        BitmapEncoder encoder;
        if (!hasAlpha)
        {
            encoder = new JpegBitmapEncoder { QualityLevel = jpegQuality };
        }
        else
        {
            encoder = new PngBitmapEncoder();
        }

        string mediaType = encoder is PngBitmapEncoder ? "image/png" : "image/jpeg";

        // JPEG holds no alpha channel, so any other format is converted to plain 24-bit BGR first.
        if (encoder is JpegBitmapEncoder && frozen.Format != System.Windows.Media.PixelFormats.Bgr24)
        {
            frozen = new FormatConvertedBitmap(
                frozen,
                System.Windows.Media.PixelFormats.Bgr24,
                null,
                0.0);
        }

        encoder.Frames.Add(BitmapFrame.Create(frozen));

        using var ms = new MemoryStream();
        encoder.Save(ms);
        // Width and height are taken after scaling and before the Bgr24 conversion, which keeps
        // the same size.
        return new Encoded(ms.ToArray(), mediaType, width, height);
    }

    public static bool HasTransparentPixels(BitmapSource bmp)
    {
        try
        {
            var converted = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int stride = converted.PixelWidth * 4;
            // Samples about 64 rows and about 256 columns. For 1920x1080, stepY is 16 and the
            // column step is 7 pixels, or 28 bytes. x starts at 3, the alpha byte of each BGRA
            // pixel, and alpha below 250 counts as transparent.
            int stepY = Math.Max(1, converted.PixelHeight / 64);
            var row = new byte[stride];
            for (int y = 0; y < converted.PixelHeight; y += stepY)
            {
                converted.CopyPixels(new System.Windows.Int32Rect(0, y, converted.PixelWidth, 1), row, stride, 0);
                for (int x = 3; x < stride; x += 4 * Math.Max(1, converted.PixelWidth / 256))
                {
                    if (row[x] < 250)
                        return true;
                }
            }
            return false;
        }
        catch
        {
            // Any failure reports transparency, so EncodeSmart takes the PNG path.
            return true;
        }
    }

    public sealed record Encoded(byte[] Bytes, string MediaType, int Width, int Height);
}

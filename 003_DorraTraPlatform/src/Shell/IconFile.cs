using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorraTra.Platform.Shell;

/// <summary>
/// 그림 한 장(PNG/JPEG) → 윈도우 아이콘(.ico, PNG 프레임).
/// ICO 이진 직렬화(WriteIco)는 WPF 에 의존하지 않는다.
/// </summary>
public static class IconFile
{
    /// <summary>.ico 한 개에 담을 프레임 크기.</summary>
    private static readonly int[] Sizes = { 256, 48, 32, 16 };

    /// <summary>
    /// 그림 => 윈도우 아이콘(.ico). 여러 크기의 PNG 프레임으로 감싼다.
    /// WPF BitmapDecoder·RenderTargetBitmap 으로 변환한다. WPF 를 쓰려면 STA 스레드여야 한다.
    /// </summary>
    public static void FromImage(string imagePath, string icoPath)
    {
        // WPF imaging needs an STA thread; when the caller is already STA, convert inline with no
        // extra thread.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            Convert(imagePath, icoPath);
            return;
        }

        // MTA 에서 왔으면(테스트 러너·백그라운드 작업) 전용 STA 스레드에서 수행 — 같은
        // 원칙으로 예외도 호출자에게 그대로 전달한다.
        Exception? error = null;
        // Exceptions cannot cross the thread boundary on their own, so the worker stores the first
        // one and the caller rethrows it after Join.
        var staThread = new Thread(() =>
        {
            try { Convert(imagePath, icoPath); }
            catch (Exception ex) { error = ex; }
        });
        staThread.SetApartmentState(ApartmentState.STA);
        staThread.Start();
        staThread.Join();
        if (error is not null)
        {
            // Rethrowing through ExceptionDispatchInfo keeps the worker's original stack trace
            // instead of starting a new one here.
            ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    private static void Convert(string imagePath, string icoPath)
    {
        BitmapSource src;
        // OnLoad decodes all pixels before the stream closes, so the frame stays usable after the
        // using block ends.
        using (var stream = File.OpenRead(imagePath))
        {
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // Only the first frame of a multi-frame image becomes the icon source.
            src = decoder.Frames[0];
        }

        // Frames are built in the same order as Sizes, and WriteIco pairs sizes[i] with
        // pngFrames[i] by index.
        var pngBy = Sizes
            .Select(s => EncodePng(Fit(src, s)))
            .ToList();

        string? dir = Path.GetDirectoryName(Path.GetFullPath(icoPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Writing to a side file and then moving it means a failed conversion never leaves a
        // half-written .ico at the target path.
        string tmp = icoPath + ".tmp";
        using (var fs = File.Create(tmp))
        {
            WriteIco(fs, Sizes, pngBy);
        }

        File.Move(tmp, icoPath, overwrite: true);
    }

    /// <summary>
    /// PNG 프레임들 → ICO(윈도우 .ico)의 이진 구조를 출력에 쓴다(순수 .NET — WPF 무관).
    /// 구조: ICONDIR(6B) { reserved=0, type=1(icon), count } → ICONDIRENTRY{width,height,
    /// colors,reserved,planes,bits,byteSize,offset}×count(각 16B) → 그 뒤에 프레임별 원본 바이트
    /// (PNG 스트림을 그대로 담는다 — 재인코딩하지 않음). 크기 256 은 헤더 규약상 0.
    /// </summary>
    internal static void WriteIco(
        Stream output,
        IReadOnlyList<int> sizes,
        IReadOnlyList<byte[]> pngFrames)
    {
        using var writer = new BinaryWriter(output, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)pngFrames.Count);

        // Image data starts after the 6-byte header and one 16-byte entry per frame; with four
        // frames the first image sits at 6 + 64 = 70.
        int offset = 6 + (16 * pngFrames.Count);
        for (int i = 0; i < pngFrames.Count; i++)
        {
            int size = sizes[i];
            // Width and height are single bytes, so 256 is written as 0, which the format reads as
            // 256.
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            // Each entry records its frame's byte length and offset, and the offset then advances
            // so the next frame follows directly.
            writer.Write(pngFrames[i].Length);
            writer.Write(offset);
            offset += pngFrames[i].Length;
        }

        foreach (var png in pngFrames)
        {
            writer.Write(png);
        }
    }

    /// <summary>가운데에 영역 사각형을 센터 리사이즈(비율 유지; 남는 곳은 투명).</summary>
    private static RenderTargetBitmap Fit(BitmapSource src, int size)
    {
        // The smaller ratio fits the whole picture inside the square; a 512×256 source at size 32
        // gives scale 0.0625, so it draws 32×16 centred with 8 transparent rows above and below.
        double scale = Math.Min((double)size / src.PixelWidth, (double)size / src.PixelHeight);
        double w = src.PixelWidth * scale;
        double h = src.PixelHeight * scale;
        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            ctx.DrawImage(src, new Rect((size - w) / 2, (size - h) / 2, w, h));
        }

        var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        // Freezing lets the bitmap be read by the encoder and outside this visual.
        rtb.Freeze();
        return rtb;
    }

    private static byte[] EncodePng(BitmapSource frame)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}

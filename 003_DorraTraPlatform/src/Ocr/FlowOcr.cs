using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using DorraTra.Core.Logging;
using WinRtOcrResult = Windows.Media.Ocr.OcrResult;

namespace DorraTra.Platform.Ocr
{
    // FlowOcrWord·FlowOcrLine 은 FlowOcrWordAndLine.cs 에 있다.

    /// <summary>
    /// 인식 결과와, 박스 좌표를 어떤 비트맵 기준으로 돌려줬는지. 축소·확대 없이 인식했다면
    /// <see cref="Scale"/> 은 1 — 크기를 바꿨다면 (좌표 ÷ Scale) 로 원본 좌표를 낸다.
    /// </summary>
    public sealed record FlowOcrResult(string Text, IReadOnlyList<FlowOcrLine> Lines, double Scale, int ImageWidth, int ImageHeight, string Language)
    {
        /// <summary>빈 결과.</summary>
        public static readonly FlowOcrResult Empty = new("", Array.Empty<FlowOcrLine>(), 1, 0, 0, "");

        /// <summary>줄 단위로 이어 붙인 본문. <see cref="Text"/> 는 OCR 이 돌려주는 '낱말' 단위라 줄바꿈이 사라진다 — 문장 단위 검사엔 이쪽.</summary>
        public string LinesText => string.Join("\n", Lines.Select(l => l.Text)).Trim();
    }

    /// <summary>
    /// WinRT OCR(Windows.Media.Ocr) 래퍼. 화면 캡쳐 한 장을 넘기면 박스까지 담긴 <see cref="FlowOcrResult"/> 를 돌려준다.
    /// </summary>
    public static class FlowOcr
    {
        /// <summary><c>OcrEngine.MaxImageDimension</c> 을 읽지 못할 때의 폴백 값(현재 Windows 빌드의 10,000).</summary>
        public const int FallbackMaxDimension = 10000;

        /// <summary>OCR 엔진이 받을 수 있는 이미지 한 변의 최대 픽셀(<c>OcrEngine.MaxImageDimension</c>). 한쪽이 이보다 크면 엔진은 <see cref="ArgumentException"/> 을 던진다.</summary>
        public static int MaxImageDimension
        {
            get
            {
                // The engine property can throw on systems without OCR support, so the fallback
                // keeps size fitting working.
                try { return (int)OcrEngine.MaxImageDimension; }
                catch (Exception ex)
                {
                    DiagLog.Warn("FlowOcr", $"MaxImageDimension 읽기 실패 → {FallbackMaxDimension}: {ex.Message}");
                    return FallbackMaxDimension;
                }
            }
        }

        /// <summary>
        /// 언어 이름을 WinRT 언어 태그로. OCR 프로파일의 문자열("ko" · "kor" · "chi_sim" 등)을
        /// 받아들인다 — "auto" 와 빈 값은 null. 모르는 이름은 손대지 않고 통과시킨다(태그가 곧 이름).
        /// </summary>
        public static string? MapLanguageToBcp47(string? language)
        {
            if (string.IsNullOrWhiteSpace(language)) return null;
            // Only the first name of a combined list such as "kor+eng" is used. Lowercasing lets
            // "KO-KR" match, and unknown names are passed through lowercased.
            var head = language.Split('+', ',', ';', ' ')[0].Trim().ToLowerInvariant();
            return head switch
            {
                "auto" or "" => null,
                "kor" or "ko" or "ko-kr" => "ko",
                "eng" or "en" or "en-us" => "en",
                "jpn" or "ja" or "ja-jp" => "ja",
                "zh" or "zh-cn" or "chi_sim" or "zh-hans" => "zh-Hans",
                "zh-tw" or "chi_tra" or "zh-hant" => "zh-Hant",
                _ => head,
            };
        }

        /// <summary>
        /// 설치된 언어 팩으로 엔진을 만든다 — 지정 언어 → (폴백 허용 시) 사용자 프로파일 언어 순.
        /// 하나도 없으면 null.
        /// </summary>
        public static OcrEngine? CreateEngine(string? language, bool allowFallback = true)
        {
            var tag = MapLanguageToBcp47(language);
            // A null tag, from "auto" or an empty name, skips the named attempt even when fallback
            // is off, so the profile language is still tried.
            if (!string.IsNullOrEmpty(tag))
            {
                var engine = TryCreate(tag);
                if (engine is not null) return engine;
                if (!allowFallback) return null;
            }
            return TryCreateFromProfile();
        }

        /// <summary>
        /// 기본 엔진 — 한국어 → 사용자 프로파일 → 영어 순. 어느 언어 팩도 없으면 null(OCR 경로 없음).
        /// </summary>
        public static OcrEngine? CreateDefault()
        {
            // The first engine that can be created wins, so Korean is preferred even when the user
            // profile lists other languages first.
            var engine = TryCreate("ko") ?? TryCreateFromProfile() ?? TryCreate("en");
            if (engine is null)
                DiagLog.Warn("Ocr", "Windows 글자 인식(OCR) 언어 팩이 없습니다(설정 › 시간 및 언어 › 언어에서 설치)");
            return engine;
        }

        /// <summary>해당 언어로 인식할 수 있는지 — 언어 이름(<see cref="MapLanguageToBcp47"/> 참고) 또는 BCP-47 태그를 받는다.</summary>
        public static bool IsLanguageInstalled(string? language)
        {
            var tag = MapLanguageToBcp47(language);
            // With no specific language requested, the answer is whether any recognizer is
            // installed at all.
            if (string.IsNullOrEmpty(tag)) return OcrEngine.AvailableRecognizerLanguages.Count > 0;
            return OcrEngine.IsLanguageSupported(new Language(tag));
        }

        /// <summary>OCR 언어 팩이 하나라도 있는지.</summary>
        public static bool IsAvailable
        {
            get
            {
                try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; }
                catch (Exception ex) { DiagLog.Warn("FlowOcr", "언어 목록 읽기 실패: " + ex.Message); return false; }
            }
        }

        private static OcrEngine? TryCreate(string tag)
        {
            try { return OcrEngine.TryCreateFromLanguage(new Language(tag)); }
            catch (Exception ex) { DiagLog.Warn("OCR", "TryCreateFromLanguage(" + tag + ") 실패: " + ex.Message); return null; }
        }

        private static OcrEngine? TryCreateFromProfile()
        {
            try { return OcrEngine.TryCreateFromUserProfileLanguages(); }
            catch (Exception ex) { DiagLog.Warn("OCR", "TryCreateFromUserProfileLanguages 실패: " + ex.Message); return null; }
        }

        /// <summary>
        /// <paramref name="maxDimension"/> 이내로 맞추는 등비 축소 크기(소수점은 버림, 최소 1px) —
        /// <paramref name="maxUpscale"/> 을 주면 그 배율까지만 확대한다(1은 확대 금지). 크기가 0 이하면 그대로(스케일 1).
        /// 이미 크기 이내이고 확대도 1이면 원본 그대로(스케일 1).
        /// </summary>
        public static (int Width, int Height, double Scale) FitWithin(int width, int height, int maxDimension, double maxUpscale = 1)
        {
            if (width <= 0 || height <= 0 || maxDimension <= 0)
                return (Math.Max(0, width), Math.Max(0, height), 1);
            // The upscale cap is floored at 1, so a maxUpscale below 1 never shrinks on its own.
            // Example: 20000×5000 with max 10000 gives scale 0.5, so the bitmap is 10000×2500.
            // 1000×500 with maxUpscale 3 and no size cap gives scale 3, so the bitmap is
            // 3000×1500.
            var scale = Math.Min(Math.Max(1, maxUpscale), (double)maxDimension / Math.Max(width, height));
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0) scale = 1;
            // A scale within 1e-9 of 1 counts as exactly 1, so callers can test scale != 1 to
            // decide whether to resize during decode.
            if (Math.Abs(scale - 1) < 1e-9) return (width, height, 1); // 이미 이내 → 재인코딩 생략
            // Truncation can give 0 for a very thin image, so each side is clamped to at least 1px
            // and to no more than maxDimension.
            return (Math.Clamp((int)(width * scale), 1, maxDimension),
                    Math.Clamp((int)(height * scale), 1, maxDimension),
                    scale);
        }

        /// <summary>
        /// 이미지 크기를 OCR 이 받을 수 있는 크기로 맞추는 방식 — OcrEngine 은 한 변이 <c>MaxImageDimension</c>
        /// (현재 Windows 빌드는 10,000) 을 넘으면 ArgumentException 을 던진다. 줄이면 작은 글씨의 획이 뭉개져
        /// 인식이 떨어지므로, 원본 픽셀을 유지하려는 호출자는 <see cref="AsIs"/> 를 쓴다.
        /// </summary>
        public enum FlowOcrFit { ShrinkToMax, AsIs }

        /// <summary>비트맵 한 장을 인식한다 — <paramref name="scale"/> 은 결과의 <see cref="FlowOcrResult.Scale"/> 로 실린다.</summary>
        public static async Task<FlowOcrResult> RecognizeAsync(OcrEngine engine, SoftwareBitmap bitmap, double scale = 1,
            CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(engine);
            ArgumentNullException.ThrowIfNull(bitmap);
            var recognized = await engine.RecognizeAsync(bitmap).AsTask(token).ConfigureAwait(false);
            // Boxes are in the pixels of the bitmap given here, and the scale is passed through
            // unchanged, so the caller must pass the factor actually applied.
            return ToResult(recognized, scale, bitmap.PixelWidth, bitmap.PixelHeight, engine.RecognizerLanguage?.LanguageTag ?? "");
        }

        /// <summary>
        /// 이미지를 이미 WinRT 스트림으로 가진 곳(이미지 카드 · 문서)의 엔트리포인트. 스트림에서 비트맵을 풀어
        /// 크기 맞춤·픽셀변환(Bgra8·Premultiplied) 후 <see cref="RecognizeAsync(OcrEngine, SoftwareBitmap, double, CancellationToken)"/> 에 넘긴다.
        /// </summary>
        /// <param name="maxUpscale">확대 상한 배율 — 글씨가 작은 캡쳐를 인식 전에 키워(보간) 인식률을 올린다. 1(기본)이면 확대 없음. 실제로 쓴 배율은 <see cref="FlowOcrResult.Scale"/> 에 담긴다.</param>
        public static async Task<FlowOcrResult> RecognizeStreamAsync(OcrEngine engine, IRandomAccessStream stream,
            FlowOcrFit fit = FlowOcrFit.ShrinkToMax, double maxUpscale = 1, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(engine);
            ArgumentNullException.ThrowIfNull(stream);
            var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(token).ConfigureAwait(false);
            int srcW = (int)decoder.PixelWidth, srcH = (int)decoder.PixelHeight;
            double decodeScale = 1;
            var transform = new BitmapTransform();
            if (fit == FlowOcrFit.ShrinkToMax || maxUpscale > 1)
            {
                // Under AsIs only upscaling is bounded, so the side limit is lifted and oversized
                // images go to the engine unchanged.
                int maxDim = fit == FlowOcrFit.ShrinkToMax ? MaxImageDimension : int.MaxValue;
                var (dstW, dstH, scale) = FitWithin(srcW, srcH, maxDim, maxUpscale);
                // The transform stays empty when no resize is needed, so the decode keeps the
                // source pixels and decodeScale stays 1.
                if (scale != 1)
                {
                    transform.ScaledWidth = (uint)dstW;
                    transform.ScaledHeight = (uint)dstH;
                    transform.InterpolationMode = BitmapInterpolationMode.Fant;
                    decodeScale = scale;
                }
            }
            // Exif orientation is applied here, so the box coordinates follow the rotated image
            // rather than the stored pixel layout.
            using var bitmap = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)
                .AsTask(token).ConfigureAwait(false);
            return await RecognizeAsync(engine, bitmap, decodeScale, token).ConfigureAwait(false);
        }

        /// <summary>메모리의 이미지 바이트(PNG/BMP)에서 인식한다.</summary>
        public static async Task<FlowOcrResult> RecognizeEncodedAsync(OcrEngine engine, byte[] encoded,
            FlowOcrFit fit = FlowOcrFit.ShrinkToMax, double maxUpscale = 1, CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(encoded);
            using InMemoryRandomAccessStream ras = new();
            await ras.WriteAsync(encoded.AsBuffer()).AsTask(token).ConfigureAwait(false);
            // The stream position is at the end after writing, so it must be rewound or the
            // decoder would read nothing.
            ras.Seek(0);
            return await RecognizeStreamAsync(engine, ras, fit, maxUpscale, token).ConfigureAwait(false);
        }

        /// <summary>디스크의 이미지 파일을 인식한다 — 인식용 축소 후 인식.</summary>
        public static async Task<FlowOcrResult> RecognizeFileAsync(OcrEngine engine, string path, CancellationToken token = default)
        {
            var file = await (await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask(token).ConfigureAwait(false)).OpenReadAsync().AsTask(token).ConfigureAwait(false);
            using (file)
                return await RecognizeStreamAsync(engine, file, FlowOcrFit.ShrinkToMax, 1, token).ConfigureAwait(false);
        }

        /// <summary>화면 캡쳐 원시 픽셀(BGRA8)을 복사한 비트맵으로 인식한다 — 축소·변환 없이 받은 픽셀 그대로 쓴다.</summary>
        public static async Task<FlowOcrResult> RecognizeBgraAsync(OcrEngine engine, byte[] bgra, int width, int height,
            CancellationToken token = default)
        {
            ArgumentNullException.ThrowIfNull(bgra);
            // The buffer length must match width × height × 4 bytes for Bgra8. The pixels are
            // copied, so the caller's array can be reused once this returns.
            using var bmp = SoftwareBitmap.CreateCopyFromBuffer(bgra.AsBuffer(), BitmapPixelFormat.Bgra8,
                width, height, BitmapAlphaMode.Premultiplied);
            return await RecognizeAsync(engine, bmp, 1, token).ConfigureAwait(false);
        }

        private static FlowOcrResult ToResult(WinRtOcrResult? r, double scale, int width, int height, string language)
        {
            // A null engine result becomes an empty result that still keeps the size, scale and
            // language.
            if (r is null)
                return new FlowOcrResult("", Array.Empty<FlowOcrLine>(), scale, width, height, language);
            var lines = new List<FlowOcrLine>(r.Lines.Count);
            foreach (var line in r.Lines)
            {
                var words = new List<FlowOcrWord>(line.Words.Count);
                foreach (var w in line.Words)
                {
                    var b = w.BoundingRect;
                    words.Add(new FlowOcrWord(w.Text ?? "", b.X, b.Y, b.Width, b.Height));
                }
                lines.Add(new FlowOcrLine(line.Text ?? "", words));
            }
            return new FlowOcrResult(r.Text ?? "", lines, scale, width, height, language);
        }
    }

    /// <summary>
    /// 창 캡쳐를 건너뛰고 파일을 직접 인식한다(이미지 · PDF) — OCR 엔진은 공유 싱글톤.
    /// 결과는 줄바꿈 포맷의 본문이다.
    /// </summary>
    public static class FlowOcrDocuments
    {
        /// <summary>PDF 한 권에서 인식하는 최대 페이지 수.</summary>
        public const int MaxPages = 40;

        /// <summary>PDF 페이지를 이 폭(px)으로 렌더해 인식한다.</summary>
        public const uint RenderWidth = 2000;

        /// <summary>
        /// The default engine is created once on first use. A null result is also cached, so
        /// installing a language pack needs a process restart.
        /// </summary>
        private static readonly Lazy<OcrEngine?> Engine = new(CreateEngine);

        /// <summary>OCR 사용 가능 여부 — 공유 엔진을 만들 수 있었는지.</summary>
        public static bool IsAvailable => Engine.Value is not null;

        private static OcrEngine? CreateEngine()
        {
            var e = FlowOcr.CreateDefault();
            if (e is not null) DiagLog.Info("Ocr", "Windows OCR 엔진: " + e.RecognizerLanguage?.LanguageTag);
            return e;
        }

        /// <summary>이미지 파일 하나 → 줄바꿈 포맷 본문(동기).</summary>
        public static string RecognizeImageFile(string path)
            => FlowOcr.RecognizeFileAsync(Engine.Value ?? throw new InvalidDataException("'" + Path.GetFileName(path) + "': 이 PC 에 Windows 글자 인식(OCR) 언어 팩이 없습니다."), path).GetAwaiter().GetResult().LinesText;

        /// <summary>
        /// PDF 에서 요청한 페이지(0부터, <paramref name="pageIndices"/>)만 렌더해 인식한다 — 돌려준 맵의 키는 같은
        /// 0부터의 쪽 번호. 요청은 앞에서부터 최대 <see cref="MaxPages"/>개까지 본다. 한 쪽이 실패하면 로그를 남기고
        /// 그 쪽은 건너뛴다(전체를 실패로 내지 않음).
        /// </summary>
        public static IReadOnlyDictionary<int, string> RecognizePdfPages(string path, IReadOnlyList<int> pageIndices)
        {
            var result = new Dictionary<int, string>();
            var engine = Engine.Value;
            if (engine is null || pageIndices.Count == 0) return result;
            // These run synchronously. Open or load failures are not caught here and reach the
            // caller, unlike per-page failures.
            var doc = StorageFile.GetFileFromPathAsync(Path.GetFullPath(path)).AsTask().GetAwaiter().GetResult();
            var pdf = PdfDocument.LoadFromFileAsync(doc).AsTask().GetAwaiter().GetResult();
            // The page cap applies to the requested list, so out-of-range or duplicate indices
            // still use up the 40 slots.
            foreach (var pageIndex in pageIndices.Take(MaxPages))
            {
                if (pageIndex < 0 || pageIndex >= (int)pdf.PageCount) continue;
                try
                {
                    using var pdfPage = pdf.GetPage((uint)pageIndex);
                    using InMemoryRandomAccessStream ras = new();
                    // Only the width is set, so the height follows the page aspect ratio. A very
                    // tall page is then shrunk to the engine limit by ShrinkToMax.
                    var options = new PdfPageRenderOptions { DestinationWidth = RenderWidth };
                    pdfPage.RenderToStreamAsync(ras, options).AsTask().GetAwaiter().GetResult();
                    ras.Seek(0);
                    var text = FlowOcr.RecognizeStreamAsync(engine, ras).GetAwaiter().GetResult().LinesText;
                    // Blank pages produce no key, so callers must treat a missing key as "no text"
                    // as well as "failed".
                    if (!string.IsNullOrWhiteSpace(text)) result[pageIndex] = text;
                }
                catch (Exception ex) { DiagLog.Warn("Ocr", $"PDF {pageIndex + 1}쪽 글자 인식 실패({Path.GetFileName(path)}): {ex.Message}"); }
            }
            return result;
        }
    }
}

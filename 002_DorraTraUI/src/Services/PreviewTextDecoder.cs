using System.Text;
using DorraTra.Core.Text;

namespace DorraTra.UI.Services;

/// <summary>
/// 텍스트 파일 미리보기용 바이트 → 문자열 디코딩. 순서가 곧 정책:
/// BOM(UTF-32 LE / UTF-8 / UTF-16 LE·BE) → BOM 없는 UTF-16 짐작 → 엄격한 UTF-8 → CP949 → Latin-1.
/// 순수 함수 — UI 없이 단위 테스트된다.
/// </summary>
internal static class PreviewTextDecoder
{
    /// <summary>
    /// 디코딩 결과 — 화면에는 <see cref="Text"/> 를, 인코딩 표시에는 <see cref="EncodingName"/> 을 쓴다.
    /// </summary>
    internal readonly record struct Result(string Text, string EncodingName);

    /// <summary>BOM 감지 — 길이를 반환한다(0 = BOM 없음). <paramref name="name"/> = 상태줄 라벨(없으면 빈 문자열).</summary>
    internal static int DetectBom(ReadOnlySpan<byte> b, out string name)
    {
        // UTF-32 LE is tested before UTF-16 LE because its mark begins with the same FF FE. In the
        // other order, a UTF-32 file would decode as UTF-16.
        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0x00 && b[3] == 0x00)
        {
            name = "UTF-32 LE";
            return 4;
        }
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
        {
            name = "UTF-8 BOM";
            return 3;
        }
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
        {
            name = "UTF-16 LE";
            return 2;
        }
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
        {
            name = "UTF-16 BE";
            return 2;
        }
        name = string.Empty;
        return 0;
    }

    /// <summary>
    /// 짝/홀 바이트 분포 기반 UTF-16 (LE/BE) BOM 없는 짐작. 한쪽 바이트가 30% 넘게 <c>\0</c> 이고 반대쪽은 5% 미만이면 그쪽으로.
    /// 앞 4KB 만 본다.
    /// </summary>
    internal static Encoding? GuessUtf16WithoutBom(ReadOnlySpan<byte> b)
    {
        // This rounds down to an even count so every pair is complete. For example, 4097 bytes
        // gives 4096, and 7 gives 6.
        var sample = Math.Min(b.Length, 4096) & ~1;
        // Fewer than two pairs are too few to judge, so no guess is made.
        if (sample < 4)
        {
            return null;
        }
        var evenZeros = 0;
        var oddZeros = 0;
        for (var i = 0; i < sample; i += 2)
        {
            if (b[i] == 0)
            {
                evenZeros++;
            }
            if (b[i + 1] == 0)
            {
                oddZeros++;
            }
        }
        var pairs = sample / 2;
        // A 4096-byte sample has 2048 pairs and needs more than 614 zero bytes on one side and at
        // most 102 on the other. The 5% side is multiplied out, since pairs / 20 is 0 below 20 pairs
        // and would refuse every short sample.
        if (oddZeros > pairs * 3 / 10 && evenZeros * 20 < pairs)
        {
            return Encoding.Unicode;
        }
        if (evenZeros > pairs * 3 / 10 && oddZeros * 20 < pairs)
        {
            return Encoding.BigEndianUnicode;
        }
        return null;
    }

    /// <summary>
    /// 바이트 → 문자열. <paramref name="length"/> = 읽을 길이(<c>data.Length</c> 로 제한된다).
    /// <paramref name="truncated"/> = 잘린 끝의 미완성 다중 바이트 시퀀스를 떼어 U+FFFD 가 생기지 않게 한다.
    /// UTF-8 로 읽을 수 없을 때만 CP949 로 폴백하고 그것도 실패면 Latin-1.
    /// </summary>
    internal static Result Decode(byte[] data, int length, bool truncated)
    {
        length = Math.Clamp(length, 0, data.Length);
        var span = new ReadOnlySpan<byte>(data, 0, length);
        if (length == 0)
        {
            return new Result(string.Empty, "UTF-8");
        }

        var bom = DetectBom(span, out var bomName);
        if (bom > 0)
        {
            // Only the UTF-8 mark reaches the default branch. The body no longer holds the mark,
            // so it is not shown.
            var bomEncoding = bomName switch
            {
                "UTF-32 LE" => Encoding.UTF32,
                "UTF-16 LE" => Encoding.Unicode,      // UTF-16 LE
                "UTF-16 BE" => Encoding.BigEndianUnicode,
                _ => new UTF8Encoding(false)
            };
            var body = span[bom..];
            if (truncated)
            {
                body = TrimPartialUnit(body, bomEncoding);
            }
            return new Result(bomEncoding.GetString(body), bomName);
        }

        // UTF-16 BOM 없는 경우 — 짝/홀 바이트의 0 분포로 짐작.
        if (GuessUtf16WithoutBom(span) is { } utf16)
        {
            // A trailing odd byte is dropped so the last character is not half a code unit.
            var body = truncated ? span[..(span.Length & ~1)] : span;
            return new Result(utf16.GetString(body), utf16.CodePage == 1200 ? "UTF-16 LE" : "UTF-16 BE");
        }

        // The tail is trimmed only when the data was cut. An untruncated broken tail makes strict
        // decoding throw and moves on to CP949.
        var utf8Body = truncated ? TrimPartialUtf8(span) : span;
        try
        {
            var strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
            return new Result(strict.GetString(utf8Body), "UTF-8");
        }
        catch (DecoderFallbackException)
        {
            // UTF-8 로 다 못 읽는 바이트열 — 아래에서 CP949(EUC-KR)로 다시 읽는다.
        }

        // On .NET, code page 949 exists only after a code-pages provider is registered, so this
        // must precede GetEncoding.
        TextEncodingDetector.EnsureCodePagesRegistered();
        try
        {
            var enc = Encoding.GetEncoding(
                949,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
            var kbBody = truncated ? TrimPartialDbcs(span) : span;
            return new Result(enc.GetString(kbBody), "CP949");
        }
        catch (Exception ex) when (ex is DecoderFallbackException or ArgumentException or NotSupportedException)
        {
            // CP949 를 못 읽는 바이트열 — 바이트 1:1 대응 폴백(전체 바이트가 화면에 남는 Latin-1)
            return new Result(Encoding.Latin1.GetString(span), "Latin-1");
        }
    }

    /// <summary>
    /// 끝에서 잘린 UTF-8 다중 바이트 시퀀스를 떼어낸다 — 마지막 선두 바이트가 요구하는 길이를 다 갖췄으면 그대로 둔다.
    /// </summary>
    internal static ReadOnlySpan<byte> TrimPartialUtf8(ReadOnlySpan<byte> b)
    {
        // At most 4 bytes are checked, the longest UTF-8 sequence. For a body ending "E4 B8", E4
        // needs 3 bytes but only 2 are present, so both are cut.
        for (var back = 1; back <= Math.Min(4, b.Length); back++)
        {
            var c = b[b.Length - back];
            if ((c & 0xC0) != 0x80)
            {
                // Invalid lead bytes count as length 1 and are left for the strict decoder to
                // reject.
                var need = (c & 0x80) == 0 ? 1
                    : (c & 0xE0) == 0xC0 ? 2
                    : (c & 0xF0) == 0xE0 ? 3
                    : (c & 0xF8) == 0xF0 ? 4
                    : 1;
                if (back >= need)
                {
                    return b;
                }
                return b[..(b.Length - back)];
            }
        }
        return b;
    }

    /// <summary>
    /// CP949 2바이트 구간을 앞에서부터 따라가 끝에 남은 선두 바이트 하나(짝 잃은 절반)를 떼어낸다.
    /// </summary>
    private static ReadOnlySpan<byte> TrimPartialDbcs(ReadOnlySpan<byte> b)
    {
        var i = 0;
        while (i < b.Length)
        {
            // Stepping by pairs keeps a trail byte, which may also lie in 0x81–0xFE, from being
            // read as a lead.
            if (b[i] is >= 0x81 and <= 0xFE)
            {
                if (i + 1 >= b.Length)
                {
                    return b[..i];
                }
                i += 2;
            }
            else
            {
                i++;
            }
        }
        return b; // 모호한 꼬리 없음
    }

    /// <summary>
    /// 인코딩 단위에 맞춰 잘린 꼬리를 떼어낸다 — UTF-16 은 2바이트, UTF-32 는 4바이트 단위, 그 밖은 UTF-8 규칙.
    /// </summary>
    private static ReadOnlySpan<byte> TrimPartialUnit(ReadOnlySpan<byte> b, Encoding enc)
    {
        if (enc.CodePage is 1200 or 1201)
        {
            return b[..(b.Length & ~1)];
        }
        if (enc.CodePage == 12000)
        {
            // This rounds down to a multiple of 4. For example, 10 bytes gives 8.
            return b[..(b.Length & ~3)];
        }
        return TrimPartialUtf8(b);
    }

    /// <summary>
    /// 줄 수 계산 — \n / \r / \r\n 셋을 줄바꿈으로 센다; 빈 문자열 = 0.
    /// </summary>
    internal static int CountLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        // Text without breaks is one line. A trailing break adds one, so "a\n" gives 2.
        var lines = 1;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                lines++;
            }
            else if (text[i] == '\r')
            {
                // "\r\n" counts once. A lone "\r", including one at the very end, counts as a
                // break.
                if (i + 1 >= text.Length || text[i + 1] != '\n')
                {
                    lines++;
                }
            }
        }
        return lines;
    }
}

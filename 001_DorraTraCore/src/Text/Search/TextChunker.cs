namespace DorraTra.Core.Text.Search;

/// <summary>
/// 문서를 검색 가능 단위(청크)로 나누는 분할기 — 단락 경계를 보존하고 목표 크기 + 오버랩으로 자른다.
/// </summary>
public sealed record TextChunk(int Index, string Text, int StartOffset, string Heading);

public static class TextChunker
{
    /// <param name="targetChars">청크 목표 길이(글자수)</param>
    /// <param name="overlap">인접 청크가 겹치는 글자수</param>
    public static IReadOnlyList<TextChunk> Chunk(string text, int targetChars = 700, int overlap = 120)
    {
        var chunks = new List<TextChunk>();
        if (string.IsNullOrWhiteSpace(text)) return chunks;
        // Line endings become '\n' so line and "\n\n" paragraph searches work; StartOffset refers
        // to this normalized text.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (targetChars < 100) targetChars = 100;
        if (overlap < 0) overlap = 0;
        // Overlap is clamped to [0, targetChars/2]; with the minimum of 100 that allows at most
        // 50.
        if (overlap > targetChars / 2) overlap = targetChars / 2;

        var fences = FenceSpans(text);   // 코드블록 범위 [start, end)
        int start = 0;
        int chunkIndex = 0;
        string? heading = null;
        int headingSearchFrom = 0;
        while (start < text.Length)
        {
            // 청크 시작 줄까지의 마지막 헤딩을 청크의 제목으로 기록한다
            int linePos = start;
            // When a chunk starts at a line start, its first line is included, so a chunk opening
            // on a heading gets that heading.
            if (start == 0 || text[start - 1] == '\n')
            {
                int lineEnd = text.IndexOf('\n', start);
                linePos = lineEnd < 0 ? text.Length : lineEnd + 1;
            }
            heading = LatestHeading(text, headingSearchFrom, linePos, heading);
            // When overlap moves the next start before this point, the range is empty and the
            // previous heading carries over.
            headingSearchFrom = linePos;

            int limit = Math.Min(text.Length, start + targetChars);
            int end = limit;
            if (end < text.Length)
            {
                end = FindBoundary(text, start, limit, fences);
            }

            string piece = text[start..end].Trim();
            // Whitespace-only pieces take no index, so Index stays contiguous, and StartOffset is
            // the untrimmed start.
            if (piece.Length > 0) chunks.Add(new TextChunk(chunkIndex++, piece, start, heading));

            if (end >= text.Length) break;
            // 다음 시작 = end - overlap, 단 전진 보장, 코드블록 중간 시작 회피
            int next = end - overlap;
            // When overlap would not move forward, the next chunk starts at end with no overlap.
            if (next <= start) next = end;
            foreach (var (from, to) in fences)
            {
                // A start inside a code block that ends within this chunk jumps to the block's
                // end.
                if (next > from && next < to && to <= end) { next = to; break; }
            }
            int snapped = AdvanceToBoundary(text, next, end);
            // Progress is guaranteed: if snapping does not pass start, the next chunk begins at
            // end.
            start = snapped > start ? snapped : end;
        }
        return chunks;
    }

    /// <summary>limit 에서 가장 가까운 자연 경계(단락→문장→줄→공백) 를 찾는다. 찾지 못하면 limit.</summary>
    private static int FindBoundary(string text, int start, int limit, List<(int Start, int End)> fences)
    {
        // Example: start=0, limit=700 gives minEnd=233. The 60 floor applies when the span is
        // below 180.
        int minEnd = start + Math.Max(60, (limit - start) / 3);   // 목표 길이의 1/3 미만이 되도록 끊지 않는다
        foreach (var (from, to) in fences)
        {
            if (limit <= from || limit >= to) continue;
            if (from >= minEnd) return from;   // limit 이 블록 내부이고 블록 입구가 청크 안 — 그 앞에서 자른다
            if (to - start > (limit - start) * 2) break;   // limit 이 블록 내부지만 블록이 너무 긺 — 뒤쪽 경계 탐색으로
            // Cutting after the block can make a chunk up to twice the target length.
            return Math.Min(text.Length, to);                // 겹치는 블록 — 블록 뒤에서 자른다
        }
        // The cut goes after the blank line, so the next paragraph starts the new chunk.
        int para = text.LastIndexOf("\n\n", limit - 1, limit - start, StringComparison.Ordinal);
        if (para >= minEnd) return para + 2;
        for (int i = limit - 1; i >= minEnd; i--)
        {
            char c = text[i];
            if (c is '.' or '!' or '?' or '。' or '！' or '？')
            {
                // 숫자 사이 마침표(342.2)는 문장 경계가 아니다 — 끊으면 숫자가 두 청크로 쪼개진다
                if (c == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1]) && i > 0 && char.IsDigit(text[i - 1]))
                    continue;
                return i + 1;
            }
        }
        int line = text.LastIndexOf('\n', limit - 1, limit - start);
        if (line >= minEnd) return line + 1;
        int space = text.LastIndexOf(' ', limit - 1, limit - start);
        if (space >= minEnd) return space + 1;
        // With no boundary past minEnd, the cut is hard at limit and may split a word.
        return limit;
    }

    /// <summary>청크 시작이 문장/줄 사이로 넘어가도록 가볍게 맞춘다(다음 청크가 고아가 되지 않게).</summary>
    private static int AdvanceToBoundary(string text, int from, int max)
    {
        for (int i = from; i < max; i++)
        {
            char c = text[i];
            if (c == '\n') return i + 1;
            if (c is '.' or '!' or '?' or '。')
            {
                // Punctuation counts only when whitespace follows inside max, so "3.14" is not a
                // boundary.
                if (i + 1 < max && char.IsWhiteSpace(text[i + 1])) return i + 1;
            }
        }
        // With no boundary found, the start stays at from.
        return from;
    }

    /// <summary>``` 코드블록 범위를 [start, end) 로 — 닫히지 않은 블록은 문서 끝까지</summary>
    private static List<(int Start, int End)> FenceSpans(string text)
    {
        var spans = new List<(int, int)>();
        int pos = 0;
        while (true)
        {
            // Markers pair in order of appearance, anywhere within a line.
            int open = text.IndexOf("```", pos, StringComparison.Ordinal);
            if (open < 0) break;
            int close = text.IndexOf("```", open + 3, StringComparison.Ordinal);
            if (close < 0) { spans.Add((open, text.Length)); break; }
            spans.Add((open, close + 3));
            pos = close + 3;
        }
        return spans;
    }

    /// <summary>[from, to) 구간의 줄 중 마지막 헤딩을 찾는다 — 없으면 current 유지</summary>
    private static string? LatestHeading(string text, int from, int to, string? current)
    {
        int i = from;
        while (i < to)
        {
            int nl = text.IndexOf('\n', i);
            // A line that runs past to is cut off at to.
            if (nl < 0 || nl > to) nl = to;
            var line = text.AsSpan(i, nl - i).Trim();
            if (IsHeading(line))
                current = line.ToString().TrimStart('#', ' ');
            i = nl + 1;
        }
        return current;
    }

    private static bool IsHeading(ReadOnlySpan<char> line)
    {
        if (line.Length > 80 || line.Length == 0) return false;
        if (line[0] == '#') return true;                          // # / ## / ###
        int i = 0;                                                // 번호 헤딩(1.1) / 제N장,제N조
        while (i < line.Length && (char.IsDigit(line[i]) || line[i] == '.')) i++;
        // "1.1 Overview" counts as a heading, but "1. Do this." does not because it ends with a
        // period.
        if (i > 0 && i < line.Length && line[i] == ' '
            && !line.EndsWith(".") && !line.EndsWith("。"))
            return true;
        // Lines like 제N장 or 제N조 count as headings.
        return line.StartsWith("제") && line.Length > 2 && char.IsDigit(line[1])
               && (line.IndexOf('장') >= 0 || line.IndexOf('조') >= 0);
    }
}

namespace DorraTra.Core.Text.Search;

/// <summary>
/// 한글·CJK 글자열 토크나이저 — 조사가 붙은 단어("정산서를", "결제함과")를 잡으려 2-그램으로
/// 쪼갠다. 인덱서·검색기가 같은 정의를 쓰면 질의와 문서의 토큰이 맞는다.
/// CJK가 아닌 글자·숫자 덩어리는 소문자로 한 토큰(한 글자는 숫자일 때만).
/// </summary>
public static class CjkTokenizer
{
    public static IReadOnlyList<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text)) return tokens;
        var run = new System.Text.StringBuilder();
        bool runIsCjk = false;

        void Flush()
        {
            if (run.Length == 0) return;
            string s = run.ToString();
            run.Clear();
            if (runIsCjk)
            {
                // A single CJK character cannot form a bigram, so it is kept whole as its own
                // token.
                if (s.Length == 1) { tokens.Add(s); return; }   // 한 글자 덩어리 보존
                // 짧은 덩어리(3~4자)는 전체도 토큰으로 넣어 완전 일치가 위로 오게 한다.
                if (s.Length is >= 3 and <= 4) tokens.Add(s);
                // Bigrams overlap, e.g. "정산서를" gives the whole word, then 정산, 산서 and 서를.
                for (int k = 0; k + 1 < s.Length; k++) tokens.Add(s.Substring(k, 2));
            }
            else if (s.Length >= 2 || char.IsDigit(s[0]))
                tokens.Add(s.ToLowerInvariant());
        }

        foreach (char ch in text)
        {
            bool cjk = IsCjk(ch);
            // Underscore continues a token, so snake_case stays one token; any other symbol or
            // whitespace ends the current run.
            if (!cjk && !char.IsLetterOrDigit(ch) && ch != '_') { Flush(); continue; }
            // A switch between CJK and non-CJK ends the run, so "abc정산" becomes abc and 정산.
            if (run.Length > 0 && cjk != runIsCjk) Flush();
            runIsCjk = cjk;
            run.Append(ch);
        }
        Flush();
        return tokens;
    }

    // 한글 완성음절·자모 + CJK 통합한자 + 가나 + 반각 가나
    internal static bool IsCjk(char c) =>
        (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0x1100 && c <= 0x11FF) || (c >= 0x3130 && c <= 0x318F) ||
        (c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0x3040 && c <= 0x30FF) ||
        (c >= 0xFF66 && c <= 0xFF9F);
}

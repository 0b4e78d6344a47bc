using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace DorraTra.Core.Text;

/// <summary>
/// HTML → 텍스트 변환(웹 페이지 읽기 기능 본체)
/// — script/style/noscript 제거 → 블록 태그(p·div·h1~6·section·article·header·footer·
/// table·blockquote·pre) 여는 태그 → \n\n, br·li·tr 및 블록 닫는 태그 → \n, td/th 닫힘 → " | ",
/// 나머지 태그 제거 후 HTML 엔터티 디코딩, 줄 끝의 셀 구분자 제거, 줄별 다듬어 빈 줄은 한 줄까지(문단 구분 유지).
/// </summary>
public static class HtmlText
{
    // 한 번만 만들어 재사용하려고 static + RegexOptions.Compiled
    private static readonly Regex ScriptStyle = new("<(script|style|noscript)[^>]*>.*?</\\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Opening block tags become a blank line so paragraphs stay separated after JoinParagraphs
    /// collapses extra blank lines.
    /// </summary>
    private static readonly Regex ParaOpenTags = new("<(p|div|h[1-6]|section|article|header|footer|table|blockquote|pre)(\\s[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LineTags = new("<(br|li|tr)(\\s[^>]*)?/?>|</(p|div|h[1-6]|section|article|header|footer|table|blockquote|pre)\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CellCloseTags = new("</t[dh]\\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TrailingCellBar = new("[ \\t]*\\|[ \\t]*(\\r?\\n)", RegexOptions.Compiled);
    private static readonly Regex AnyTag = new("<[^>]+>", RegexOptions.Compiled);

    public static string StripTags(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Script, style and noscript bodies are removed first, before the generic tag strip would
        // leave their contents behind as text.
        string s = ScriptStyle.Replace(html, " ");
        s = ParaOpenTags.Replace(s, "\n\n");
        // Cell closings are replaced before line tags, so a row reads as "a | b | " and the
        // trailing bar is removed later.
        s = CellCloseTags.Replace(s, " | ");
        s = LineTags.Replace(s, "\n");
        s = AnyTag.Replace(s, " ");
        // Decoding happens after tags are stripped, so an encoded &lt; in the text is not mistaken
        // for a tag.
        s = WebUtility.HtmlDecode(s);
        // Removes the bar left by the last cell of a row before the newline.
        s = TrailingCellBar.Replace(s, "\n");
        return JoinParagraphs(TextEncodingDetector.NormalizeNewlines(s).Split('\n'));
    }

    /// <summary>
    /// 줄 다듬기 — 공백만 있는 줄은 빈 줄, 연속 빈 줄은 한 줄로(문단 사이 한 줄 유지),
    /// 선두·후미 빈 줄 제거.
    /// </summary>
    public static string JoinParagraphs(IEnumerable<string> lines)
    {
        var body = new StringBuilder();
        bool blankPending = true;             // 아직 본문 줄이 없으면 선두 빈 줄 무시
        foreach (string raw in lines)
        {
            string l = raw.Trim();
            if (l.Length == 0) { blankPending = true; continue; }
            // A run of blank lines between text lines produces exactly one empty line, and
            // trailing blanks are never appended.
            if (body.Length > 0) body.Append(blankPending ? "\n\n" : "\n");
            body.Append(l);
            blankPending = false;
        }
        return body.ToString();
    }
}

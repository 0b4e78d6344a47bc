using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DorraTra.Platform.Ai;

/// <summary>
/// Sage 응답 해석. 모든 함수는 순수(I/O 없음)하다.
/// UI·서비스는 여기의 결과를 소비한다. <br/>
/// 범위: 추출·정규화·YES/NO·숫자·선택지 매칭·
/// JSON(형태를 알 때만)·스키마 검증(부분집합)·이미지 거부 감지.
/// </summary>
public static class SageAnswer
{
    /// <summary>
    /// Answers longer than this are cut, which bounds all later regex and parse work.
    /// </summary>
    public const int MaxAnswerChars = 8000;
    /// <summary>
    /// Shared by the bracket matcher, both parsers and Validate, so all agree on the nesting cap.
    /// </summary>
    public const int MaxJsonDepth = 32;

    /// <summary>본문 추출 + 최종 응답 제한. &lt;think&gt; 안의 JSON을 답으로 오인하지 않도록 먼저 벗긴다.</summary>
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // The last closing tag wins, so several think blocks are all dropped; searching for the
        // first would leave later reasoning in the answer.
        int end = s.LastIndexOf("</think>", StringComparison.OrdinalIgnoreCase);
        if (end >= 0) s = s[(end + "</think>".Length)..];
        else if (s.TrimStart().StartsWith("<think>", StringComparison.OrdinalIgnoreCase)) return ""; // 미닫힘
        s = s.Trim();
        return s.Length <= MaxAnswerChars ? s : s[..MaxAnswerChars];
    }

    /// <summary>
    /// 선택지 매칭: 전체 일치 → 유일한 부분 일치(더 긴 다른 선택지에
    /// 포함됐으면 무시 — "Esc"→"Escape") → null(사용자 선택).
    /// </summary>
    public static string? MatchChoice(string answer, IReadOnlyList<string> choices)
    {
        if (choices.Count == 0) return null;
        var a = TrimDecor(UnwrapAnswer(answer));
        foreach (var c in choices)
            if (string.Equals(TrimDecor(c), a, StringComparison.OrdinalIgnoreCase)) return c;
        var hits = choices.Where(c => TrimDecor(c).Length > 0 && a.Contains(TrimDecor(c), StringComparison.OrdinalIgnoreCase)).ToList();
        // A hit is dropped when a longer hit contains it, so "Esc" gives way to "Escape" when both
        // appear in the answer.
        hits = hits.Where(h => !hits.Any(o => !ReferenceEquals(o, h)
            && TrimDecor(o).Length > TrimDecor(h).Length && TrimDecor(o).Contains(TrimDecor(h), StringComparison.OrdinalIgnoreCase))).ToList();
        // Two or more unrelated hits are ambiguous, so the result is null and the user picks.
        return hits.Count == 1 ? hits[0] : null;
    }

    /// <summary>
    /// 장식 제거 — 따옴표·*·.·。·!·「」 를 벗긴다.
    /// </summary>
    static string TrimDecor(string s) => (s ?? "").Trim().Trim('"', '\'', '`', '.', '。', '!', '*', ' ', '「', '」');

    static readonly HashSet<string> YesWords = new(StringComparer.Ordinal)
    { "예", "네", "응", "맞습니다", "맞아요", "맞음", "그렇습니다", "yes", "y", "true", "참", "o" };
    static readonly HashSet<string> NoWords = new(StringComparer.Ordinal)
    { "아니오", "아니요", "아니", "아닙니다", "아니에요", "no", "n", "false", "거짓", "x" };

    /// <summary>
    /// YES/NO 제약의 첫 단어 판정 — "예."·"네!"는 참, "No."는 거짓,
    /// "maybe"는 null(호출자가 무효 처리). 앞뒤 장식은 벗긴다.
    /// </summary>
    public static bool? ParseYesNo(string answer)
    {
        var a = TrimDecor(answer);
        if (a.Length == 0) return null;
        // The wrapper is peeled only after the empty check, so a reply like {"answer":"예"} is
        // judged by its inner value.
        a = TrimDecor(UnwrapAnswer(a));
        // Only the leading run of letters and digits counts, e.g. "네, 맞아요" gives "네" and "yes!"
        // gives "yes".
        var first = Regex.Match(a, @"^[\p{L}\p{N}]+").Value.ToLowerInvariant();
        if (first.Length == 0) return null;
        return YesWords.Contains(first) ? true : NoWords.Contains(first) ? false : null;
    }

    /// <summary>
    /// 숫자 추출. 첫 숫자 덩어리 — "3,000원"→3000(천단위 구분),
    /// "-2.5"→-2.5. 어디에도 없으면 null. InvariantCulture로 해석한다.
    /// </summary>
    public static double? ExtractNumber(string answer)
    {
        // The grouped form comes first so "3,000" reads as 3000 and not 3; a comma not followed by
        // three digits ends the match, e.g. "1,23" gives 1.
        var m = Regex.Match(UnwrapAnswer(answer ?? ""), @"-?\d{1,3}(?:,\d{3})+(?:\.\d+)?|-?\d+(?:\.\d+)?");
        return m.Success && double.TryParse(m.Value.Replace(",", ""),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// 선택지 목록 분리 — 줄 단위로 나누고, 공백 없는 줄은 쉼표로도 나눈다.
    /// 빈 항목은 버리고 대소문자 무시로 중복을 없애며 최대 50개까지.
    /// </summary>
    public static List<string> SplitChoices(string raw) =>
        (raw ?? "").Split(LineBreaks, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(l => l.Contains(',') && !l.Contains(' ') ? l.Split(',') : new[] { l })
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(50)
            .ToList();

    static readonly char[] LineBreaks = { '\r', '\n' };

    /// <summary>
    /// JSON 추출. 펜스가 있으면 펜스 안만 본다. 전체 파싱에 실패하면
    /// 앞에서부터 최대 20개의 오프너에 대해 짝이 맞는 조각을 파싱해 본다.
    /// </summary>
    public static JsonNode? ExtractJson(string answer)
    {
        var text = Normalize(answer);
        if (text.Length == 0) return null;
        var fence = Regex.Match(text, @"```(?:json)?\s*(.+?)```", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (fence.Success) text = fence.Groups[1].Value.Trim();
        var direct = TryParse(text);
        if (direct != null) return direct;
        var sf = 0;
        // At most 20 openers are tried, which bounds the parse attempts on long replies full of
        // brackets.
        for (var idx = text.AsSpan().IndexOfAny(JsonOpeners); idx >= 0 && sf++ < 20; )
        {
            var end = MatchBracket(text, idx);
            // A depth overflow from one opener also happens from any earlier opener that contains
            // it, so scanning further cannot succeed.
            if (end == -2) return null;   // 32깊이 초과 — 다른 브라켓에서도 안 끝난다
            if (end > idx && TryParse(text[idx..(end + 1)]) is { } n) return n;
            var next = text.AsSpan(idx + 1).IndexOfAny(JsonOpeners);
            // Scanning restarts one past the current opener, so a nested opener inside a failed
            // fragment is still tried on its own.
            idx = next < 0 ? -1 : idx + 1 + next;
        }
        return null;
    }

    /// <summary>
    /// text[start](오프너)에 대응하는 닫힘. 문자열·이스케이프 안은 건너뛴다.
    /// -1 = 닫히지 않음, -2 = 깊이 초과(32 — ExtractJson의 조기 중단 근거).
    /// </summary>
    static int MatchBracket(string s, int start)
    {
        int depth = 0;
        bool str = false, esc = false;
        for (int i = start; i < s.Length; i++)
        {
            var c = s[i];
            if (str)
            {
                if (esc) esc = false;
                else if (c == '\\') esc = true;
                else if (c == '"') str = false;
            }
            else if (c == '"') str = true;
            else if (c is '[' or '{') { if (++depth > MaxJsonDepth) return -2; }
            else if (c is ']' or '}') { if (--depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>
    /// `{&quot;answer&quot;: …}` 래퍼 벗김 — 문자열은 다듬은 값, 숫자는 원문 그대로,
    /// 참/거짓은 "true"/"false", 그 밖의 값은 응답 원문 그대로.
    /// </summary>
    public static string UnwrapAnswer(string content)
    {
        var c = (content ?? "").Trim();
        // "answer"가 없거나 객체가 아니면 본문을 그대로 돌려준다
        if (c is not ['{', ..]) return content ?? "";
        try
        {
            using var doc = JsonDocument.Parse(c, new JsonDocumentOptions { MaxDepth = MaxJsonDepth });
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("answer", out var a))
                return a.ValueKind switch
                {
                    JsonValueKind.String => (a.GetString() ?? "").Trim(),
                    JsonValueKind.Number => a.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => content ?? "",
                };
        }
        catch (JsonException) { }
        return content ?? "";
    }

    internal static JsonNode? TryParse(string text)
    {
        // Trailing commas are accepted because model output often has them; the depth cap matches
        // MatchBracket.
        try { return JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { MaxDepth = MaxJsonDepth, AllowTrailingCommas = true }); }
        catch (JsonException) { return null; }
    }

    // ---- %type 해석 ----

    /// <summary>
    /// 형태에 맞게 해석. 성공 (해석된 값 | null+이유).
    /// 호출자(Sage)는 이유가 있을 때의 동작을 결정한다(재시도 체계).
    /// </summary>
    public static (JsonNode? Value, string? Invalid) Interpret(string answer, SageShape shape)
    {
        switch (shape.Kind)
        {
            case SageShapeKind.Free:
                return (JsonValue.Create(answer), null);
            case SageShapeKind.Choices:
            {
                var m = MatchChoice(answer, shape.Choices ?? []);
                return m != null ? (JsonValue.Create(m), null) : (null, "choice");
            }
            case SageShapeKind.Number:
            {
                var n = ExtractNumber(answer);
                return n is { } v ? (JsonValue.Create(v), null) : (null, "number");
            }
            default:   // Schema
            {
                var json = ExtractJson(answer);
                if (json == null) return (null, "json");
                // A schema that fails to parse skips validation, and the extracted JSON is
                // accepted as is.
                JsonNode? schemaNode; try { schemaNode = JsonNode.Parse(shape.SchemaJson ?? "{}"); } catch (JsonException) { schemaNode = null; }
                var err = schemaNode is null ? null : Validate(json, schemaNode);
                return err == null ? (json, null) : (null, err);
            }
        }
    }

    static readonly System.Buffers.SearchValues<char> JsonOpeners = System.Buffers.SearchValues.Create("{[");

    /// <summary>
    /// 응답 형식으로 쓰는 스키마의 부분집합 — anyOf/type/enum/properties/
    /// required/additionalProperties/items/min·maxItems/min·maximum/maxLength.
    /// 반환 null = 통과, 문자열 = 실패 이유(경로 포함 — 재시도 프롬프트에 쓴다).
    /// </summary>
    public static string? Validate(JsonNode? value, JsonNode? schema, string path = "$", int depth = 0)
    {
        if (depth > MaxJsonDepth) return path + ": too deep";
        if (schema is not JsonObject s) return null;   // 스키마가 객체가 아니면 검증하지 않는다

        // anyOf — 하나라도 맞으면 통과
        if (s["anyOf"] is JsonArray any && any.Count > 0)
        {
            string? errMax = null;
            foreach (var opt in any)
            {
                if (opt == null) continue;
                var e = Validate(value, opt, path, depth + 1);
                if (e == null) return null;
                // Score counts '.' and '[' in the message, so the option that failed deepest in
                // the value is reported, e.g. "$.a[0]: too long" beats "$: expected object".
                if (errMax == null || Score(e) > Score(errMax)) errMax = e;
            }
            // Every option being null leaves errMax null, and checking goes on with the rest of
            // this schema.
            if (errMax != null) return errMax;
        }
        if (s["type"] is JsonValue tv && tv.TryGetValue<string>(out var type) && !TypeMatches(value, type)) return path + ": expected " + type;
        // With a type array, the value must match at least one listed type.
        if (s["type"] is JsonArray tys && !tys.Any(t => t is JsonValue pv && pv.TryGetValue<string>(out var rc) && TypeMatches(value, rc))) return path + ": wrong type";
        if (s["enum"] is JsonArray enm && !enm.Any(e => JsonNode.DeepEquals(e, value))) return path + ": not one of enum";

        // A local function, so it can be called from the anyOf loop above.
        int Score(string err) => err.Count(sa => sa is '.' or '[');		// anyOf가 낸 이유 중 경로가 가장 깊은(가장 구체적인) 것

        if (value is JsonObject obj)
        {
            if (s["required"] is JsonArray req)
                foreach (var r in req)
                    if (r is JsonValue rv && rv.TryGetValue<string>(out var rn) && !obj.ContainsKey(rn))
                        return path + "." + rn + ": required";
            var props = s["properties"] as JsonObject;
            // Only keys present in the value are visited; missing required keys were already
            // reported above.
            foreach (var (k, childNode) in obj)
            {
                var child = k;
                if (props?[child] is { } ps)
                {
                    var e = Validate(childNode, ps, path + "." + child, depth + 1);
                    if (e != null) return e;
                    continue;
                }
                // Unlisted keys are rejected only when additionalProperties is literally false; a
                // schema object there is not applied.
                if (s["additionalProperties"] is JsonValue av && av.TryGetValue<bool>(out var allow) && !allow)
                    return path + "." + child + ": not allowed";
            }
        }
        if (value is JsonArray arr)
        {
            if (s["minItems"] is JsonValue mi && mi.TryGetValue<int>(out var mn) && arr.Count < mn) return path + ": too few items";
            if (s["maxItems"] is JsonValue xi && xi.TryGetValue<int>(out var mx) && arr.Count > mx) return path + ": too many items";
            if (s["items"] is { } itemsSchema)
                for (int i = 0; i < arr.Count; i++)
                {
                    var e = Validate(arr[i], itemsSchema, $"{path}[{i}]", depth + 1);
                    if (e != null) return e;
                }
        }
        // This applies to numbers only; a string or boolean value does not read as a double here.
        if (value is JsonValue vv && vv.TryGetValue<double>(out var num))
        {
            if (s["minimum"] is JsonValue lo && lo.TryGetValue<double>(out var lv) && num < lv) return path + ": below minimum";
            if (s["maximum"] is JsonValue hi && hi.TryGetValue<double>(out var hv) && num > hv) return path + ": above maximum";
        }
        if (value is JsonValue sv && sv.TryGetValue<string>(out var str))
            if (s["maxLength"] is JsonValue ml && ml.TryGetValue<int>(out var n) && str.Length > n) return path + ": too long";
        return null;
    }

    static bool TypeMatches(JsonNode? v, string type) => type switch
    {
        "object" => v is JsonObject,
        "array" => v is JsonArray,
        "string" => v is JsonValue sv && sv.GetValueKind() == JsonValueKind.String,
        "number" => v is JsonValue nv && nv.GetValueKind() == JsonValueKind.Number,
        "integer" => v is JsonValue iv && iv.GetValueKind() == JsonValueKind.Number && iv.TryGetValue<double>(out var d) && Math.Abs(d % 1.0) < 1e-9,
        "boolean" => v is JsonValue bv && bv.GetValueKind() is JsonValueKind.True or JsonValueKind.False,
        "null" => v is null,
        _ => true,
    };

    /// <summary>이미지를 지원하지 않는 모델에 이미지를 보냈을 때의 거부 감지.</summary>
    public static bool LooksLikeImageRejection(string body)
    {
        if (string.IsNullOrEmpty(body)) return false;
        var b = body.ToLowerInvariant();
        // These are loose substring checks, so any body mentioning "vision" or "multimodal" counts
        // as a rejection.
        return b.Contains("image input") || b.Contains("mmproj") || b.Contains("multimodal")
            || b.Contains("vision") || (b.Contains("image") && b.Contains("not supported"));
    }

    /// <summary>
    /// 백엔드 응답 형식(response_format)용 스키마.
    /// 선택지 → answer enum 객체, 숫자 → answer number 객체, 스키마 → 그대로, 나머지 null.
    /// </summary>
    public static string? ResponseSchemaJson(SageShape shape)
    {
        switch (shape.Kind)
        {
            case SageShapeKind.Choices:
                // An empty choice list yields no schema; an empty enum would be unsatisfiable.
                if (shape.Choices is { Count: > 0 } choices)
                    return new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JsonObject { ["answer"] = new JsonObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JsonArray(choices.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()),
                        }},
                        ["required"] = new JsonArray { (JsonNode?)"answer" },
                        ["additionalProperties"] = false,
                    }.ToJsonString();
                // Falls through to null when there are no choices.
                break;
            case SageShapeKind.Number:
                return new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject { ["answer"] = new JsonObject { ["type"] = "number" } },
                    ["required"] = new JsonArray { (JsonNode?)"answer" },
                    ["additionalProperties"] = false,
                }.ToJsonString();
            case SageShapeKind.Schema:
                // Returned as given, without parsing or checking.
                return shape.SchemaJson;
        }
        return null;
    }
}

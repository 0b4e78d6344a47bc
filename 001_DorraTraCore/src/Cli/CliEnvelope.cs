using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorraTra.Core.Cli;

/// <summary>
/// rs-* stdout 한 줄을 서브프로세스 경계에서 파싱하는 유일한 관문.
///
/// JSONL 1줄 = flow-contract envelope. 진단 출력이 섞여도 envelope 을 찾아내고,
/// 찾지 못하면 예외 대신 null 을 돌려준다.
/// </summary>
public static class CliEnvelope
{
    /// <summary>envelope 이 항상 같은 형식으로 출력되도록 고정.</summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = false,
    };

    /// <summary>후행 쉼표와 주석을 허용하는 읽기 옵션.</summary>
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 256,
    };

    // ---------------- 코드 → reason 단일 출처 ----------------
    //
    // flow-contract 는 `reason` 을 "항상 채운다. <code> 와 1:1 매핑된
    // 짧은 영어 식별자"로 규정한다. exe 별로 무엇을 채우고 무엇을 비우는지가
    // 갈라지지 않게 표 하나로 정한다.
    // 추가 금지 — Contracts/FlowReasons.cs 하나만 공유한다 (프로젝트 참조 순환 회피).

    /// <summary>종료 코드에 대응하는 canonical reason. 알 수 없으면 "unknown".</summary>
    public static string ReasonFor(int code) => DorraTra.Core.Contracts.FlowReasons.For(code);

    // ------------------ 직렬화 헬퍼 ------------------
    //
    // setup.ps1(Write-RsEnvelopeLine)·ir(JsonNl)·upo(CliEnvelope) 가 같은 shape
    // `{ok,code,reason,message,data}` 를 종류별로 제각각 만들고 있었다.
    // ir/upo 는 자기 exe 안에 또 하나의 쓰기 헬퍼가 있어 겹쳤다 — 단일 출처로 모은다.

    /// <summary>envelope 한 줄(개행 없음)을 만든다. 출력 경계가 정확히 이 형식을 쓰도록 한다.</summary>
    public static string Serialize(
        bool ok, int code, string reason, string message, object? data,
        JsonSerializerOptions? dataOptions = null)
    {
        // Serialize fills a blank or whitespace reason from ReasonFor(code), so the reason is
        // never emitted empty; a null message becomes "".
        JsonObject env = new()
        {
            ["ok"] = ok,
            ["code"] = code,
            // reason 은 항상 채운다 — 빈 값으로 내보내지 않는다 (ReasonFor 단일 출처).
            ["reason"] = string.IsNullOrWhiteSpace(reason) ? ReasonFor(code) : reason,
            ["message"] = message ?? "",
            ["data"] = ToNode(data, dataOptions),
        };
        // WriteOptions keeps the output compact, so the envelope always stays on one line that
        // Parse can pick out line by line.
        return env.ToJsonString(WriteOptions);
    }

    /// <summary>
    /// 기존 호출부(ir — Serialize(code, message, data) 순서)를 위한 오버로드.
    /// reason 을 주지 않으면 ReasonFor 가 단일 출처로 채운다.
    /// </summary>
    public static string Serialize(int code, string? message = null, object? data = null, string? reason = null,
        JsonSerializerOptions? dataOptions = null) =>
        Serialize(code == 0, code, reason, message, data, dataOptions);

    /// <summary>
    /// 도메인 payload 를 flow-contract 의 envelope 으로 감싼다.
    /// pk-* 부류(-Json 플래그가 생산물만 내던 곳)는 이걸로 envelope 을 실제
    /// 방출하도록 바꾼다 — rs-* 는 install-app.exe 의 RsEnvelopeObserver 가
    /// 재작성해 주지만 pk-* 는 관찰 대상이 아니라서 여기서 직접 감싼다.
    ///
    /// payload 안의 "ok": bool / "exitCode": int 도 envelope 의 ok/code 로 채택한다
    /// (probe-cddb 가 -Query 에서 ok:true + 미식별 블록으로 exitCode 1 을 내고,
    /// status-* UpdateCheckLib 는 ok:false + updateAvailable:false 로 code 0 을 낸다).
    /// 명시 인자(code/reason/message)가 필요하면 그쪽이 우선한다.
    /// </summary>
    public static string Wrap(object payload, int? code = null, string? message = null, string? reason = null,
        JsonSerializerOptions? dataOptions = null)
    {
        // The payload is converted to a node once, and that same node is both searched for
        // ok/exitCode/error and emitted as data.
        JsonNode? dataNode = ToNode(payload, dataOptions);
        bool? ok = null;
        bool codeGiven = code is not null;
        if (dataNode is JsonObject o)
        {
            // Only a real JSON boolean counts as ok; a string "true" or a number leaves ok unset.
            if (o["ok"] is JsonValue okv && okv.TryGetValue(out bool bv))
            {
                ok = bv;
            }
            // An explicit code argument wins; otherwise the payload's exitCode is used, and a
            // non-integer exitCode is ignored.
            if (code is null && TryInt(o["exitCode"], out int ev))
            {
                code = ev;
            }
            // The error text is taken as the message only for a failure (ok false or a non-zero
            // code) and only when it is a non-empty string.
            if (message is null && ((ok == false) || (code is not null and not 0)))
            {
                if (o["error"] is JsonValue errv && errv.TryGetValue(out string? emsg) && !string.IsNullOrEmpty(emsg))
                {
                    message = emsg;
                }
            }
            // This runs after the error lookup, so on failure a non-empty error beats message; on
            // success only message is read.
            if (message is null && o["message"] is JsonValue mv && mv.TryGetValue(out string? msg))
            {
                message = msg;
            }
            if (reason is null && o["reason"] is JsonValue rv && rv.TryGetValue(out string? rsn))
            {
                reason = rsn;
            }
        }
        // With no code from either source, the code comes from ok: ok:false gives 1, while ok true
        // or missing gives 0.
        int resolvedCode = code ?? (ok == false ? 1 : 0);
        // If code was given, only the code decides ok. Otherwise both must agree: payload ok:false
        // with exitCode 0 gives ok false and code 0, and ok:true with exitCode 1 gives ok false
        // and code 1.
        bool envelopeOk = !codeGiven ? (ok ?? resolvedCode == 0) && resolvedCode == 0 : resolvedCode == 0;
        return new JsonObject
        {
            ["ok"] = envelopeOk,
            ["code"] = resolvedCode,
            ["reason"] = string.IsNullOrWhiteSpace(reason) ? ReasonFor(resolvedCode) : reason,
            ["message"] = message ?? "",
            ["data"] = dataNode,
        }.ToJsonString(WriteOptions);
    }

    // ------------------ 발신 ------------------

    /// <summary>TextWriter(Console.Out 등)에 envelope 한 줄(json + \n)을 쓴다.</summary>
    public static void Write(TextWriter writer, bool ok, int code, string reason, string message, object? data)
    {
        writer.WriteLine(Serialize(ok, code, reason, message, data));
        // Flushing right away lets a process reading this stdout see the line before this process
        // exits.
        writer.Flush();
    }

    /// <summary>Write 후 종료 코드를 돌려줘 `Write(...); return code;` 두 줄을 한 줄로 줄인다.</summary>
    public static int Fail(TextWriter writer, int code, string message, string? reason = null)
    {
        // reason may be null here; Serialize fills it from ReasonFor(code).
        Write(writer, ok: false, code, reason, message, null);
        return code;
    }

    // ------------------ 수신 ------------------

    /// <summary>
    /// stdout 전체에서 envelope 을 찾아 파싱한다. 못 찾으면 null — 그 다음
    /// 행동(StageException 던질지, 구형 경로) 은 호출부가 정한다.
    /// rs-* 는 `-Cli -Json` 에서 단 한 줄만 내므로 대개 첫 줄이면 끝나지만,
    /// probe-*.exe 는 출력 경계가 typed IPC 계약(contracts.*.md)에 묶여
    /// envelope 을 낼 수 없고, wizard 의 -Json 쿼리는 진단 블록을
    /// 함께 찍는다. 둘 다 뒤에서 멀티라인을
    /// 스캔해 가장 마지막 envelope 을 채택한다 — 진단 선행의 안전 장치.
    /// </summary>
    public static CliResult? Parse(string? stdout, int? exitCode = null)
    {
        if (string.IsNullOrWhiteSpace(stdout))
        {
            return null;
        }
        // Trim runs before the BOM strip, so a BOM is removed only when it is the first character
        // after trimming.
        string text = stdout.Trim().TrimStart('\uFEFF');

        // First try the whole text as one JSON value; if that fails, fall back to a line-by-line
        // scan.
        JsonElement? root = TryParseValue(text);
        if (root is null)
        {
            string[] lines = text.Split('\n');
            JsonElement? firstObject = null;
            // The scan goes from the last line up, so the last envelope wins over earlier ones,
            // and diagnostics printed before it are skipped.
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string line = lines[i].Trim();
                if (line.Length < 2 || (line[0] != '{' && line[0] != '['))
                {
                    continue;
                }
                JsonElement? candidate = TryParseValue(line);
                if (candidate is not { } parsed)
                {
                    continue;
                }
                if (IsEnvelope(parsed))
                {
                    root = parsed;
                    break;
                }
                // The first non-envelope value met while scanning up, that is the last one in the
                // output, is kept as a fallback in case no envelope exists.
                firstObject ??= parsed;
            }
            root ??= firstObject;
        }
        // 줄 단위(-Cli -Json envelope 단일 줄이 앞머리/꼬리까지 한 줄인 경우도) 실패 시
        // 첫 { 또는 [ 부터 끝까지 한 번에 파싱한다.
        if (root is null)
        {
            // Last resort: parse from the first { or [ to the end of the text. brace > 0 skips
            // index 0, because a text starting with { already failed as a whole.
            int brace = text.IndexOfAny(new[] { '{', '[' });
            if (brace > 0)
            {
                root = TryParseValue(text.Substring(brace));
            }
        }
        if (root is not { } r)
        {
            return null;
        }
        return FromRoot(r, exitCode);
    }

    public static bool TryParse(string? stdout, out CliResult result, int? exitCode = null)
    {
        CliResult? r = Parse(stdout, exitCode);
        // On failure result is CliResult.Empty (Ok false, Code 1), so callers never get null.
        result = r ?? CliResult.Empty;
        return r != null;
    }

    /// <summary>이미 파싱된 루트에서 해석한다 — Parse 가 찾은 줄을 두 번 파싱하지 않으려고.</summary>
    public static CliResult FromRoot(JsonElement root, int? exitCode = null)
    {
        // 호출부의 문서 수명과 무관하게 쓰도록 루트를 복제한다.
        root = root.Clone();
        // Only envelope roots trust their own ok/code; other objects go through the lenient field
        // mapping further down.
        bool isEnvelope = IsEnvelope(root);
        bool? ok = null;
        int? code = null;
        string? reason = null;
        string? message = null;

        if (isEnvelope)
        {
            // IsEnvelope already guaranteed ok is a boolean, so GetBoolean cannot throw here.
            var okElement = root.GetProperty("ok");
            bool okValue = okElement.GetBoolean();
            // If code is not an Int32, for example 1.5 or too large, the exit code is used, and
            // without one the code comes from ok.
            int codeValue = root.TryGetProperty("code", out var codeV)
                               && codeV.ValueKind == JsonValueKind.Number
                               && codeV.TryGetInt32(out int codeInt)
                ? codeInt
                : exitCode ?? (okValue ? 0 : 1);
            string reasonValue = root.TryGetProperty("reason", out var reasonV)
                                    && reasonV.ValueKind == JsonValueKind.String
                ? reasonV.GetString() ?? ""
                : ReasonFor(codeValue);
            string messageValue = root.TryGetProperty("message", out var messageV)
                                     && messageV.ValueKind == JsonValueKind.String
                ? messageV.GetString() ?? ""
                : "";

            // If stdout says ok but the process exit code is non-zero, the result is a failure.
            // Code 0 is replaced with the exit code, and an "ok" or empty reason is derived again.
            if (okValue && exitCode is { } expectedExit && expectedExit != 0)
            {
                // stdout data.ok=true 와 종료 코드 불일치는 성공으로 받지 않는다.
                if (codeValue == 0)
                {
                    codeValue = expectedExit;
                }
                okValue = false;
                if (string.Equals(reasonValue, "ok", StringComparison.Ordinal) || reasonValue.Length == 0)
                {
                    reasonValue = ReasonFor(codeValue);
                }
            }

            CliResult parsedEnvelope = new(
                Ok: okValue,
                Code: codeValue,
                Reason: reasonValue,
                Message: messageValue,
                Data: root.TryGetProperty("data", out var d) ? d : default,
                Root: root,
                IsEnvelope: true);
            return parsedEnvelope;
        }

        // Non-envelope object: exitCode wins over code, and error wins over message; arrays and
        // scalars keep all defaults.
        if (root.ValueKind == JsonValueKind.Object)
        {
            if (root.TryGetProperty("ok", out var okProp)
                && okProp.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                ok = okProp.GetBoolean();
            }
            if (root.TryGetProperty("exitCode", out var exitProp)
                && exitProp.ValueKind == JsonValueKind.Number
                && exitProp.TryGetInt32(out int exitInt))
            {
                code = exitInt;
            }
            else if (root.TryGetProperty("code", out var codeProp)
                     && codeProp.ValueKind == JsonValueKind.Number
                     && codeProp.TryGetInt32(out int codeInt))
            {
                code = codeInt;
            }
            if (root.TryGetProperty("error", out var errProp) && errProp.ValueKind == JsonValueKind.String)
            {
                message = errProp.GetString();
            }
            else if (root.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String)
            {
                message = msgProp.GetString();
            }
            if (root.TryGetProperty("reason", out var reasonProp) && reasonProp.ValueKind == JsonValueKind.String)
            {
                reason = reasonProp.GetString();
            }
        }

        // The JSON code comes first, then the process exit code, then a code derived from ok
        // (false gives 1).
        int resolvedCode = code ?? exitCode ?? (ok == false ? 1 : 0);
        bool resolvedOk = ok ?? resolvedCode == 0;
        return new CliResult(
            Ok: resolvedOk,
            Code: resolvedCode,
            Reason: string.IsNullOrEmpty(reason) ? ReasonFor(resolvedCode) : reason,
            Message: message ?? "",
            Data: root,
            Root: root,
            IsEnvelope: false);
    }

    /// <summary>
    /// { 또는 [ 로 시작하는 문자열만 파싱을 시도한다. 파싱에 실패하면 null.
    /// 문서를 바로 해제할 수 있도록 루트를 복제해 돌려준다.
    /// </summary>
    private static JsonElement? TryParseValue(string s)
    {
        if (s.Length == 0 || (s[0] != '{' && s[0] != '['))
        {
            return null;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(s, ReadOptions);
            // The element is cloned before the using block disposes the document; without it the
            // returned element would point into pooled memory that has been freed.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// envelope 여부 판정을 Parse 와 IpcCheckLib 공용으로 드러낸다
    /// (ipc_check 픽스처가 "어떤 형식을 냈는가"를 구분하는 근거).
    /// 판정 기준은 그대로 유지 — exitCode 는 envelope 아님, code 만 envelope.
    /// </summary>
    public static bool IsEnvelope(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty("ok", out var okProp)
        && okProp.ValueKind is JsonValueKind.True or JsonValueKind.False
        && root.TryGetProperty("code", out var codeProp)
        && codeProp.ValueKind == JsonValueKind.Number
        && (root.TryGetProperty("reason", out _) || root.TryGetProperty("message", out _) || root.TryGetProperty("data", out _));

    /// <summary>
    /// JsonElement/JsonNode/실-DTO 중 무엇이 오든 envelope 의 data 노드로 정규화한다.
    /// 원본과 공유하지 않도록 JsonNode 는 복제하고 JsonElement 는 다시 파싱한다.
    /// </summary>
    private static JsonNode? ToNode(object? data, JsonSerializerOptions? options) => data switch
    {
        null => null,
        JsonNode n => n.DeepClone(),
        JsonElement e => e.ValueKind == JsonValueKind.Undefined
            ? null
            : JsonNode.Parse(e.GetRawText())!,
        _ => JsonSerializer.SerializeToNode(data, data.GetType(), options ?? WriteOptions),
    };

    /// <summary>
    /// Succeeds only for a JsonValue convertible to int; objects, arrays and null give false with v
    /// set to 0.
    /// </summary>
    private static bool TryInt(JsonNode? n, out int v)
    {
        v = 0;
        return n is JsonValue value && value.TryGetValue(out v);
    }
}

/// <summary>
/// 서브프로세스 하나의 결과.
///
/// Ok/Code/Reason/Message 는 exit_code 계약이 고정한 4원 조합
/// (ok / no_found / nothing_to_do / fail) 에 대응한다. UI 가 바이너리마다 다른
/// 0/1 컨벤션을 각자 해석하던 구조 대신 이 레코드를 표준 입력으로 둔다.
/// </summary>
public sealed record CliResult(
    bool Ok,
    int Code,
    string Reason,
    string Message,
    JsonElement Data,
    JsonElement Root,
    bool IsEnvelope)
{
    /// <summary>
    /// Shared result for "nothing parsed": it fails with code 1, and its default Data and Root make
    /// TryGet and Items find nothing.
    /// </summary>
    public static CliResult Empty { get; } = new(
        Ok: false, Code: 1, Reason: "error", Message: "", Data: default, Root: default, IsEnvelope: false);

    /// <summary>
    /// data 에서 필드를 찾고, 없으면 (envelope 에서만) 루트에서 찾는다.
    /// upo.exe 가 필드를 data 안에 넣는 것으로 바뀌어도 호출부가 안 깨지게.
    ///
    /// 정확히 일치하는 이름을 먼저 보고, 없으면 대소문자 무시 첫 일치.
    /// </summary>
    public bool TryGet(string name, out JsonElement value)
    {
        if (TryProp(Data, name, out value))
        {
            return true;
        }
        // The root is searched only for envelopes; for other output Data is already the root.
        if (IsEnvelope && TryProp(Root, name, out value))
        {
            return true;
        }
        value = default;
        return false;
    }

    public string? GetString(string name) =>
        TryGet(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public bool? GetBool(string name) =>
        TryGet(name, out JsonElement v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? v.GetBoolean()
            : null;

    public int? GetInt(string name) =>
        TryGet(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i)
            ? i
            : null;

    /// <summary>
    /// 컬렉션을 꺼낸다. data 자체가 배열이면 그것을, 아니면 names 에 속한
    /// 프로퍼티를 순서대로 찾아 처음 나오는 배열을 돌려준다. 없으면 빈 시퀀스.
    /// </summary>
    public IEnumerable<JsonElement> Items(params string[] names)
    {
        // A top-level array in Data takes priority, and names are ignored then.
        if (Data.ValueKind == JsonValueKind.Array)
        {
            return Data.EnumerateArray();
        }
        foreach (string name in names)
        {
            if (TryGet(name, out JsonElement v) && v.ValueKind == JsonValueKind.Array)
            {
                return v.EnumerateArray();
            }
        }
        return Array.Empty<JsonElement>();
    }

    /// <summary>Json.GetStringCi 와 같은 결 — 정확 일치 후 EnumerateObject 로 대소문자 무시 첫 일치.</summary>
    private static bool TryProp(JsonElement e, string name, out JsonElement value)
    {
        value = default;
        if (e.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // An exact match is tried first, so a case-insensitive duplicate never shadows the exact
        // property.
        if (e.TryGetProperty(name, out value))
        {
            return true;
        }
        foreach (JsonProperty p in e.EnumerateObject())
        {
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        return false;
    }
}

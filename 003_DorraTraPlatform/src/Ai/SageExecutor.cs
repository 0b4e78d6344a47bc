/*
 * Sends one prompt to a local FlowSage service and turns every outcome except a null request into
 * a SageResult rather than an exception. RunAsync redacts and extends the prompt, can serialise
 * callers through a process-wide semaphore, and runs everything under one linked timeout.
 * SendAsync tries the per-user named pipe and falls back to the loopback chat-completions API only
 * when no pipe connection is made. Answers are normalised, and structured shapes are interpreted
 * with at most one format retry under the same deadline.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorraTra.Core.Logging;
using DorraTra.Core.Net.Http;
using DorraTra.Platform.Resources;

namespace DorraTra.Platform.Ai;

/// <summary>
/// <see cref="SageRequest"/> 를 로컬 FlowSage 에 보내고 <see cref="SageResult"/> 를 돌려준다.
/// 먼저 사용자별 관(<see cref="SagePipeProtocol"/>), 닿지 않으면 로컬 API(<see cref="SageLocator"/> 의 끝점)로 간다.
/// 답은 <see cref="SageAnswer"/> 로 다듬고, 형태가 있으면 해석하며 맞지 않으면 한 번 다시 묻는다.
/// </summary>
/// <remarks>
/// 관 한 번의 대화: 요청 한 줄을 보내고, 서버가 보내는 알림 줄(<c>ev</c> = stage/status/progress/delta)을 받다가
/// <c>done</c> 또는 <c>error</c> 줄로 끝난다.
/// </remarks>
public sealed class SageExecutor
{
    /// <summary>이 사용자의 관과 설치된 FlowSage 의 설정을 쓰는 기본 실행기.</summary>
    public static SageExecutor Default { get; } = new(() => SagePipeProtocol.PipeName, SageLocator.ReadSettings);

    /// <summary>UseGate 요청을 이 과정 안에서 하나씩만 보내는 문.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Called on every connection attempt, so the pipe name is recomputed each time rather than
    /// cached at construction.
    /// </summary>
    private readonly Func<string> _pipeName;
    /// <summary>
    /// Invoked only when the pipe path is not taken, so installation settings are re-read on each
    /// API fallback.
    /// </summary>
    private readonly Func<SageSettingsRead> _settings;

    /// <param name="pipeName">관 이름(부를 때마다 구한다).</param>
    /// <param name="settings">로컬 API 끝점과 설치 흔적을 읽는 함수.</param>
    public SageExecutor(Func<string> pipeName, Func<SageSettingsRead> settings)
    {
        _pipeName = pipeName;
        _settings = settings;
    }

    /// <summary>관에 붙기를 기다리는 시간(ms). 떠 있지 않은 FlowSage 를 오래 기다리지 않는다.</summary>
    public int ConnectTimeoutMs { get; init; } = 1500;

    /// <summary>요청을 보내고 답을 기다린다. 실패는 예외가 아니라 <see cref="SageResult.Fail"/> 로 온다.</summary>
    public async Task<SageResult> RunAsync(SageRequest request, IProgress<SageProgress>? progress = null, CancellationToken ct = default)
    {
        // A null request is the one case that throws instead of returning a failure result.
        ArgumentNullException.ThrowIfNull(request);
        var sw = Stopwatch.StartNew();
        int redacted = 0;
        // A null system prompt becomes an empty string so the redaction and language-rule steps
        // never see null.
        string prompt = request.Prompt, system = request.System ?? "";
        if (request.Redact)
        {
            // Both counts are summed into RedactedCount on the final result; the language and
            // shape rules are appended afterwards and are never redacted.
            prompt = SageRedactor.Redact(prompt, out var n1);
            system = SageRedactor.Redact(system, out var n2);
            redacted = n1 + n2;
        }
        // Trim drops the leading newline when there was no system prompt, so "" + "\n" + rule
        // yields just the rule.
        if (request.AddLanguageRule) system = (system + "\n" + SageText.Prompt_AnswerLanguage).Trim();
        if (ShapeRule(request.Shape) is { } rule) prompt = prompt.TrimEnd() + "\n\n" + rule;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is clamped to at least one second, so a TimeoutSeconds of 0 or -5 still
        // gives a 1 s deadline.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, request.TimeoutSeconds)));
        // Tracks whether the semaphore was actually acquired; if the wait itself is cancelled,
        // nothing is released in finally.
        bool gated = false;
        try
        {
            if (request.UseGate)
            {
                // Time spent waiting for the gate counts against the same deadline as the request
                // itself.
                await Gate.WaitAsync(timeout.Token).ConfigureAwait(false);
                gated = true;
            }
            var result = await SendAsync(request, prompt, system, progress, timeout.Token).ConfigureAwait(false);
            if (result.Ok && request.Shape.IsStructured)
            {
                var (value, invalid) = SageAnswer.Interpret(result.Answer, request.Shape);
                // A non-null invalid value holds the reason the answer did not fit the requested
                // shape.
                if (invalid != null)
                {
                    // 형식이 맞지 않으면 그 까닭을 붙여 한 번만 다시 묻는다.
                    var retry = prompt + "\n\n" + Format(SageText.Prompt_RetryFormat, invalid);
                    // The retry is a full second send, reusing the original prompt plus the
                    // failure reason; it shares the remaining timeout and reports Connecting
                    // again.
                    result = await SendAsync(request, retry, system, progress, timeout.Token).ConfigureAwait(false);
                    if (result.Ok) (value, invalid) = SageAnswer.Interpret(result.Answer, request.Shape);
                }
                // If the retry still fails interpretation the call ends as FormatInvalid; if the
                // retry send itself failed, that failure is returned unchanged.
                if (result.Ok)
                    result = invalid != null
                        ? SageResult.Fail(SageFailure.FormatInvalid, Format(SageText.Sage_FormatInvalidFormat, invalid), result.Route, result.Via)
                        : result with { Data = value };
            }
            else if (result.Ok)
            {
                // For free-form answers Data is the whole answer wrapped as a JSON string value.
                result = result with { Data = JsonValue.Create(result.Answer) };
            }
            // Done is reported only on success; failures produce no final progress event.
            if (result.Ok) progress?.Report(new SageProgress(SageStage.Done, result.Answer, result.Route));
            // Elapsed time and the redaction count are stamped here, overriding whatever SendAsync
            // returned, including on failure results.
            return result with { Seconds = sw.Elapsed.TotalSeconds, RedactedCount = redacted };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter separates the caller's own cancellation from the internal deadline: only
            // if the caller's token fired is this Cancelled, otherwise the next clause reports
            // Timeout.
            return SageResult.Fail(SageFailure.Cancelled, SageText.Sage_Cancelled, SageRoute.None, "", sw.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException)
        {
            return SageResult.Fail(SageFailure.Timeout, Format(SageText.Sage_TimeoutFormat, request.TimeoutSeconds), SageRoute.None, "", sw.Elapsed.TotalSeconds);
        }
        finally
        {
            if (gated) Gate.Release();
        }
    }

    /// <summary>관이 열리면 관으로, 아니면 API 로 한 번 보낸다. 답은 <see cref="SageAnswer.Normalize"/> 를 거친다.</summary>
    private async Task<SageResult> SendAsync(SageRequest request, string prompt, string system, IProgress<SageProgress>? progress, CancellationToken ct)
    {
        // Reported on every send, so a format retry shows Connecting a second time.
        progress?.Report(new SageProgress(SageStage.Connecting, "", SageRoute.None));
        SageResult? result = null;
        // The pipe path is used only when allowed and a connection succeeds; the stream is
        // disposed right after the exchange.
        if (request.AllowPipe && await TryConnectAsync(ct).ConfigureAwait(false) is { } pipe)
        {
            using (pipe) result = await ExchangePipeAsync(pipe, request, prompt, system, progress, ct).ConfigureAwait(false);
        }
        else
        {
            // Decision order: an API endpoint wins if allowed; otherwise no installation trace
            // means NotInstalled, and any trace means ApiDisabled, even when AllowApi was simply
            // false.
            var read = _settings();
            if (request.AllowApi && read.Settings?.Endpoint is { } endpoint)
                result = await PostApiAsync(endpoint, request, prompt, system, progress, ct).ConfigureAwait(false);
            else if (!read.AnyFound)
                return SageResult.Fail(SageFailure.NotInstalled, SageText.Sage_NotInstalled, SageRoute.None, "");
            else
                return SageResult.Fail(SageFailure.ApiDisabled, SageText.Sage_ApiDisabled, SageRoute.None, "");
        }
        // Failures pass through without normalisation.
        if (!result.Ok) return result;
        // An answer that normalises to empty counts as a failure, not an Ok with empty text.
        var answer = SageAnswer.Normalize(result.Answer);
        return answer.Length == 0
            ? SageResult.Fail(SageFailure.EmptyAnswer, SageText.Sage_EmptyAnswer, result.Route, result.Via)
            : result with { Answer = answer };
    }

    /// <summary>
    /// Returns a connected stream that the caller must dispose, or null when FlowSage is not
    /// reachable.
    /// </summary>
    private async Task<NamedPipeClientStream?> TryConnectAsync(CancellationToken ct)
    {
        NamedPipeClientStream? pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(".", _pipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
            // Cancellation of ct is not caught here, so it propagates to RunAsync as Cancelled or
            // Timeout.
            await pipe.ConnectAsync(ConnectTimeoutMs, ct).ConfigureAwait(false);
            return pipe;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // 떠 있지 않으면 조용히 API 로 넘어간다.
            pipe?.Dispose();
            return null;
        }
    }

    private static async Task<SageResult> ExchangePipeAsync(Stream pipe, SageRequest request, string prompt, string system,
        IProgress<SageProgress>? progress, CancellationToken ct)
    {
        // Every result from this exchange carries the pipe label as Via.
        string via = SageText.Via_Pipe;
        // Null members such as an absent schema or temperature are still written as JSON null in
        // the request line.
        var line = new JsonObject
        {
            ["v"] = SagePipeProtocol.Version,
            ["op"] = "ask",
            ["caller"] = request.CallerApp,
            ["template"] = request.TemplateId,
            ["prompt"] = prompt,
            ["system"] = system,
            ["temperature"] = request.Temperature,
            ["max_tokens"] = request.MaxTokens,
            ["schema"] = SageAnswer.ResponseSchemaJson(request.Shape),
            ["timeout"] = request.TimeoutSeconds,
        };
        // Images are sent inline as base64 strings inside the single request line, which is why
        // reply lines can be large.
        if (request.ImagesPng is { Count: > 0 } images)
            line["images"] = new JsonArray(images.Select(b => (JsonNode?)Convert.ToBase64String(b)).ToArray());
        try
        {
            await SagePipeProtocol.WriteLineAsync(pipe, line.ToJsonString(), ct).ConfigureAwait(false);
            // The reader leaves the pipe open, so disposing it at the end of this block does not
            // close the stream that SendAsync owns.
            using var reader = SagePipeProtocol.CreateReader(pipe);
            var text = new StringBuilder();
            string? model = null;
            // A null line means the server closed the stream; the loop then falls through to
            // PipeClosed.
            while (await SagePipeProtocol.ReadLineAsync(reader, ct).ConfigureAwait(false) is { } raw)
            {
                // Blank keep-alive lines and lines that parse to something other than a JSON
                // object are skipped; unknown event names are ignored by the switch.
                if (raw.Length == 0) continue;
                if (JsonNode.Parse(raw) is not JsonObject ev) continue;
                switch ((string?)ev["ev"])
                {
                    case SagePipeProtocol.EvStage:
                        // Carries the text accumulated so far; a missing position is reported as
                        // queue position 0.
                        progress?.Report(new SageProgress(StageOf((string?)ev["stage"]), text.ToString(), SageRoute.Pipe,
                            (int?)ev["position"] ?? 0));
                        break;
                    case SagePipeProtocol.EvStatus:
                        // The last reported model name is kept so a done event without one can
                        // still fill Model.
                        model = (string?)ev["model"] ?? model;
                        break;
                    case SagePipeProtocol.EvProgress:
                        // Percent may be null when the server omits it.
                        progress?.Report(new SageProgress(SageStage.Generating, text.ToString(), SageRoute.Pipe, 0, (int?)ev["percent"]));
                        break;
                    case SagePipeProtocol.EvDelta:
                        // Deltas accumulate, and each progress report carries the whole text so
                        // far, not just the new piece.
                        text.Append((string?)ev["text"]);
                        progress?.Report(new SageProgress(SageStage.Generating, text.ToString(), SageRoute.Pipe));
                        break;
                    case SagePipeProtocol.EvDone:
                        // The done event's own answer takes precedence; the accumulated deltas are
                        // used only when it is absent.
                        return new SageResult(true, (string?)ev["answer"] ?? text.ToString(), "", SageFailure.None, SageRoute.Pipe, via, 0)
                        { Model = (string?)ev["model"] ?? model };
                    case SagePipeProtocol.EvError:
                        return PipeError((string?)ev["code"], (string?)ev["message"] ?? "", request, via);
                }
            }
            // Reaching end of stream without done or error is treated as a closed pipe.
            return SageResult.Fail(SageFailure.PipeClosed, SageText.Sage_PipeClosed, SageRoute.Pipe, via);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException)
        {
            // 끊긴 관, 깨진 줄, 너무 긴 줄(InvalidDataException 은 IOException).
            DiagLog.Warn(nameof(SageExecutor), "관 대화 실패: " + ex.Message);
            // A malformed line, a field of the wrong JSON type, an over-long line or a broken pipe
            // all collapse into the same PipeClosed failure.
            return SageResult.Fail(SageFailure.PipeClosed, SageText.Sage_PipeClosed, SageRoute.Pipe, via);
        }
    }

    /// <summary>관의 오류 코드를 실패 갈래와 사용자 문구로 옮긴다.</summary>
    private static SageResult PipeError(string? code, string message, SageRequest request, string via)
    {
        // Codes not listed here, including null, become a generic Failed whose text uses the
        // server message, or the code if the message is empty.
        var (kind, text) = code switch
        {
            SagePipeProtocol.ErrBusy => (SageFailure.Busy, SageText.Sage_Busy),
            SagePipeProtocol.ErrNoModel => (SageFailure.NoModel, SageText.Sage_NoModel),
            SagePipeProtocol.ErrCloud => (SageFailure.CloudRefused, SageText.Sage_CloudRefused),
            SagePipeProtocol.ErrTimeout => (SageFailure.Timeout, Format(SageText.Sage_TimeoutFormat, request.TimeoutSeconds)),
            SagePipeProtocol.ErrImage => (SageFailure.ImageNotSupported, SageText.Sage_ImageNotSupported),
            SagePipeProtocol.ErrPolicy => (SageFailure.DisabledByPolicy, SageText.Sage_DisabledByPolicy),
            _ => (SageFailure.Failed, Format(SageText.Sage_FailedFormat, message.Length > 0 ? message : code ?? "")),
        };
        return SageResult.Fail(kind, text, SageRoute.Pipe, via);
    }

    private static async Task<SageResult> PostApiAsync(SageEndpoint endpoint, SageRequest request, string prompt, string system,
        IProgress<SageProgress>? progress, CancellationToken ct)
    {
        // Every result from this path carries the API label as Via.
        string via = SageText.Via_Api;
        // 키를 실어 보내는 곳은 이 PC 뿐이다.
        if (!SageLocator.IsLoopback(endpoint.BaseUrl))
            return SageResult.Fail(SageFailure.Unreachable, Format(SageText.Sage_RemoteAddressRefusedFormat, endpoint.BaseUrl), SageRoute.Api, via);

        // Without images the user content is a plain string; with images it becomes an array of
        // one text part followed by one image_url part per PNG.
        JsonNode user = prompt;
        if (request.ImagesPng is { Count: > 0 } images)
        {
            var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = prompt } };
            foreach (var png in images)
                parts.Add(new JsonObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(png) },
                });
            user = parts;
        }
        var messages = new JsonArray();
        // An empty system prompt adds no system message at all.
        if (system.Length > 0) messages.Add(new JsonObject { ["role"] = "system", ["content"] = system });
        messages.Add(new JsonObject { ["role"] = "user", ["content"] = user });
        var body = new JsonObject { ["messages"] = messages, ["stream"] = false };
        if (request.Temperature is { } t) body["temperature"] = t;
        if (request.MaxTokens is { } m) body["max_tokens"] = m;
        // response_format is added only when the shape has a schema and that schema text parses as
        // JSON.
        if (SageAnswer.ResponseSchemaJson(request.Shape) is { } schema && SageAnswer.TryParse(schema) is { } schemaNode)
            body["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject { ["name"] = "answer", ["schema"] = schemaNode },
            };

        // A trailing slash is trimmed first, so a base URL ending in "/v1/" yields
        // "/v1/chat/completions".
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint.BaseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (endpoint.ApiKey is { } key) message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
        progress?.Report(new SageProgress(SageStage.Generating, "", SageRoute.Api));
        try
        {
            // Cancellation is not caught here; it reaches RunAsync and becomes Cancelled or
            // Timeout.
            using var response = await SharedHttpClient.Instance.SendAsync(message, ct).ConfigureAwait(false);
            // The body is read before the status check so error responses can be inspected.
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return SageResult.Fail(SageFailure.Unauthorized, SageText.Sage_Unauthorized, SageRoute.Api, via);
            if (!response.IsSuccessStatusCode)
            {
                // An image-rejection message is only recognised when the request actually carried
                // images.
                if (request.ImagesPng is { Count: > 0 } && SageAnswer.LooksLikeImageRejection(text))
                    return SageResult.Fail(SageFailure.ImageNotSupported, SageText.Sage_ImageNotSupported, SageRoute.Api, via);
                var detail = $"{(int)response.StatusCode} {SageAnswer.Normalize(text)}".Trim();
                // The status code plus normalised body is cut to 300 characters, for example "500
                // model crashed" is kept whole.
                return SageResult.Fail(SageFailure.ServerError, Format(SageText.Sage_ServerErrorFormat, detail.Length > 300 ? detail[..300] : detail), SageRoute.Api, via);
            }
            var reply = SageAnswer.TryParse(text);
            if (reply?["choices"]?[0]?["message"]?["content"] is not JsonValue content || !content.TryGetValue<string>(out var answer))
                // 답은 왔지만 FlowSage 의 모양이 아니다 — 그 포트를 다른 프로그램이 쓰고 있다.
                return SageResult.Fail(SageFailure.Unreachable, Format(SageText.Sage_ApiPortNotSageFormat, endpoint.Port), SageRoute.Api, via);
            // Model is read from the top-level reply object and may be null.
            return new SageResult(true, answer, "", SageFailure.None, SageRoute.Api, via, 0) { Model = (string?)reply["model"] };
        }
        catch (HttpRequestException ex)
        {
            // Connection failures such as a refused port become Unreachable with the exception
            // message.
            return SageResult.Fail(SageFailure.Unreachable, Format(SageText.Sage_ApiUnreachableFormat, ex.Message), SageRoute.Api, via);
        }
    }

    /// <summary>답의 형태를 프롬프트 끝에 붙일 규칙으로. 자유 답이면 null.</summary>
    private static string? ShapeRule(SageShape shape) => shape.Kind switch
    {
        SageShapeKind.Choices when shape.Choices is { Count: > 0 } c => Format(SageText.Prompt_ChoicesFormat, string.Join(", ", c)),
        SageShapeKind.Number => SageText.Prompt_NumberOnly,
        SageShapeKind.Schema => Format(SageText.Prompt_SchemaFormat, shape.SchemaPromptHint ?? shape.SchemaJson ?? "{}"),
        _ => null,
    };

    /// <summary>
    /// Unknown or missing stage names map to Connecting.
    /// </summary>
    private static SageStage StageOf(string? stage) => stage switch
    {
        "queued" => SageStage.Queued,
        "loading" => SageStage.LoadingModel,
        "generating" => SageStage.Generating,
        "done" => SageStage.Done,
        _ => SageStage.Connecting,
    };

    /// <summary>
    /// Messages are formatted with the current UI culture.
    /// </summary>
    private static string Format(string format, object? arg) => string.Format(CultureInfo.CurrentCulture, format, arg);
}

using System.Net.ServerSentEvents;

namespace DorraTra.Core.Net.Http;

/// <summary>Shared SSE-stream reading for the OpenAI-compatible clients, built on
/// <c>System.Net.ServerSentEvents.SseParser</c>, the framework's reference SSE parser.</summary>
public static class SseReader
{
    /// <summary>Reads an SSE body and yields the payload of every <c>data:</c> event. Empty payloads are skipped.
    /// Lines such as ": comment", "event:", "id:" and "retry:" are consumed by the parser and never surface here.</summary>
    public static async IAsyncEnumerable<string> ReadAsync(HttpResponseMessage response,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // The stream is disposed when enumeration ends or is abandoned, so callers must consume or
        // dispose the enumerator to release the response body.
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var parser = SseParser.Create(stream);
        await foreach (var item in parser.EnumerateAsync(ct).ConfigureAwait(false))
        {
            // Events with no data payload are dropped, so callers never see an empty string even
            // when the event type is meaningful.
            if (string.IsNullOrEmpty(item.Data)) continue;
            yield return item.Data;
        }
    }

    /// <summary>Like <see cref="ReadAsync"/> but also yields each <c>data:</c> event's SSE event-type (the
    /// <c>event:</c> field; <seealso cref="SseItem{T}.EventType"/>, defaulting to <c>"message"</c> for
    /// unlabelled events).</summary>
    public static async IAsyncEnumerable<(string Event, string Data)> ReadEventsAsync(HttpResponseMessage response,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var parser = SseParser.Create(stream);
        // Each call opens its own stream and parser, so the same response should be read by only
        // one of these methods, once.
        await foreach (var item in parser.EnumerateAsync(ct).ConfigureAwait(false))
        {
            // Filtering on data alone means an event carrying only an event: line never surfaces
            // here.
            if (string.IsNullOrEmpty(item.Data)) continue;
            yield return (item.EventType, item.Data);
        }
    }
}

namespace DorraTra.Core.Net.Http;

/// <summary>Live transfer-rate readout. The meter samples how many bytes a streamed response body has
/// delivered so far, paired with the elapsed time of that sample, and computes the rate over a running
/// window of recent samples, so the readout tracks recent throughput rather than a whole-response average.
///
/// The first sample establishes the baseline (no byte delta yet, so no reading).</summary>
public sealed class TransferRateMeter
{
    /// <summary>How far back to look when computing the instantaneous rate.</summary>
    private readonly TimeSpan _window;
    /// <summary>(at, bytes) samples inside the window, ascending by <c>at</c>; <c>[0]</c> is the
    /// oldest in-window sample, which anchors the span/bytes-delta used for each new reading.</summary>
    private readonly List<(TimeSpan At, long Bytes)> _samples = new();

    /// <summary>Reading needs at least this much elapsed span between its anchor and the sample — below it,
    /// (bytes / tiny-span) explodes.</summary>
    private static readonly TimeSpan MinSpan = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// A window at or below the 500 ms minimum span falls back to 5 s, since such a window could
    /// never produce a reading.
    /// </summary>
    public TransferRateMeter(TimeSpan? window = null)
        => _window = window is { } w && w > MinSpan ? w : TimeSpan.FromSeconds(5);

    /// <summary>Records the running byte count at an elapsed-time point (e.g. since the fetch started)
    /// and returns the current transfer rate (bytes per second), or <c>null</c> when there isn't
    /// enough data inside the window yet.</summary>
    public double? Sample(TimeSpan at, long bytes)
    {
        _samples.Add((at, bytes));
        // Drop samples that have fallen completely out of the window (anchor: the newest sample).
        int drop = 0;
        // The oldest sample is kept while the next one is still inside the window, so the anchor
        // can sit just beyond it; with a 5 s window and samples at 0, 3, 6 s, the 0 s sample is
        // dropped only once 0→3 exceeds... at 8 s.
        while (drop + 1 < _samples.Count && at - _samples[drop + 1].At >= _window)
            drop++;
        if (drop > 0) _samples.RemoveRange(0, drop);

        // The list is never empty here, since the new sample was just added and at least one entry
        // always survives.
        var (anchorAt, anchorBytes) = _samples[0];
        var span = at - anchorAt;
        if (span < MinSpan) return null;
        // A byte count that falls (for example after a restart without Reset) is clamped to zero
        // instead of yielding a negative rate.
        return Math.Max(0, bytes - anchorBytes) / span.TotalSeconds;
    }

    /// <summary>Forgets all samples — call when a new fetch starts so stale readings don't leak across.</summary>
    public void Reset() => _samples.Clear();
}

using DorraTra.Core.Async;

namespace DorraTra.Tests.Core;

public class AsyncTests
{
    [Fact]
    public async Task Debouncer_runs_only_the_last_call_and_survives_a_throwing_one()
    {
        using var debouncer = new Debouncer(TimeSpan.FromHours(1));
        var ran = new List<int>();
        debouncer.Invoke(() => ran.Add(1));
        debouncer.Invoke(() => ran.Add(2));
        debouncer.Flush();
        Assert.Equal([2], ran);
        debouncer.Invoke(() => throw new InvalidOperationException("logged"));
        debouncer.Flush();

        using var quick = new Debouncer(TimeSpan.FromMilliseconds(10));
        var fired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        quick.Invoke(() => fired.TrySetResult());
        await fired.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void Throttler_runs_the_first_request_at_once_and_folds_the_rest_into_one()
    {
        var runs = 0;
        using var throttler = new Throttler(TimeSpan.FromHours(1), () => runs++, clockMs: () => 0);
        throttler.Request();
        throttler.Request();
        throttler.Request();
        Assert.Equal(1, runs);
        Assert.True(throttler.IsPending);
        throttler.Flush();
        Assert.Equal(2, runs);
    }
}

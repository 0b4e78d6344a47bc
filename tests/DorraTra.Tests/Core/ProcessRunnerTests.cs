/*
 * Runs real child processes through ProcessRunner and checks the result it returns: exit code,
 * stdout and stderr captured separately, the timeout flag, and a start failure reported as a
 * result rather than thrown. The tests call sh and sleep, so they need a POSIX shell on PATH.
 */
using System.Diagnostics;
using DorraTra.Core.Process;

namespace DorraTra.Tests.Core;

public class ProcessRunnerTests
{
    [Fact]
    public async Task Runs_to_exit_code_with_output()
    {
        var r = await ProcessRunner.RunAsync("sh", ["-c", "echo 안녕; echo oops >&2; exit 3"], TimeSpan.FromSeconds(20));
        Assert.Equal((false, 3), (r.TimedOut, r.ExitCode));
        Assert.Equal("안녕", r.StdOut.Trim());
        Assert.Equal("oops", r.StdErr.Trim());
    }

    [Fact]
    public async Task Timeout_kills_and_start_failure_is_a_result()
    {
        var slow = await ProcessRunner.RunAsync("sleep", ["30"], TimeSpan.FromMilliseconds(300));
        Assert.True(slow.TimedOut);
        // A run that hits its timeout reports -1 rather than an exit code.
        Assert.Equal(-1, slow.ExitCode);

        var missing = ProcessRunner.Run("no-such-program-dorratra", "");
        Assert.True(missing.StartFailed);
    }

    [Fact]
    public async Task Line_run_returns_soon_after_exit_when_a_grandchild_keeps_the_pipes()
    {
        var clock = Stopwatch.StartNew();
        // The backgrounded sleep inherits the pipes and keeps them open for 30 s. The 15 s bound
        // shows that the line-based run returns when the shell exits rather than waiting for the
        // pipes to reach end of file.
        var r = await ProcessRunner.RunWithLinesAsync("sh", ["-c", "sleep 30 & echo hi; exit 4"], null, null, TimeSpan.FromSeconds(20));
        Assert.Equal((false, 4, "hi"), (r.TimedOut, r.ExitCode, r.StdOut.Trim()));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), clock.Elapsed.ToString());
    }
}

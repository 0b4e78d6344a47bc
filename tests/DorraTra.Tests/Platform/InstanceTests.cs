/*
 * Covers cross-process coordination: SingleInstanceGuard's mutex and message pipe,
 * FileHandoffChannel's path delivery keyed by request id, and the SelfRestart builders that make a
 * relaunch wait for this process. Names carry a random suffix so that repeated or parallel runs do
 * not collide.
 */
using System.Collections.Concurrent;
using System.Text;
using DorraTra.Platform.Instance;

namespace DorraTra.Tests.Platform;

public class InstanceTests
{
    [Fact]
    public async Task Second_instance_hands_its_message_to_the_first_over_a_pipe()
    {
        var name = "DorraTraTest" + Guid.NewGuid().ToString("N")[..8];
        using var first = new SingleInstanceGuard(name + ".m", name + ".p");
        Assert.True(first.TryAcquire());
        var got = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.StartListening(m => got.TrySetResult(m));

        // The mutex belongs to this thread, so the second instance runs on its own thread.
        bool? secondWins = null;
        var other = new Thread(() =>
        {
            using var second = new SingleInstanceGuard(name + ".m", name + ".p");
            // secondWins is true if the second guard acquires the mutex, false if it fails and
            // SendToRunningInstance delivers "--show" within 3000 ms, and null if sending also
            // fails.
            secondWins = second.TryAcquire() ? true : second.SendToRunningInstance("--show", 3000) ? false : null;
        });
        other.Start();
        other.Join();
        Assert.False(secondWins);
        Assert.Equal("--show", await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task File_handoff_delivers_paths_once_per_request()
    {
        var name = "DorraTraTest" + Guid.NewGuid().ToString("N")[..8];
        using var channel = new FileHandoffChannel(name);
        var received = new BlockingCollection<IReadOnlyList<string>>();
        Assert.True(channel.StartListening(received.Add));

        // Send runs off the test thread. Of the two paths, the blank " " is expected to be dropped
        // before delivery.
        Assert.True(await Task.Run(() => FileHandoffChannel.Send(name, ["/tmp/a.txt", " "], 3000)));
        Assert.True(received.TryTake(out var paths, TimeSpan.FromSeconds(10)));
        Assert.Equal(["/tmp/a.txt"], paths);

        // Accept returns the paths the first time a request id is seen and null for a repeat. It
        // also returns null for a message with no paths.
        var again = FileHandoffChannel.Encode("rid1", ["/tmp/b.txt"]);
        Assert.NotNull(channel.Accept(again));
        Assert.Null(channel.Accept(again));
        Assert.Null(channel.Accept("{\"rid\":\"x\"}"));
    }

    [Fact]
    public void Restart_commands_wait_for_this_process_then_start_with_the_same_arguments()
    {
        // Trailing spaces in the arguments are trimmed before --wait-pid is appended; blank
        // arguments leave only --wait-pid.
        Assert.Equal("a.txt --wait-pid 42", SelfRestart.BuildWaitPidArguments("a.txt  ", 42));
        Assert.Equal("--wait-pid 42", SelfRestart.BuildWaitPidArguments(" ", 42));
        // Single quotes in the path and arguments are doubled inside PowerShell single-quoted
        // strings. A third argument of 0 still yields -Timeout 1.
        Assert.Equal(@"Wait-Process -Id 42 -Timeout 1 -ErrorAction SilentlyContinue; Start-Process -FilePath 'C:\it''s\a.exe' -ArgumentList '--x ''y'''",
            SelfRestart.BuildPowerShellScript(@"C:\it's\a.exe", "--x 'y'", 0, 42));
        // The last space-separated token of the command must decode, as Base64 of UTF-16
        // (Encoding.Unicode), back to the same script.
        var command = SelfRestart.BuildPowerShellCommand(@"C:\a.exe", null, 40, 42);
        Assert.Equal(SelfRestart.BuildPowerShellScript(@"C:\a.exe", null, 40, 42),
            Encoding.Unicode.GetString(Convert.FromBase64String(command.Split(' ')[^1])));
    }

    [Fact]
    public void Restart_script_keeps_typographic_quotes_in_the_path_and_arguments()
    {
        // Typographic quotes are doubled as well, because PowerShell treats ‘ and ’ as single
        // quotes inside quoted strings.
        Assert.Equal(@"Wait-Process -Id 42 -Timeout 1 -ErrorAction SilentlyContinue; Start-Process -FilePath 'C:\Users\O’’Brien\a.exe' -ArgumentList '--name ‘‘x’’'",
            SelfRestart.BuildPowerShellScript(@"C:\Users\O’Brien\a.exe", "--name ‘x’", 0, 42));
    }
}

/*
 * Tests autostart repair and startup switching against in-memory fakes, plus the parsers for a
 * scheduled task's XML and a Run command line. AutostartTargetRepair.Run compares the task and Run
 * entries read from an IAutostartTargetStore with the installed path and writes only through that
 * store, so the fake's Calls list records every change. StartupOrchestrator.Apply is checked by
 * the order in which it calls Enable and Disable on two providers.
 */
using DorraTra.Platform.Autostart;

namespace DorraTra.Tests.Platform;

public class AutostartTests
{
    private sealed class FakeStore : IAutostartTargetStore
    {
        /// <summary>
        /// The read methods return Run and Task unchanged. Register, delete and write each add one
        /// line to Calls and report success.
        /// </summary>
        public string? Run;
        public ScheduledAutostartTask? Task;
        public List<string> Calls = [];

        public ScheduledAutostartTask? QueryTask(string taskName) => Task;
        public bool RegisterTask(string taskName, string exe, string arguments, bool runsHighest) { Calls.Add($"register {exe} {arguments}"); return true; }
        public bool DeleteTask(string taskName) { Calls.Add("delete " + taskName); return true; }
        public string? ReadRun(string valueName) => Run;
        public bool WriteRun(string valueName, string exe, string arguments) { Calls.Add($"run {exe} {arguments}"); return true; }
    }

    /// <summary>
    /// This is the path that repair should point entries at; the path-exists lambdas passed to Run
    /// are built by comparing against it.
    /// </summary>
    private const string Installed = "/opt/DorraTra/v2/FlowApp.exe";

    [Fact]
    public void Repair_moves_our_stale_entries_to_the_installed_copy_and_leaves_others()
    {
        var store = new FakeStore
        {
            Run = "\"/opt/DorraTra/v1/FlowApp.exe\" --tray",
            Task = new ScheduledAutostartTask(true, false, "/opt/DorraTra/v1/FlowApp.exe", "--min", RunsHighest: true, null),
        };
        // Only Installed exists here. The v1 Run value is rewritten to Installed and keeps its
        // --tray argument, then the v1 task is deleted without being re-registered, in that order.
        var result = AutostartTargetRepair.Run("FlowApp", "FlowApp.Start", Installed, store, () => false, p => p == Installed, appRequiresAdmin: false);
        Assert.Equal((AutostartTargetOutcome.DeadTaskRemoved, AutostartTargetOutcome.Retargeted), (result.Task, result.Run));
        Assert.True(result.Changed);
        Assert.Equal([$"run {Installed} --tray", "delete FlowApp.Start"], store.Calls);

        // A Run value that points at another program is reported Foreign and left untouched, even
        // though every path is reported to exist.
        var foreign = new FakeStore { Run = "\"/opt/Other/tool.exe\"" };
        var none = AutostartTargetRepair.Run("FlowApp", "FlowApp.Start", Installed, foreign, () => false, _ => true);
        Assert.Equal(AutostartTargetOutcome.Foreign, none.Run);
        Assert.Empty(foreign.Calls);
    }

    [Fact]
    public void Repair_leaves_a_disabled_task_and_a_foreign_run_value_alone()
    {
        var disabled = new FakeStore
        {
            Task = new ScheduledAutostartTask(false, true, "/opt/DorraTra/v1/FlowApp.exe", "--min", RunsHighest: false, null),
        };
        // A disabled task is left alone: its outcome is None and no calls are made.
        var kept = AutostartTargetRepair.Run("FlowApp", "FlowApp.Start", Installed, disabled, () => false, _ => true, appRequiresAdmin: false);
        Assert.Equal(AutostartTargetOutcome.None, kept.Task);
        Assert.Empty(disabled.Calls);

        var foreign = new FakeStore
        {
            Run = "\"/opt/Other/tool.exe\"",
            Task = new ScheduledAutostartTask(true, false, "/opt/DorraTra/v1/FlowApp.exe", "--min", RunsHighest: true, null),
        };
        // Compared with the first test, only the Run value differs. Because it is foreign, the
        // stale highest-level task is reported as NeedsElevation instead of DeadTaskRemoved, and
        // no calls are made.
        var result = AutostartTargetRepair.Run("FlowApp", "FlowApp.Start", Installed, foreign, () => false,
            p => p != "/opt/DorraTra/v1/FlowApp.exe", appRequiresAdmin: false);
        Assert.Equal((AutostartTargetOutcome.NeedsElevation, AutostartTargetOutcome.Foreign), (result.Task, result.Run));
        Assert.Empty(foreign.Calls);
    }

    [Fact]
    public void Task_xml_action_and_run_value_are_read_back()
    {
        const string xml = """
            <?xml version="1.0" encoding="UTF-16"?>
            <Task xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Principals><Principal><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
              <Settings><Enabled>false</Enabled></Settings>
              <Actions><Exec><Command>"C:\Program Files\Flow\Flow.exe"</Command><Arguments> --tray </Arguments></Exec></Actions>
            </Task>
            """;
        // TryParseAction strips the quotes from the command and trims the arguments; XML with no
        // Exec action gives false.
        Assert.True(TaskSchedulerProvider.TryParseAction(xml, out var command, out var arguments));
        Assert.Equal((@"C:\Program Files\Flow\Flow.exe", "--tray"), (command, arguments));
        Assert.False(TaskSchedulerProvider.TryParseAction("<Task><Actions/></Task>", out _, out _));
        // Enabled false in Settings gives IsDisabled true, and a RunLevel of HighestAvailable
        // gives RunsHighest true.
        var task = SchTasksAutostartScheduler.Parse(xml);
        Assert.Equal((true, false, true), (task.IsDisabled, task.IsEnabled, task.RunsHighest));

        // An unquoted path that contains spaces is still split from "/min", while "rundll32
        // shell32" is refused.
        Assert.True(RegistryRunProvider.TrySplitCommandLine(@"C:\Program Files\Flow\Flow.exe /min", out var exe, out var args));
        Assert.Equal((@"C:\Program Files\Flow\Flow.exe", "/min"), (exe, args));
        Assert.False(RegistryRunProvider.TrySplitCommandLine("rundll32 shell32", out _, out _));
    }

    /// <summary>
    /// IsEnabled is always false. Enable and Disable append "enable name" or "disable name" to the
    /// shared list, and Enable returns the enables argument.
    /// </summary>
    private sealed class FakeProvider(string name, List<string> calls, bool enables = true) : IAutostartProvider
    {
        public bool IsEnabled => false;
        public bool Enable() { calls.Add("enable " + name); return enables; }
        public bool Disable() { calls.Add("disable " + name); return true; }
    }

    [Fact]
    public void Startup_uses_the_task_when_admin_is_needed_and_keeps_the_old_entry_when_enabling_fails()
    {
        List<string> calls = [];
        // The three calls produce the list below. The admin setting enables the task and then
        // disables run. Plain autostart enables run and then disables the task. With
        // appRequiresAdmin the task is chosen, its Enable fails, and Apply returns false without
        // disabling run, so the old entry stays.
        Assert.True(StartupOrchestrator.Apply(new StartupSettings { AutostartEnabled = true, AutostartAsAdmin = true },
            new FakeProvider("task", calls), new FakeProvider("run", calls), appRequiresAdmin: false));
        Assert.True(StartupOrchestrator.Apply(new StartupSettings { AutostartEnabled = true },
            new FakeProvider("task", calls), new FakeProvider("run", calls), appRequiresAdmin: false));
        Assert.False(StartupOrchestrator.Apply(new StartupSettings { AutostartEnabled = true },
            new FakeProvider("task", calls, enables: false), new FakeProvider("run", calls), appRequiresAdmin: true));
        Assert.Equal(["enable task", "disable run", "enable run", "disable task", "enable task"], calls);
    }
}

using DorraTra.Core.Paths;

namespace DorraTra.Tests.Core;

public sealed class PathsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorratra-paths-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Suite_folder_moves_behind_a_marker_and_reverts_merging_later_changes()
    {
        var (roaming, local) = (Path.Combine(_dir, "roaming"), Path.Combine(_dir, "local"));
        var legacy = AutomationSuiteFolder.Resolve(null, roaming, local);
        Directory.CreateDirectory(legacy.LegacyRoaming);
        Directory.CreateDirectory(Path.Combine(legacy.LegacyLocal, "sub"));
        File.WriteAllText(Path.Combine(legacy.LegacyRoaming, "a.json"), "old");
        File.WriteAllText(Path.Combine(legacy.LegacyLocal, "sub", "b.bin"), "local");
        var before = DateTime.UtcNow.AddHours(-2);
        foreach (var f in Directory.GetFiles(_dir, "*", SearchOption.AllDirectories)) File.SetLastWriteTimeUtc(f, before);
        var mutex = "DorraTraTest" + Guid.NewGuid().ToString("N");

        Assert.Equal(SuiteFolderMoveOutcome.NoSpace, AutomationSuiteFolder.Move(legacy, "test", before, _ => 0, mutex).Outcome);
        var moved = AutomationSuiteFolder.Move(legacy, "test", before.AddHours(1), _ => null, mutex);
        Assert.Equal((SuiteFolderMoveOutcome.Moved, 2), (moved.Outcome, moved.Files));
        var now = AutomationSuiteFolder.Resolve(null, roaming, local);
        Assert.True(now.Moved);
        Assert.Equal("local", File.ReadAllText(Path.Combine(now.Local, "sub", "b.bin")));
        Assert.True(File.Exists(Path.Combine(legacy.LegacyRoaming, AutomationSuiteFolder.LegacyMovedNoteName)));

        File.WriteAllText(Path.Combine(now.Roaming, "a.json"), "new");
        var reverted = AutomationSuiteFolder.RevertToLegacy(now, DateTime.UtcNow, mutex);
        Assert.Equal(SuiteFolderRevertOutcome.Reverted, reverted.Outcome);
        Assert.Equal(["roaming:a.json"], reverted.Merged);
        Assert.Equal("new", File.ReadAllText(Path.Combine(legacy.LegacyRoaming, "a.json")));
        Assert.False(AutomationSuiteFolder.Resolve(null, roaming, local).Moved);
    }

    [Fact]
    public void App_data_prefers_the_isolated_root_then_portable_data_then_the_user_folders()
    {
        var iso = FlowAppData.Resolve("Tool", "-2", _dir, portable: true, _dir, null, null);
        Assert.Equal((Path.Combine(_dir, "Tool-2", "Local"), true), (iso.Local, iso.IsIsolated));

        var data = Path.Combine(_dir, "exe", FlowAppData.PortableFolderName);
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "settings.json"), "{}");
        var flat = FlowAppData.Resolve("Tool", null, null, portable: true, Path.Combine(_dir, "exe"), null, null);
        Assert.Equal((data, data), (flat.Roaming, flat.Local));
        var second = FlowAppData.Resolve("Tool", "-2", null, portable: true, Path.Combine(_dir, "exe"), null, null);
        Assert.Equal(Path.Combine(data, "Local-2"), second.Local);

        var user = FlowAppData.Resolve("Tool", null, null, portable: false, null, Path.Combine(_dir, "r"), Path.Combine(_dir, "l"));
        Assert.Equal(Path.Combine(_dir, "l", "Tool", "logs", "tool-diag.log"), user.LogFile());
    }

    [Fact]
    public void Portable_app_paths_live_beside_the_executable()
    {
        var data = Path.Combine(AppContext.BaseDirectory, "Data");
        var existed = Directory.Exists(data);
        try
        {
            var paths = new AppPaths("Tool", PathMode.Portable);
            Assert.True(paths.IsPortable);
            Assert.Equal(Path.Combine(data, "Logs", "a.log"), paths.GetLogFile("a.log"));
            Assert.True(Directory.Exists(paths.CacheDir));
        }
        finally { if (!existed && Directory.Exists(data)) Directory.Delete(data, recursive: true); }
    }
}

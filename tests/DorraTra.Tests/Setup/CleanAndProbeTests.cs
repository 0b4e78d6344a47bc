/*
 * Covers the setup's clean sweep and its machine and project probes. Scan takes a scope built from
 * SetupChoices and returns items, each with a Kind, a target path, a size, and Choice and On
 * flags. The tests build a fake install tree under a temporary root and pick items out by target
 * or Kind. The probe tests check slot suggestions from cores and memory, and the order in which a
 * project folder's problems are named.
 */
using PelbeDex;
using PelbeDexSetup;

namespace DorraTra.Tests.Setup;

public class CleanAndProbeTests
{
    [Fact]
    public void Scan_lists_what_an_earlier_install_left()
    {
        var root = Directory.CreateTempSubdirectory("pbdx-scan").FullName;
        try
        {
            string P(params string[] parts) => Path.Combine([root, .. parts]);
            // Every file holds five bytes, which is the size the settings item reports.
            void Put(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "12345"); }
            Put(P("app", "PelbeDex.exe"));
            Put(P("app.old-1a2b", "PelbeDex.exe"));
            Directory.CreateDirectory(P("app.keep"));
            Put(P("home", "settings.json"));
            Put(P("home", "ws", "game", "scene.blend"));
            Put(P("home", "logs", "tray.log"));
            Put(P("home", "app", "PelbeDex.exe"));
            Put(P("home", "update", "next.zip"));
            Put(P("programs", "Test", "PelbeDex.lnk"));
            // Saving the manifest with these folders lets Scan report programs/Test as the
            // shortcut folder even though the folder is not named after the app.
            new InstallManifest { AppDir = P("app"), StartMenuDir = P("programs", "Test") }.Save();
            var c = new SetupChoices { AppDir = P("app"), Home = P("home"), RegId = "Test", ProgramsRoot = P("programs"), DesktopRoot = P("desktop") };

            var items = CleanSweep.Scan(c.Scope);

            string Kind(string target) => items.Single(i => i.Target == target).Kind;
            Assert.Equal("app", Kind(P("app")));
            // A sibling named app.old- plus a suffix counts as a leftover of an earlier install.
            // app.keep is not listed at all.
            Assert.Equal("app_leftover", Kind(P("app.old-1a2b")));
            Assert.DoesNotContain(items, i => i.Target == P("app.keep"));
            Assert.Equal("legacy_app", Kind(P("home", "app")));
            Assert.Equal("update_tmp", Kind(P("home", "update")));
            Assert.Equal("shortcut", Kind(P("programs", "Test")));
            // User data under home is split by kind. Settings are offered and preselected, and
            // their Bytes sum the file sizes. Workspace and logs are not preselected.
            var settings = items.Single(i => i.Kind == "data_settings");
            Assert.True(settings.Choice && settings.On);
            Assert.Equal(5, settings.Bytes);
            Assert.False(items.Single(i => i.Kind == "data_ws").On);
            Assert.False(items.Single(i => i.Kind == "data_logs").On);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Scan_without_manifest_takes_only_this_instances_shortcuts()
    {
        var root = Directory.CreateTempSubdirectory("pbdx-lnk").FullName;
        try
        {
            string P(params string[] parts) => Path.Combine([root, .. parts]);
            void Put(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, ""); }
            // With no manifest and no RegId, only shortcuts named exactly PelbeDex belong to this
            // instance. Setting RegId to Lab switches the match to the names carrying the (Lab)
            // suffix.
            Put(P("programs", "PelbeDex", "PelbeDex.lnk"));
            Put(P("programs", "PelbeDex (Lab)", "PelbeDex.lnk"));
            Put(P("desktop", "PelbeDex.lnk"));
            Put(P("desktop", "PelbeDex (Lab).lnk"));
            var c = new SetupChoices { AppDir = P("app"), Home = P("home"), ProgramsRoot = P("programs"), DesktopRoot = P("desktop") };

            var mine = CleanSweep.Scan(c.Scope).Where(i => i.Kind == "shortcut").Select(i => i.Target).ToList();

            Assert.Equal(new[] { P("desktop", "PelbeDex.lnk"), P("programs", "PelbeDex") }.Order(), mine.Order());
            c.RegId = "Lab";
            var lab = CleanSweep.Scan(c.Scope).Where(i => i.Kind == "shortcut").Select(i => i.Target).ToList();
            Assert.Equal(new[] { P("desktop", "PelbeDex (Lab).lnk"), P("programs", "PelbeDex (Lab)") }.Order(), lab.Order());
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Slots_follow_cores_and_memory_within_1_to_16()
    {
        // With eight cores, 16 * 1024 of memory gives 4 slots and 64 * 1024 gives 6. One core with
        // 2048 gives the minimum of 1, and 128 cores with the largest memory are capped at 16.
        Assert.Equal(4, Probe.SuggestSlots(8, 16 * 1024));
        Assert.Equal(6, Probe.SuggestSlots(8, 64 * 1024));
        Assert.Equal(1, Probe.SuggestSlots(1, 2048));
        Assert.Equal(16, Probe.SuggestSlots(128, 1024 * 1024));
    }

    [Fact]
    public void ProjectProblem_names_the_first_missing_part()
    {
        var root = Directory.CreateTempSubdirectory("pbdx-proj").FullName;
        try
        {
            // The checks run in a fixed order and the first failure is named. The order is a blank
            // root, a root that does not exist, no Pipeline/bl.sh, then no game folder holding
            // project.json. An empty game folder is not enough.
            Assert.Equal("role.err.no_root", Probe.ProjectProblem(" "));
            Assert.Equal("role.err.root_missing", Probe.ProjectProblem(Path.Combine(root, "none")));
            Assert.Equal("role.err.no_pipeline", Probe.ProjectProblem(root));
            Directory.CreateDirectory(Path.Combine(root, "Pipeline"));
            File.WriteAllText(Path.Combine(root, "Pipeline", "bl.sh"), "");
            Assert.Equal("role.err.no_games", Probe.ProjectProblem(root));
            Directory.CreateDirectory(Path.Combine(root, "Games", "empty"));
            Assert.Equal("role.err.no_games", Probe.ProjectProblem(root));
            File.WriteAllText(Path.Combine(root, "Games", "empty", "project.json"), "{}");
            Assert.Null(Probe.ProjectProblem(root));
        }
        finally { Directory.Delete(root, true); }
    }
}

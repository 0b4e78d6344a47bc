/*
 * Exercises the settings stores kept in small files: the shared JSON updater, timed-confirm
 * profiles, the game order, the toast sound switch and the auto-update policy. Each test works
 * under a temporary folder that is created per instance and deleted in Dispose. The toast test is
 * the exception: it uses the real settings path and puts the old file back. Path overrides and
 * cache resets are static, so each is undone in a finally block to keep it from leaking into other
 * tests.
 */
using System.Text.Json.Nodes;
using DorraTra.Platform.Games;
using DorraTra.Platform.Settings;

namespace DorraTra.Tests.Platform;

public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorratra-plat-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Shared_json_update_keeps_other_keys_and_leaves_a_corrupt_file_alone()
    {
        var path = Path.Combine(_dir, "shared.json");
        // An absent file reports FirstRun. The eight parallel updates then race on one file.
        // Finding 9 keys afterwards (a plus k0 to k7) shows that no update overwrote another's
        // key.
        Assert.Equal(SharedJsonFile.UpdateResult.FirstRun, SharedJsonFile.Update(path, o => { o["a"] = 1; return true; }));
        var parallel = Enumerable.Range(0, 8).Select(i => Task.Run(() =>
            SharedJsonFile.Update(path, o => { o["k" + i] = i; return true; }))).ToArray();
        Task.WaitAll(parallel);
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Assert.Equal(9, root.Count);
        // A callback that returns false asks for no write, which gives Unchanged.
        Assert.Equal(SharedJsonFile.UpdateResult.Unchanged, SharedJsonFile.Update(path, _ => false));

        File.WriteAllText(path, "{broken");
        // A file that fails to parse is reported as Corrupt and left exactly as it was. Only
        // replaceCorrupt lets the update overwrite it.
        Assert.Equal(SharedJsonFile.UpdateResult.Corrupt, SharedJsonFile.Update(path, o => { o["b"] = 2; return true; }));
        Assert.Equal("{broken", File.ReadAllText(path));
        Assert.Equal(SharedJsonFile.UpdateResult.Written,
            SharedJsonFile.Update(path, o => { o["b"] = 2; return true; }, replaceCorrupt: true));
    }

    [Fact]
    public void Timed_confirm_settings_save_and_resolve_by_kind()
    {
        TimedConfirmSettings.PathOverride = Path.Combine(_dir, "timed-confirm.json");
        try
        {
            // Clearing the cache before and after Update forces Load to read the file just written
            // rather than a value held in memory.
            TimedConfirmSettings.ResetCacheForTest();
            Assert.True(TimedConfirmSettings.Update(d =>
                d.Attended.Kinds["restart"] = new TimedConfirmRule { Seconds = 99999, Choice = TimedConfirmChoice.Yes }));
            TimedConfirmSettings.ResetCacheForTest();
            var data = TimedConfirmSettings.Load();

            var restart = TimedConfirmSettings.Resolve(data, TimedConfirmKind.Restart, unattended: false);
            // The 99999 seconds saved for restart come back clamped to MaxSeconds. Delete has no
            // saved rule, so unattended it resolves to 15 seconds and No. For an unattended
            // SystemRestart, a caller's Yes still resolves to No.
            Assert.Equal((TimedConfirmSettings.MaxSeconds, TimedConfirmChoice.Yes), (restart.Seconds, restart.Choice));
            var delete = TimedConfirmSettings.Resolve(data, TimedConfirmKind.Delete, unattended: true);
            Assert.Equal((15, TimedConfirmChoice.No), (delete.Seconds, delete.Choice));
            Assert.Equal(TimedConfirmChoice.No, TimedConfirmSettings.Resolve(data, TimedConfirmKind.SystemRestart, true, callerChoice: TimedConfirmChoice.Yes).Choice);
        }
        finally
        {
            TimedConfirmSettings.PathOverride = null;
            TimedConfirmSettings.ResetCacheForTest();
        }
    }

    [Fact]
    public void Timed_confirm_caller_choice_beats_the_profile_without_caller_seconds()
    {
        // A fresh TimedConfirmSettingsData needs no file. The caller's No overrides the attended
        // profile's Yes even though the caller gives no seconds.
        var data = new TimedConfirmSettingsData();
        data.Attended.Choice = TimedConfirmChoice.Yes;
        Assert.Equal(TimedConfirmChoice.No,
            TimedConfirmSettings.Resolve(data, TimedConfirmKind.Delete, unattended: false, callerChoice: TimedConfirmChoice.No).Choice);
    }

    [Fact]
    public void Game_order_store_saves_a_normalised_order_once()
    {
        var store = new GameOrderStore(Path.Combine(_dir, "g", GameOrderStore.FileName));
        Assert.Empty(store.Load());
        // Save trims names, drops blanks and drops duplicates regardless of case, keeping the
        // first spelling, so " b", "a", "B", "" become b, a. Saving that same order again writes
        // nothing and returns false.
        Assert.True(store.Save([" b", "a", "B", ""]));
        Assert.Equal(["b", "a"], store.Load());
        Assert.False(store.Save(["b", "a"]));
        // Move clamps the step: moving a by -5 from index 1 stops at the front. Resolve keeps the
        // saved order first and appends the remaining known names in their given order.
        Assert.Equal(["a", "b"], GameOrder.Move(store.Load(), "a", -5));
        Assert.Equal(["b", "a", "c"], GameOrder.Resolve(["b"], ["a", "b", "c"]));
    }

    [Fact]
    public void Toast_sound_is_off_only_when_its_file_says_0()
    {
        // The sound setting has no path override, so the real file is backed up and restored
        // afterwards. Its folder is deleted only if it did not exist before the test.
        var file = ToastSoundSettings.FilePath;
        var dirExisted = Directory.Exists(Path.GetDirectoryName(file));
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            ToastSoundSettings.SetEnabled(false);
            ToastSoundSettings.Reload();
            Assert.False(ToastSoundSettings.IsEnabled());
            File.Delete(file);
            // With the file deleted, Reload finds nothing and the sound counts as on.
            ToastSoundSettings.Reload();
            Assert.True(ToastSoundSettings.IsEnabled());
        }
        finally
        {
            if (saved is not null) File.WriteAllText(file, saved);
            else if (!dirExisted) Directory.Delete(Path.GetDirectoryName(file)!, recursive: true);
            ToastSoundSettings.Reload();
        }
    }

    [Fact]
    public void Auto_update_policy_disables_normalised_ids_and_falls_back_to_defaults_on_a_bad_file()
    {
        AppAutoUpdatePolicy.PathOverride = Path.Combine(_dir, "policy", AppAutoUpdatePolicy.FileName);
        try
        {
            // Before any policy file exists, the defaults already disable FlowVPN64.exe.
            Assert.False(AppAutoUpdatePolicy.IsEnabled("FlowVPN64.exe"));
            // Ids are normalised before they are stored, so Flow2.exe and flow land on the same id
            // and the second Set reports Unchanged. FlowVPN stays disabled as an id of its own.
            Assert.Equal(AppAutoUpdatePolicy.WriteResult.Written, AppAutoUpdatePolicy.Set(["Flow2.exe"], false, "test"));
            Assert.Equal(AppAutoUpdatePolicy.WriteResult.Unchanged, AppAutoUpdatePolicy.Set(["flow"], false, "test"));
            Assert.False(AppAutoUpdatePolicy.IsEnabled("Flow"));
            Assert.False(AppAutoUpdatePolicy.IsEnabled("FlowVPN"));

            // A file holding an array instead of the expected object is ignored. Flow reverts to
            // enabled, while the default for FlowVPN still applies.
            File.WriteAllText(AppAutoUpdatePolicy.FilePath, "[1]");
            Assert.True(AppAutoUpdatePolicy.IsEnabled("Flow"));
            Assert.False(AppAutoUpdatePolicy.IsEnabled("FlowVPN"));
        }
        finally { AppAutoUpdatePolicy.PathOverride = null; }
    }
}

/*
 * Exercises the file-backed storage helpers in a temp folder that Dispose deletes: JsonFileStore
 * for one JSON document, FolderItemStore for one JSON file per keyed item, DebouncedFileWatcher,
 * the rolling file logger, and the hash and embedded-resource helpers. xUnit creates a new
 * instance for each test, so each test gets its own folder and no files are shared between tests.
 */
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using Microsoft.Extensions.Logging;

namespace DorraTra.Tests.Core;

public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorratra-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    public sealed class Settings
    {
        public string Name { get; set; } = "";
        public int Count { get; set; }
    }

    public sealed class Note
    {
        public string? Id { get; set; }
        public string Text { get; set; } = "";
    }

    [Fact]
    public void JsonFileStore_saves_loads_and_updates()
    {
        var path = Path.Combine(_dir, "sub", "settings.json");
        // The target sits in a "sub" folder that does not exist yet, so the save is expected to
        // create it.
        var store = new JsonFileStore<Settings>(path);

        // A missing file loads as a default instance and is reported as Missing rather than as an
        // error.
        Assert.Equal(0, store.Load().Count);
        Assert.Equal(JsonLoadStatus.Missing, store.LastLoadStatus);
        store.Save(new Settings { Name = "a", Count = 1 });
        // Update is expected to apply the function to the saved value and persist the result, so
        // Count goes from 1 to 2 while Name stays "a".
        store.Update(s => { s.Count++; return s; });

        var again = new JsonFileStore<Settings>(path).Load();
        Assert.Equal(("a", 2), (again.Name, again.Count));
        // No *.tmp file may be left next to the target after the saves.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
    }

    [Fact]
    public void JsonFileStore_quarantines_a_corrupt_file_and_refuses_to_save_over_an_unreadable_one()
    {
        var path = Path.Combine(_dir, "broken.json");
        File.WriteAllText(path, "{ not json");
        var store = new JsonFileStore<Settings>(path);

        // A corrupt file loads as defaults (Name is "") and is moved aside into a
        // broken.json.corrupted-*.bak copy, so nothing remains at the original path.
        Assert.Equal("", store.Load().Name);
        Assert.Equal(JsonLoadStatus.Quarantined, store.LastLoadStatus);
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(_dir, "broken.json.corrupted-*.bak"));

        // The unreadable flag is set by path through JsonStoreHealth, not on the store instance.
        // The finally clears it so that later saves to the same path are not refused.
        JsonStoreHealth.MarkUnreadable(store.FilePath, "test");
        try { Assert.Throws<JsonStoreReadFailedException>(() => store.Save(new Settings())); }
        finally { JsonStoreHealth.MarkReadable(store.FilePath); }
    }

    [Fact]
    public void FolderItemStore_loads_each_file_skips_bad_ones_and_splits_duplicate_keys()
    {
        File.WriteAllText(Path.Combine(_dir, "a.json"), """{ "id": "b", "text": "first" }""");
        File.WriteAllText(Path.Combine(_dir, "b.json"), """{ "id": "b", "text": "second" }""");
        File.WriteAllText(Path.Combine(_dir, "c.json"), """{ "text": "no key" }""");
        File.WriteAllText(Path.Combine(_dir, "d.json"), "not json");
        // Two files both claim key "b", one has no key, and one is not JSON. The expected result
        // keeps items in file order: a.json's duplicate becomes "b (2)", b.json keeps "b", the
        // keyless c.json gets "c" to match its file name, and d.json is quarantined.
        var store = new FolderItemStore<Note>(_dir, new FolderItemStoreOptions<Note>
        {
            KeyOf = n => n.Id,
            SetKey = (n, k) => n.Id = k,
            QuarantineCorrupt = true,
        });

        var result = store.LoadAll();

        Assert.False(result.FolderUnreadable);
        Assert.Equal(new[] { "b (2)", "b", "c" }, result.Items.Select(n => n.Id));
        Assert.Single(result.Quarantined);
        Assert.Equal(Path.Combine(_dir, "b.json"), store.PathOf(result.Items[1]));
        // NewPathFor steps around the existing c.json by adding " (2)", and turns the reserved
        // device name CON into CON_.
        Assert.Equal(Path.Combine(_dir, "c (2).json"), store.NewPathFor(new Note { Id = "c" }));
        Assert.Equal(Path.Combine(_dir, "CON_.json"), store.NewPathFor(new Note { Id = "CON" }));
        // Delete removes the file the item was loaded from, here a.json.
        Assert.True(store.Delete(result.Items[0]));
        Assert.False(File.Exists(Path.Combine(_dir, "a.json")));
    }

    [Fact]
    public async Task DebouncedFileWatcher_reports_changed_paths_and_waits_for_a_missing_folder()
    {
        var got = new TaskCompletionSource<IReadOnlyCollection<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The watcher is given a 100 ms debounce. The TaskCompletionSource runs its continuations
        // asynchronously, so the test does not resume on the watcher's callback thread.
        using var watcher = new DebouncedFileWatcher(_dir, "*.txt", TimeSpan.FromMilliseconds(100), paths => got.TrySetResult(paths));
        // The "later" folder does not exist, so this watcher starts with IsWatching false instead
        // of failing.
        using var waiting = new DebouncedFileWatcher(Path.Combine(_dir, "later"), "*", TimeSpan.Zero, _ => { });

        Assert.True(watcher.IsWatching);
        Assert.False(waiting.IsWatching);
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "1");
        Assert.Contains(Path.Combine(_dir, "a.txt"), await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void RollingFileLogger_writes_kst_lines_folds_repeats_and_rolls_over()
    {
        var path = Path.Combine(_dir, "diag.log");
        // A MaxFileBytes of 300 is small enough that the ten warnings roll the file exactly once:
        // diag.log.bak1 must exist and diag.log.bak2 must not.
        using (var provider = new RollingFileLoggerProvider(new LoggerConfig { FilePath = path, MaxFileBytes = 300 }))
        {
            var log = provider.CreateLogger("Area");
            // Digits fold into one repeat key, so the lines differ by letters.
            for (char c = 'k'; c < 'u'; c++) log.LogWarning("line {Word} with some padding text", new string(c, 3));
            // Two identical messages in a row: the second is expected to be counted in
            // SuppressedCount rather than written.
            log.LogWarning("same"); log.LogWarning("same");
            Assert.True(provider.SuppressedCount >= 1);
        }

        Assert.True(File.Exists(path + ".bak1"));
        Assert.False(File.Exists(path + ".bak2"));
        // The current file's first line must start with a KST timestamp, then the level as WARN,
        // then the category name.
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d KST\] \[WARN\] \[Area\] ", File.ReadAllLines(path)[0]);
    }

    [Fact]
    public async Task FileHash_gives_lowercase_hex_and_EmbeddedText_reads_a_resource()
    {
        var path = Path.Combine(_dir, "abc.txt");
        File.WriteAllText(path, "abc");
        // Both digests come back as lowercase hex; the SHA-256 helper is async and the MD5 helper
        // is not.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await FileHash.Sha256FileAsync(path));
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileHash.Md5File(path));
        var core = typeof(FileHash).Assembly;
        // EmbeddedText.Read takes the full manifest resource name and returns null rather than
        // throwing for a name the assembly does not contain.
        Assert.Contains("\"FlowRPA\"", EmbeddedText.Read(core, "DorraTra.Core.Compat.legacy-names.json"));
        Assert.Null(EmbeddedText.Read(core, "DorraTra.Core.none.json"));
    }
}

/*
 * Checks that the UI state store behind FlowAreaCardState keeps its values in a JSON file, so a
 * second JsonUiStateStore on the same path sees the writes, and that its own changes show through
 * the first store. A second test loads a file whose Texts entry is null.
 */
using DorraTra.UI.Controls;
using DorraTra.UI.Services;

namespace DorraTra.Tests.UI;

public sealed class StateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty directory, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dorratra-ui-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void FlowAreaCardState_store_is_shared_through_its_file()
    {
        var path = Path.Combine(_dir, "ui-state.json");
        // Store is static, so the finally block must set it back, or later tests would keep
        // writing to this file.
        FlowAreaCardState.Store = new JsonUiStateStore(path);
        try
        {
            FlowAreaCardState.Set("Area.Log", false);
            FlowAreaCardState.SetString("Area.Width", "320");

            // A second store on the same path stands for another window. Reading the values back
            // shows that the first store wrote them to the file.
            var otherWindow = new JsonUiStateStore(path);
            Assert.False(otherWindow.GetBool("Area.Log"));
            Assert.Equal("320", otherWindow.GetString("Area.Width"));
            // A null text removes the entry, and FlowAreaCardState then returns null for it.
            otherWindow.SetString("Area.Width", null);
            Assert.Null(FlowAreaCardState.GetString("Area.Width"));
            otherWindow.Clear();
            Assert.Null(FlowAreaCardState.Get("Area.Log"));
        }
        finally
        {
            FlowAreaCardState.Store = null!;
        }
    }

    [Fact]
    public void JsonUiStateStore_reads_a_file_written_before_texts_existed()
    {
        var path = Path.Combine(_dir, "old-state.json");
        // Texts is null here. The store must treat it as empty, so it can still read the file and
        // then write to it.
        File.WriteAllText(path, "{\"Flags\":{\"Area.Log\":true},\"Texts\":null}");
        var store = new JsonUiStateStore(path);

        Assert.Null(store.GetString("Area.Width"));
        store.SetString("Area.Width", "200");
        Assert.Equal("200", store.GetString("Area.Width"));
        Assert.True(store.GetBool("Area.Log"));
    }
}

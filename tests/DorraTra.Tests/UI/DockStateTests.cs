/*
 * Checks that FlowDockState stores each dock entry as JSON under its key in the static Store. A
 * new store on the same file reads the entries back. Entries that fail to parse or were never
 * written give null.
 */
using DorraTra.UI.Controls;

namespace DorraTra.Tests.UI;

public class DockStateTests
{
    [Fact]
    public void FlowDockState_keeps_a_dock_state_in_its_file_and_forgets_it_when_reset_clears_the_store()
    {
        var dir = Directory.CreateTempSubdirectory("dock-state-");
        var path = Path.Combine(dir.FullName, "dock-state.json");
        try
        {
            FlowDockState.Store = new JsonUiStateStore(path);
            FlowDockState.Set("main.log", new FlowDockStateEntry(IsOpen: false, IsFloating: true, PanelWidth: 340));
            // NaN as PanelWidth has to survive the round trip through JSON.
            FlowDockState.Set("main.tools", new FlowDockStateEntry(true, false, double.NaN));
            // A truncated JSON value written straight to the store stands for a damaged entry.
            FlowDockState.Store.SetString("main.broken", "{\"IsOpen\":");

            // A fresh store on the same file stands for the next start of the program.
            FlowDockState.Store = new JsonUiStateStore(path);
            Assert.Equal(new FlowDockStateEntry(false, true, 340), FlowDockState.Get("main.log"));
            Assert.True(double.IsNaN(FlowDockState.Get("main.tools")!.PanelWidth));
            Assert.Null(FlowDockState.Get("main.broken"));
            Assert.Null(FlowDockState.Get("main.unknown"));

            // What FlowLayoutReset.ResetAll does to the dock store.
            FlowDockState.Store.Clear();
            Assert.Null(new JsonUiStateStore(path).GetString("main.log"));
            Assert.Null(FlowDockState.Get("main.log"));
        }
        finally
        {
            // Store is static, so it is cleared before the folder is deleted, and no later test
            // can reach the deleted file through it.
            FlowDockState.Store = null!;
            dir.Delete(recursive: true);
        }
    }
}

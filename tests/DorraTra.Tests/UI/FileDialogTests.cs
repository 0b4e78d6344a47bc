using DorraTra.UI.Controls;
using DorraTra.UI.Services;
using DorraTra.UI.Views;

namespace DorraTra.Tests.UI;

public class FileDialogTests
{
    [Fact]
    public void Picker_filter_becomes_label_and_pattern_pairs()
    {
        var groups = FlowFilePickerFilter.ParseFilterGroups("Images|*.png;*.jpg|Empty| |All files (*.*)|*.*; *.*|Dangling");

        // A pair without a pattern and a label without a pair are dropped; a label with "(" is kept as written.
        Assert.Equal(new[] { "Images (*.png;*.jpg)", "All files (*.*)" }, groups.Select(g => g.Label));
        // Only "*.*" entries mean every file, which the explorer takes as an empty filter.
        Assert.Equal(new[] { "*.png;*.jpg", "" }, groups.Select(g => g.GlobPattern));
    }

    [Fact]
    public void Explorer_view_state_is_saved_and_read_back_within_bounds()
    {
        var dir = Directory.CreateTempSubdirectory("file-dialog-history-");
        try
        {
            var path = Path.Combine(dir.FullName, "file-dialog-history.json");
            new FileDialogHistoryStore(path).SaveExplorerState(new FlowFileExplorerViewState
            {
                View = FlowFileExplorerView.LargeIcons,
                Pane = FlowFileExplorerPane.Preview,
                PaneWidth = 5000,
                ShowHidden = true,
                ShowFileExtensions = false,
                FolderViews =
                {
                    new FlowFolderViewEntry { Path = @"C:\Work", View = FlowFileExplorerView.List },
                    new FlowFolderViewEntry { Path = " ", View = FlowFileExplorerView.Tiles },
                },
            });

            // A fresh store on the same file stands for the next time a dialog opens.
            var state = new FileDialogHistoryStore(path).LoadExplorerState();
            Assert.Equal(FlowFileExplorerView.LargeIcons, state.View);
            Assert.Equal(FlowFileExplorerPane.Preview, state.Pane);
            Assert.Equal(1200, state.PaneWidth);
            Assert.True(state.ShowHidden);
            Assert.False(state.ShowFileExtensions);
            var folder = Assert.Single(state.FolderViews);
            Assert.Equal((@"C:\Work", FlowFileExplorerView.List), (folder.Path, folder.View));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    [Fact]
    public void Remembered_folder_leads_the_next_dialog_and_falls_back_to_a_live_parent()
    {
        var dir = Directory.CreateTempSubdirectory("file-dialog-history-");
        try
        {
            var store = new FileDialogHistoryStore(Path.Combine(dir.FullName, "file-dialog-history.json"));
            var work = Directory.CreateDirectory(Path.Combine(dir.FullName, "work", "deep")).FullName;
            string key = FileDialogHistoryStore.ExplicitKey("export");

            // A picked file remembers its folder, under its key and as the last place of any dialog.
            store.Remember(key, FileDialogKind.Open, Path.Combine(work, "a.txt"));
            Assert.Equal(work, store.ResolveInitialDirectory(key, null));
            Assert.Equal(work, store.ResolveInitialDirectory("other", null));
            // The caller's own existing folder wins.
            Assert.Equal(dir.FullName, store.ResolveInitialDirectory(key, dir.FullName));

            // A deleted folder leads to its nearest live parent.
            Directory.Delete(work);
            Assert.Equal(Path.GetDirectoryName(work), store.ResolveInitialDirectory(key, null));

            // Switched off, nothing is remembered or offered.
            store.Enabled = false;
            Assert.Null(store.ResolveInitialDirectory(key, null));
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}

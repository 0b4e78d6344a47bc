using System.Collections.ObjectModel;
using System.Globalization;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// Collection controls demo: a file-list DataGrid and a ListView sharing the same
/// <see cref="SampleFile"/> rows, a pager whose current page is echoed in a text line, and a
/// transfer list with seeded candidate/selected sets.
/// </summary>
public partial class ShowcaseCollection
{
    public ShowcaseCollection()
    {
        InitializeComponent();

        // The same array instance backs both controls, so they always show identical rows.
        SampleFile[] files =
        [
            new("Report.pdf", "2.3 MB", "2026-04-18"),
            new("Notes.md", "14 KB", "2026-04-20"),
            new("photos.zip", "182 MB", "2026-04-15"),
            new("backup.tar", "1.1 GB", "2026-04-10"),
            new("data.csv", "3.4 MB", "2026-04-21"),
        ];
        SampleFiles.ItemsSource = files;
        SampleListView.ItemsSource = files;

        // The page value is formatted with invariant culture so the echo text does not vary with
        // the system locale.
        Pager.PageChanged += (_, page) => PageEcho.Text = "현재 페이지: " + page.ToString(CultureInfo.InvariantCulture);

        // SourceItems is seeded without the entry already in TargetItems.
        Transfer.SourceItems = new ObservableCollection<object> { "Apple", "Banana", "Cherry", "Durian", "Elderberry", "Fig", "Grape" };
        Transfer.TargetItems = new ObservableCollection<object> { "Mango" };
    }

    /// <summary>Typed row for the FlowDataGrid sample.</summary>
    public sealed class SampleFile(string name, string size, string modified)
    {
        public string Name { get; } = name;
        public string Size { get; } = size;
        public string Modified { get; } = modified;
    }
}

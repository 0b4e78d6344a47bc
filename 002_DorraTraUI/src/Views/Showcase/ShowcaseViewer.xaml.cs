namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// Viewer controls demo: code, markdown, diff, log and JSON viewers with sample text, laid out
/// entirely in markup.
/// </summary>
public partial class ShowcaseViewer
{
    public ShowcaseViewer()
    {
        InitializeComponent();
    }
}

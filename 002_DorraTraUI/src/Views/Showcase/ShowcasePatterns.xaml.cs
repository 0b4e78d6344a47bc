namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// UI patterns demo: the empty state and the skeleton loading placeholder, laid out entirely in
/// markup.
/// </summary>
public partial class ShowcasePatterns
{
    public ShowcasePatterns()
    {
        InitializeComponent();
    }
}

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// Selection controls demo: hover/selected/always-expanded/animation-off states, laid out
/// entirely in markup.
/// </summary>
public partial class ShowcaseChoice
{
    public ShowcaseChoice()
    {
        // No code-behind logic; all states come from markup.
        InitializeComponent();
    }
}

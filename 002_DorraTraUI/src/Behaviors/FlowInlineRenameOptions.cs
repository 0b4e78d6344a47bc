/*
 * Settings bag for an inline rename: file-name mode, minimum width, anchor element and an end
 * callback.
 */
namespace DorraTra.UI.Behaviors;

public sealed class FlowInlineRenameOptions
{
    public bool IsFileName { get; set; }
    public double MinWidth { get; set; } = 120;
    public System.Windows.FrameworkElement? Anchor { get; set; }
    public Action<bool>? Ended { get; set; }
}

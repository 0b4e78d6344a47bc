/*
 * Contract for content that attaches to and detaches from a dock panel.
 */
namespace DorraTra.UI.Controls;

public interface IFlowDockContent
{
    object AttachToDock(FlowDockPanel panel);

    void DetachFromDock(FlowDockPanel panel);
}

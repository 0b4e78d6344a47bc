namespace DorraTra.UI.Controls;

/// <summary>One option of a <see cref="FlowCascader"/> level; a node without children is a leaf and ends the pick.</summary>
public sealed class FlowCascaderNode
{
    public string Label { get; set; } = string.Empty;

    public List<FlowCascaderNode> Children { get; set; } = new();
}

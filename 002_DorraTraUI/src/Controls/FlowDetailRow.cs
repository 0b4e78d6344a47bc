/*
 * Immutable label/value pair used as one details row; ToString joins both as "Label: Value".
 */
namespace DorraTra.UI.Controls;

public sealed class FlowDetailRow
{
    public FlowDetailRow(string label, string value)
    {
        Label = label;
        Value = value;
    }

    public string Label { get; }

    public string Value { get; }

    public override string ToString() => Label + ": " + Value;
}

using System.Text.Json.Nodes;
using DorraTra.Platform.Ai;

namespace DorraTra.UI.Ai;

/// <summary>How a result's data should be presented inline.</summary>
public enum SageItemKind
{
    Text,
    Log,
    Json,
    Table,
    Image,
    FileRef
}

/// <summary>Local helpers over the <c>SageResult</c> record.
/// A structured result is one whose data is a JSON object or array.</summary>
internal static class SageResultExtensions
{
    /// <summary>
    /// True only for a JSON object or array. Scalars, strings and null count as unstructured.
    /// </summary>
    public static bool Shape(this SageResult r) => r.Data is JsonObject or JsonArray;
}

namespace DorraTra.Core.Text.Markdown;

/// <summary>열 정렬.</summary>
public enum MdAlign { None, Left, Center, Right }

#nullable enable
namespace DorraTra.UI.Controls;

/// <summary>업데이트 상태 표시의 종류.</summary>
public enum FlowUpdateStatusKind { Info, Success, Error }

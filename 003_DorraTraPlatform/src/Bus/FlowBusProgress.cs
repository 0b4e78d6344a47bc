namespace DorraTra.Platform.Bus;

/// <summary>버스로 알리는 진행 상황 — 백분율(모르면 null)과 메시지.</summary>
public readonly record struct FlowBusProgress(int? Percent, string Message);

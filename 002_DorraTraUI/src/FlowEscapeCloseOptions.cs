using System;

namespace DorraTra.UI;

/// <summary><see cref="FlowEscapeClose"/> 의 옵션.</summary>
public sealed class FlowEscapeCloseOptions
{
    /// <summary>닫기 전에 묻는 조건 — false 면 닫지 않음.</summary>
    public Func<bool>? CanClose { get; init; }

    /// <summary>창 닫기 대신 실행할 동작.</summary>
    public Action? OnClose { get; init; }

    /// <summary>Shift+Alt+X 로도 닫을지.</summary>
    public bool CloseOnShiftAltX { get; init; }

    /// <summary>F1 을 누르면 실행할 도움말 동작.</summary>
    public Action? OnHelp { get; init; }
}

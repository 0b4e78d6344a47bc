namespace DorraTra.Core.Paths;

/// <summary>
/// MirerioAutomation 폴더 이전 이후의 표준 폴더 형상을 일원화해 표현하는 DTO입니다.
/// </summary>
public sealed record AutomationSuiteLayout(
    string Roaming,
    string Local,
    bool Moved,
    bool Isolated,
    string NewRoaming,
    string NewLocal,
    string LegacyRoaming,
    string LegacyLocal);

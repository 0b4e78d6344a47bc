using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorraTra.Core.Contracts;

/// <summary>
/// 공유 진실 표 — 종료 코드·사유값·명령 별칭·install phase 어휘를
/// <strong>이곳 한 곳에서만</strong> 짓는다. 서버·클라이언트가 각자 베껴 두면 한쪽만 고쳤을 때 어긋난다.
///
/// <para>이 클래스는 <b>표(table)</b>만 가진다. 명령 <b>결과</b>는 <see cref="FlowResult"/> 로 따로 만든다:
/// 표는 어휘의 모양이고 결과는 한 번의 발화다 — 한 클래스에 두면 "표준이 어떻게 생겼는가"와 "이번 명령이 뭘 했는가"가 섞인다.</para>
/// </summary>
public static class FlowContract
{
    /// <summary><c>--contract</c> 의 본체 — 코드·사유·별칭·진행 어휘를 한 문서로.</summary>
    public static string ToJson()
    {
        // A code's name is its key, so duplicate names in CodeTable would overwrite each other.
        var codes = new JsonObject();
        foreach (var (name, code) in CodeTable)
            codes[name] = code;

        // 사유값 자체를 표에 싣는다.
        var reasons = new JsonObject();
        // Reasons come from FlowReasons.For; a code that For does not map, such as 1, comes out as
        // "error".
        foreach (var (name, code) in CodeTable)
            reasons[name] = FlowReasons.For(code);

        var comment = new JsonObject();
        // Ordinal key order keeps the emitted JSON stable from run to run.
        foreach (var alias in HubCommandNames.Aliases.OrderBy(k => k.Key, StringComparer.Ordinal))
            comment[alias.Key] = alias.Value;

        var phases = new JsonArray();
        // Phase order is kept as it is in InstallPhaseNames.
        foreach (var phase in InstallPhaseNames.All)
            phases.Add(phase);

        var terminal = new JsonArray();
        foreach (var phase in InstallPhaseNames.Terminal)
            terminal.Add(phase);

        var levels = new JsonObject();
        foreach (var alias in FlowWords.LevelAliases.OrderBy(k => k.Key, StringComparer.Ordinal))
            levels[alias.Key] = alias.Value;

        var runs = new JsonObject();
        foreach (var alias in FlowWords.RunAliases.OrderBy(k => k.Key, StringComparer.Ordinal))
            runs[alias.Key] = alias.Value;

        var json = new JsonObject
        {
            ["codes"] = codes,
            ["reasons"] = reasons,
            ["commandAliases"] = comment,
            ["installPhases"] = phases,
            ["installTerminalPhases"] = terminal,
            ["levelAliases"] = levels,
            ["runAliases"] = runs,
        };
        // Indented output is for people to read; consumers should not depend on the whitespace.
        return json.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// 종료 코드 이름과 값.
    private static readonly (string Name, int Code)[] CodeTable =
    {
        ("Ok", FlowCodes.Ok),
        ("Failed", FlowCodes.Failed),
        ("Usage", FlowCodes.Usage),
        ("Password", FlowCodes.Password),
        ("Engine", FlowCodes.Engine),
        ("Timeout", FlowCodes.Timeout),
        ("LoginRequired", FlowCodes.LoginRequired),
        ("NotRunning", FlowCodes.NotRunning),
        ("Partial", FlowCodes.Partial),
        ("Canceled", FlowCodes.Canceled),
        ("Busy", FlowCodes.Busy),
        ("Unsupported", FlowCodes.Unsupported),
        ("Refused", FlowCodes.Refused),
        ("NotFound", FlowCodes.NotFound),
        ("Forbidden", FlowCodes.Forbidden),
        ("Offline", FlowCodes.Offline),
    };
}

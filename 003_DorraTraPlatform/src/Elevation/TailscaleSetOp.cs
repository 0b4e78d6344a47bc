using DorraTra.Platform.Resources;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// 관리자 작업: <c>tailscale set --키=true|false …</c>. 키는 <see cref="AllowedFlags"/> 안의 것만, 값은 true/false 만
/// 받으므로 명령줄에 다른 글자가 실리지 않는다.
/// </summary>
public sealed class TailscaleSetOp : ElevatedOp
{
    public const string OpName = "tailscale.set";

    /// <summary>바꿀 수 있는 설정(모두 켜기/끄기).</summary>
    public static readonly IReadOnlyList<string> AllowedFlags = ["accept-dns", "accept-routes", "shields-up", "unattended"];

    public override string Name => OpName;

    public override TimeSpan Timeout => TimeSpan.FromSeconds(60);

    public override string? Validate(ElevatedOpRequest request)
    {
        if (request.Args.Count == 0) return "no flag";
        foreach (var (key, value) in request.Args)
        {
            if (!AllowedFlags.Contains(key, StringComparer.Ordinal)) return "flag not allowed: " + key;
            if (value is not ("true" or "false")) return key + ": " + value;
        }
        return null;
    }

    // 들어오는 연결을 막으면(shields-up) 원격으로 붙은 세션이 끊길 수 있다.
    public override bool IsDestructive(ElevatedOpRequest request) => request.Arg("shields-up") == "true";

    public override string Describe(ElevatedOpRequest request) =>
        ElevationText.F(ElevationText.Elev_Op_TailscaleSetFormat, Flags(request, ", "));

    public override (string File, string Arguments) BuildCommand(ElevatedOpRequest request) =>
        (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe"),
         "set " + Flags(request, " ", "--"));

    /// <summary>키 순서대로 "키=값" 을 잇는다(같은 요청이면 늘 같은 명령줄).</summary>
    static string Flags(ElevatedOpRequest request, string separator, string prefix = "") =>
        string.Join(separator, request.Args.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => prefix + kv.Key + "=" + kv.Value));
}

/*
 * Builds a fixed PowerShell command that enables or disables the IPv6 binding on every adapter
 * whose name starts with Tailscale, chosen by a single true/false argument.
 */
namespace DorraTra.Platform.Elevation;

/// <summary>
/// 內建提權操作：開關 Tailscale 虛擬介面卡的 IPv6 綁定
/// （`Enable-NetAdapterBinding` / `Disable-NetAdapterBinding -Name 'Tailscale*' -ComponentID ms_tcpip6`）。
/// 參數 <c>enable</c> 只接受 true/false（驗證器），引數由固定範本組成。
/// </summary>
public sealed class TailscaleIpv6Op : ElevatedOp {
    public const string OpName = "tailscale.ipv6";

    public static ElevatedOpRequest Request(bool enable) =>
        new(OpName, new Dictionary<string, string> { ["enable"] = enable ? "true" : "false" });

    public override string Name => OpName;
    public override TimeSpan Timeout => TimeSpan.FromSeconds(90);

    public override string? Validate(ElevatedOpRequest request) {
        string value = request.Arg("enable");

        // The comparison is exact and case-sensitive, so "True" fails; IsDestructive and Describe
        // test the same literal strings.
        return value is "true" or "false" ? null : "enable: " + request.Arg("enable");
    }

    // 關掉 IPv6 可能立刻斷線 → 視為破壞性操作；打開不是。
    public override bool IsDestructive(ElevatedOpRequest request) => request.Arg("enable") == "false";

    // 友善動詞「管理員權限操作：啟用/關閉 Tailscale 虛擬網卡 IPv6」。
    public override string Describe(ElevatedOpRequest request) =>
        request.Arg("enable") == "true" ? DorraTra.Platform.Resources.ElevationText.Elev_Op_Ipv6On : DorraTra.Platform.Resources.ElevationText.Elev_Op_Ipv6Off;

    public override (string File, string Arguments) BuildCommand(ElevatedOpRequest request) {
        // Any value except "true" disables IPv6, so this must follow Validate; no argument text
        // reaches the command line, only the chosen cmdlet name.
        bool enable = request.Arg("enable") == "true";
        string cmdlet = enable ? "Enable-NetAdapterBinding" : "Disable-NetAdapterBinding";

        // -ErrorAction Stop turns a failed binding change into a terminating error, so the run
        // ends with an error instead of carrying on.
        return ("WindowsPowerShell\\v1.0\\powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + cmdlet + " -Name 'Tailscale*' -ComponentID 'ms_tcpip6' -ErrorAction Stop\"");
    }
}

/*
 * Turns a request that names a whitelisted service and an action into one PowerShell command line
 * run under elevation. Validate checks the name against AllowedServices case-insensitively and the
 * action against exactly start, stop or restart. BuildCommand then writes a script using the
 * whitelist spelling of the name, encodes it, and returns the executable and its arguments. The
 * script has a stop phase, used by stop and restart, and a start phase, used by start and restart,
 * so a restart runs both in that order.
 */
using System.Text;
using DorraTra.Platform.Resources;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// 內建提權操作：start／stop／restart 一項白名單內的服務（<see cref="AllowedServices"/>）。
/// 腳本以 -EncodedCommand 交給 PowerShell；stop 在時限內停不下來時，只對已知的服務行程映像
/// （且不是 svchost）做 <c>taskkill /T /F</c>，再確認已停止，最後才 Start。
/// </summary>
public sealed class ServiceControlOp : ElevatedOp {
    public const string OpName = "service.control";

    /// <summary>
    /// The whitelist also supplies the spelling passed to the script, and its entries decide which
    /// process images BuildScript may kill.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedServices = ["SunshineService", "sunshine", "Tailscale", "DorraTraIndex", "FlowStreamHostService"];

    public static ElevatedOpRequest Request(string service, string action) =>
        new(OpName, new Dictionary<string, string> { ["name"] = service, ["action"] = action });

    public override string Name => OpName;

    // stop 等待（最長 45 秒）+ kill 後確認 15 秒 + start 等待，留餘裕。
    public override TimeSpan Timeout => TimeSpan.FromMinutes(3);

    public override string? Validate(ElevatedOpRequest request) {
        string name = request.Arg("name");
        // Only the name is compared case-insensitively; the action below must match in lower case,
        // so "Stop" is rejected.
        if (!AllowedServices.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase))) {
            return "service not allowed: " + name;
        }

        string action = request.Arg("action");
        return action is "start" or "stop" or "restart" ? null : "action: " + request.Arg("action");
    }

    // stop 會立刻中斷服務 → 視為破壞性操作；start／restart 不是。
    public override bool IsDestructive(ElevatedOpRequest request) => request.Arg("action") == "stop";

    /// <summary>實作 <c>Describe</c>（本機提权操作提醒文案）。</summary>
    public override string Describe(ElevatedOpRequest request) => ElevationText.F(
        ElevationText.Elev_Op_ServiceFormat,
        Canonical(request.Arg("name")),
        request.Arg("action") switch {
            "start" => ElevationText.Elev_Action_Start,
            "stop" => ElevationText.Elev_Action_Stop,
            _ => ElevationText.Elev_Action_Restart,
        });

    /// <summary>對 一項已知服務 下達 start／stop／restart【管理員操作實作層】。</summary>
    public override (string File, string Arguments) BuildCommand(ElevatedOpRequest request) {
        // Canonical uses First, so a name outside the whitelist throws InvalidOperationException;
        // BuildCommand therefore needs a name that passes Validate.
        string name = Canonical(request.Arg("name"));
        // Anything other than start or stop is built as restart, matching the default label in
        // Describe.
        string action = request.Arg("action") is "start" or "stop" ? request.Arg("action") : "restart";
        string script = BuildScript(name, action);
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // multi-line script needs no quoting on the command line.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        return (@"WindowsPowerShell\v1.0\powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded);
    }

    internal static string BuildScript(string name, string action) {
        // 串流服務：可強制結束的行程映像與較長的停止等待。
        bool isStreamHost = name.Equals("SunshineService", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("sunshine", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("FlowStreamHostService", StringComparison.OrdinalIgnoreCase);
        // Services with no known image, such as DorraTraIndex, get an empty list, so the forced
        // kill is skipped and a stop timeout simply ends in an error.
        string images = isStreamHost
            ? "'sunshinesvc','sunshine'"
            : name.Equals("Tailscale", StringComparison.OrdinalIgnoreCase) ? "'tailscaled'" : "";
        // Example: a restart of Tailscale gives $img=@('tailscaled') and a 30-second wait, while
        // SunshineService gets both stream images and 45 seconds.
        int stopWait = isStreamHost ? 45 : 30;

        // The forced kill needs a PID above 4, a non-empty image list, and a process that is in
        // that list and is not svchost. The process is looked up from the service's current PID,
        // not from a stored one.
        string[] lines = [
            "$ErrorActionPreference='Stop'",
            $"$n='{name}'; $act='{action}'; $img=@({images}); $stopWait={stopWait}",
            "$s=Get-Service -Name $n",
            // 停止階段：等不到就只殺已知映像的服務行程（PID 現查），再確認。
            "if($act -ne 'start'){",
            "  $s.Refresh()",
            "  if($s.Status -ne 'Stopped'){",
            "    if($s.Status -ne 'StopPending'){ $s.Stop() }",
            "    $ok=$true; try { $s.WaitForStatus('Stopped',[TimeSpan]::FromSeconds($stopWait)) } catch { $ok=$false; Write-Output \"stop timeout ${stopWait}s - forcing\" }",
            "    if(-not $ok){",
            "      $p=[int](Get-CimInstance Win32_Service -Filter \"Name='$n'\").ProcessId",
            "      if($p -gt 4 -and $img.Count -gt 0){",
            "        $proc=Get-Process -Id $p -ErrorAction SilentlyContinue",
            "        if($proc -and $proc.ProcessName -ne 'svchost' -and ($img -contains $proc.ProcessName)){ & \"$env:SystemRoot\\System32\\taskkill.exe\" /PID $p /T /F | Out-Null }",
            "      }",
            // restart 時服務已被自動重啟（換了新 PID）也算成功。
            "      try { $s.WaitForStatus('Stopped',[TimeSpan]::FromSeconds(15)) } catch { $p2=[int](Get-CimInstance Win32_Service -Filter \"Name='$n'\").ProcessId; if(-not ($act -eq 'restart' -and $p2 -gt 0 -and $p2 -ne $p)){ throw } }",
            "    }",
            "  }",
            "}",
            // 啟動階段。
            "if($act -ne 'stop'){",
            "  $s.Refresh()",
            "  if($s.Status -eq 'StopPending'){ $s.WaitForStatus('Stopped',[TimeSpan]::FromSeconds(20)) }",
            "  if($s.Status -ne 'Running' -and $s.Status -ne 'StartPending'){ $s.Start() }",
            "  $s.WaitForStatus('Running',[TimeSpan]::FromSeconds(20))",
            "}",
        ];
        // Lines are joined with newlines, so each array entry becomes one script line and a brace
        // block can span several entries.
        return string.Join("\n", lines);
    }

    // 白名單中的正式寫法（大小寫以白名單為準）。
    private static string Canonical(string name) =>
        AllowedServices.First(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
}

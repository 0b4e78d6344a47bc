/*
 * Installs one Windows OCR language capability through Add-WindowsCapability, run as an elevated
 * PowerShell command whose output is discarded by Out-Null. The capability name is the only input.
 * Validate and the public IsAllowed both require at most 80 characters and a full match of the
 * AllowedName pattern, and BuildCommand places the name inside single quotes in the command.
 */
using System.Text.RegularExpressions;
using DorraTra.Platform.Resources;

namespace DorraTra.Platform.Elevation;

/// <summary>
/// 內建提權操作：<see cref="OpName"/> —— 以 SYSTEM 安裝一項 Windows 選用功能（OCR 語言包）。
/// 唯一的參數是能力名稱，先經白名單形狀比對 + 長度上限，擋下逃出 PowerShell 字串字面值的可能。
/// </summary>
public sealed partial class WindowsCapabilityOp : ElevatedOp {
    public const string OpName = "windows.capability";

    /// <summary>
    /// 能力名稱形狀：「Language.OCR~~~語言[-子標籤]~0.0.1.0」。
    /// </summary>
    [GeneratedRegex("^Language\\.OCR~~~[a-z]{2,3}(-[A-Za-z0-9]{2,8}){0,2}~0\\.0\\.1\\.0$", RegexOptions.CultureInvariant)]
    private static partial Regex AllowedName();

    public static ElevatedOpRequest Request(string capability) =>
        new(OpName, new Dictionary<string, string> { ["name"] = capability });

    public static bool IsAllowed(string capability) =>
        capability.Length <= 80 && AllowedName().IsMatch(capability);

    public override string Name => OpName;

    // 語言包下載 + 安裝是分鐘等級。
    public override TimeSpan Timeout => TimeSpan.FromMinutes(15);

    public override string? Validate(ElevatedOpRequest request) =>
        IsAllowed(request.Arg("name"))
            ? null
            : "capability not allowed: " + request.Arg("name");

    public override string Describe(ElevatedOpRequest request) =>
        ElevationText.F(ElevationText.Elev_Op_WindowsCapabilityFormat, request.Arg("name"));

    /// <summary>
    /// 建指令：<c>$ErrorActionPreference='Stop'; Add-WindowsCapability -Online -Name '…'</c>。
    /// 名稱已通過白名單形狀比對，沒有單引號可逃出字面值。
    /// </summary>
    public override (string File, string Arguments) BuildCommand(ElevatedOpRequest request) =>
        ("WindowsPowerShell\\v1.0\\powershell.exe",
         "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"$ErrorActionPreference='Stop'; Add-WindowsCapability -Online -Name '"
         + request.Arg("name") + "' | Out-Null\"");
}

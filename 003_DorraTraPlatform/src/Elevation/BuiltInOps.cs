/*
 * Registers each built-in elevated operation with ElevatedOps, five in all: service control,
 * Tailscale IPv6, Tailscale settings, Dokan install and Windows capability.
 */
namespace DorraTra.Platform.Elevation;

/// <summary>內建提權操作的註冊（程序啟動時呼叫一次，服務與 UI 行程都該呼叫）。</summary>
internal static class BuiltInOps {
    internal static void RegisterAll() {
        ElevatedOps.Register(new ServiceControlOp());
        ElevatedOps.Register(new TailscaleIpv6Op());
        ElevatedOps.Register(new TailscaleSetOp());
        ElevatedOps.Register(new DokanInstallOp());
        ElevatedOps.Register(new WindowsCapabilityOp());
    }
}

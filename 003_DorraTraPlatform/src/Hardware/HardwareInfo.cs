using System.Collections.Generic;
using System.Linq;

namespace DorraTra.Platform.Hardware;

/// <summary>
/// Gpus is never null-checked here; PrimaryGpu, HasNvidia and HasDedicatedGpu all enumerate it, so
/// an empty list means no primary GPU.
/// </summary>
public sealed record HardwareInfo(
	string CpuName,
	int PhysicalCores,
	int LogicalCores,
	long TotalRamBytes,
	long AvailableRamBytes,
	IReadOnlyList<GpuInfo> Gpus,
	bool HasAvx2)
{
	/// <summary>The largest discrete GPU by VRAM; null for integrated-only systems.</summary>
	public GpuInfo? PrimaryGpu => Gpus.Where(g => !g.IsIntegrated).OrderByDescending(g => g.VramBytes).FirstOrDefault();

	/// <summary>
	/// Counts only Nvidia cards that IsIntegrated does not classify as integrated.
	/// </summary>
	public bool HasNvidia => Gpus.Any(g => g.Vendor == GpuVendor.Nvidia && !g.IsIntegrated);

	/// <summary>True when a discrete GPU is present.</summary>
	public bool HasDedicatedGpu => PrimaryGpu != null;
}

using System;
using System.Linq;

namespace DorraTra.Platform.Hardware;

/// <summary>
/// Immutable detection result.
/// </summary>
public sealed record GpuInfo(string Name, GpuVendor Vendor, long VramBytes, string DriverVersion)
{
	/// <summary>True for integrated GPUs (Intel UHD/Iris, AMD APUs).</summary>
	public bool IsIntegrated => Vendor == GpuVendor.Intel && !Name.Contains("Arc", StringComparison.OrdinalIgnoreCase)
		|| Vendor == GpuVendor.Amd && Name.EndsWith("Graphics", StringComparison.OrdinalIgnoreCase)
			&& VramBytes < (2L << 30);
}

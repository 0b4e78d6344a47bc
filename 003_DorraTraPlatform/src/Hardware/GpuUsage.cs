using System;

namespace DorraTra.Platform.Hardware;

/// <summary>
/// A point-in-time VRAM reading.
/// </summary>
public sealed record GpuUsage(long UsedBytes, long TotalBytes, int UtilizationPercent, DateTime AtUtc)
{
	/// <summary>
	/// A non-positive total gives 0.0 instead of dividing by zero; e.g. 3 GiB used of 8 GiB gives
	/// 0.375.
	/// </summary>
	public double Ratio => TotalBytes <= 0 ? 0.0 : (double)UsedBytes / TotalBytes;
}

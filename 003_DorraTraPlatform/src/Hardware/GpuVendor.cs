/*
 * GPU maker values; Unknown is zero, the default.
 */
namespace DorraTra.Platform.Hardware;

/// <summary>GPU 제조사.</summary>
public enum GpuVendor
{
    Unknown,
    Nvidia,
    Amd,
    Intel,
}

/*
 * Percent is PercentOrMinusOne; HasTotal is false when TotalBytes is zero or negative.
 */
namespace DorraTra.Core.Net.Http;

public readonly record struct DownloadProgress(long BytesReceived, long TotalBytes, int PercentOrMinusOne)
{
    public int Percent => PercentOrMinusOne;
    public bool HasTotal => TotalBytes > 0;
}

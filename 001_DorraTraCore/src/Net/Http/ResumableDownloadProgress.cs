namespace DorraTra.Core.Net.Http;

/// <summary>
/// 이어받기 진행 이벤트. TotalBytes가 null이면 총량을 모릅니다.
/// </summary>
public sealed record ResumableDownloadProgress(long BytesReceived, long? TotalBytes, double? BytesPerSecond)
{
    /// <summary>
    /// Clamped to 0..100, so a count beyond the total still reads 100; an unknown or zero total
    /// gives -1.
    /// </summary>
    public int Percent => TotalBytes is null or <= 0
        ? -1
        : (int)Math.Clamp(BytesReceived * 100.0 / TotalBytes.Value, 0, 100);
}

namespace DorraTra.Core.Net.Http;

/// <summary>
/// Each check is off by default, so Default only copies and reports progress.
/// </summary>
public sealed record DownloadOptions
{
    /// <summary>
    /// 조각 읽기에서 진행이 멈춘 시간의 상한입니다. null이거나 0 이하이면 제한하지 않습니다.
    /// </summary>
    public TimeSpan? IdleTimeout { get; init; }

    /// <summary>
    /// 서버가 알린 Content-Length가 있으면 실제 쓴 바이트 수와 대조합니다.
    /// </summary>
    public bool VerifyLength { get; init; }

    /// <summary>
    /// 매니페스트/외부 메타로 알려진 기대 크기. null이면 건너뜁니다.
    /// </summary>
    public long? ExpectedLength { get; init; }

    /// <summary>
    /// 받은 원본 바이트의 SHA-256. 비우거나 null이면 건너뜁니다.
    /// </summary>
    public string? ExpectedSha256 { get; init; }

    public static readonly DownloadOptions Default = new();
}

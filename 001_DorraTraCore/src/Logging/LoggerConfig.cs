using Microsoft.Extensions.Logging;

namespace DorraTra.Core.Logging;

/// <summary>
/// 표준 파일 로거 설정 — 앱별 진단 파일의 기준을 한 타입에 모은다.
/// 기본값: 파일 상한 512KiB, 백업 1개(main + .1), 경로는 앱이 <see cref="DiagLogPaths.Standard"/> 등으로 정해 <see cref="FilePath"/>에 넣는다.
/// 반복 줄 억제는 <see cref="RepeatWindow"/> 로 조정.
/// </summary>
public sealed class LoggerConfig
{
    /// <summary>로그 파일 경로(필수). 예: DiagLogPaths.Standard(...) 또는 "logs" 폴더 아래 &lt;appid&gt;-diag.log.</summary>
    public required string FilePath { get; init; }

    /// <summary>현재 파일 상한(초과 시 회전) — 기본 512KiB.</summary>
    public long MaxFileBytes { get; init; } = 524_288;

    /// <summary>보관용 백업 파일 수 — 기본 1(현재 파일 외 1개).</summary>
    public int MaxBackupCount { get; init; } = 1;

    /// <summary>최소 기록 레벨.</summary>
    public LogLevel MinLevel { get; init; } = LogLevel.Information;

    /// <summary>
    /// 기록 파일 한 줄의 카테고리 표기 줄임 여부 — 기본 true.
    /// </summary>
    public bool ShortenCategory { get; init; } = true;

    /// <summary>동일 메시지 반복 억제 간격 — 기본 15분.</summary>
    public TimeSpan RepeatWindow { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// 오류 레벨 전용 반복 억제 간격 — 기본 1분. 경고 이하는 <see cref="RepeatWindow"/>.
    /// </summary>
    public TimeSpan ErrorRepeatWindow { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>분당 기록 상한 — 기본 600.</summary>
    public int MaxLinesPerMinute { get; init; } = 600;
}

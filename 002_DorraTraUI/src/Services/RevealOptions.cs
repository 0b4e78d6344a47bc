namespace DorraTra.UI.Services;

/// <summary>창 복귀 API <c>WindowExtensions.BringToFront</c>의 복귀 정책 옵션.
/// 창마다 따로 있던 복귀 조건들을 한 곳으로 모은 것이다.</summary>
public sealed class RevealOptions
{
    /// <summary>모든 조작이 켜진 기본값.</summary>
    internal static readonly RevealOptions Default = new();

    /// <summary>null이면 작업 표시줄 표시 여부는 사용자 설정을 따르고, true/false면 호출 지점이 확정한 값을 쓴다.</summary>
    public bool? ShowInTaskbar { get; init; }

    /// <summary>true면 창을 포그라운드로 가져온다.</summary>
    public bool BringToForeground { get; init; } = true;

    /// <summary>true면 포그라운드 전환 시 입력 스레드 연결 폴백을 쓴다.</summary>
    public bool UseAttachThreadInput { get; init; } = true;

    /// <summary>true면 숨겨지거나 화면 밖에 있는 창을 보이는 위치로 되돌린다.</summary>
    public bool RescueOffscreen { get; init; } = true;
}

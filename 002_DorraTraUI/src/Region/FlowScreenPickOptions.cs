namespace DorraTra.UI.Region;

/// <summary>
/// 화면 선택의 표시 옵션 — <see cref="FlowScreenPick"/>의 짝. 이미지 선택 창의
/// <see cref="FlowImagePickOptions"/>와 구분한다.
/// </summary>
public sealed class FlowScreenPickOptions
{
    /// <summary>창 클릭으로 고르기를 허용할지.</summary>
    public bool AllowWindowClick { get; init; } = true;

    /// <summary>전체 화면(모니터) 선택을 허용할지.</summary>
    public bool AllowAllScreens { get; init; } = true;

    /// <summary>안내 한 줄(생략하면 기본 안내 문구를 쓴다).</summary>
    public string? Hint { get; init; }

    /// <summary>대화상자 제목.</summary>
    public string? Title { get; init; }

    /// <summary>선택 사각형의 크기를 보일지.</summary>
    public bool ShowSize { get; init; } = true;
}

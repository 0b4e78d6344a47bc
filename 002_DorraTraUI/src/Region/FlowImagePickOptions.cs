using System.Windows;

namespace DorraTra.UI.Region;

/// <summary>이미지 좌표를 고르는 라이브 UI 의 옵션.</summary>
public sealed class FlowImagePickOptions
{
    /// <summary>헤더 제목.</summary>
    public string? Title { get; init; }

    /// <summary>안내 문구.</summary>
    public string? Hint { get; init; }

    /// <summary>좌표가 어느 좌표계(Screen/Client) 기준인지.</summary>
    public FlowCoordinateBasis DisplayBasis { get; init; } = FlowCoordinateBasis.Screen;

    /// <summary>X 오프셋.</summary>
    public int OffsetX { get; init; }

    /// <summary>Y 오프셋.</summary>
    public int OffsetY { get; init; }

    /// <summary>초기 사각 영역.</summary>
    public Int32Rect? Initial { get; init; }

    /// <summary>드래그 영역의 최소 크기.</summary>
    public int MinRangeSize { get; init; }

    /// <summary>십자선 표시 여부.</summary>
    public bool ShowCrosshair { get; init; } = true;
}

using System.Windows.Media.Imaging;

namespace DorraTra.UI.Region;

/// <summary>
/// 화면 선택 결과 — 캡처한 이미지, 화면 좌표 사각형, 선택 종류. 호출부는
/// <c>var (image, screenRect, kind) = pick;</c>로 분해할 수 있다.
/// </summary>
/// <param name="Image">캡처한 이미지 — 선택 사각형의 픽셀.</param>
/// <param name="ScreenRect">선택 사각형(화면 좌표).</param>
/// <param name="Kind">선택의 종류(<see cref="FlowScreenPickKind"/>).</param>
public sealed record FlowScreenPick(
    BitmapSource Image,
    System.Windows.Int32Rect ScreenRect,
    FlowScreenPickKind Kind);

using System.Windows;

namespace DorraTra.UI.Region;

/// <summary>
/// 이미지 위 선택의 순수 수학 — 창·마우스에 닿지 않아 단위 테스트할 수 있다.
/// </summary>
public static class FlowRegionMath
{
    /// <summary>r을 (width, height) 안으로 자르고 교차가 남으면 true.</summary>
    public static bool Clip(ref Int32Rect r, int width, int height)
    {
        int x = Math.Max(0, r.X), y = Math.Max(0, r.Y);
        // r2 and b are exclusive right and bottom edges; a rect at (-5,-5,10,10) in a 100×100
        // image becomes (0,0,5,5).
        int r2 = Math.Min(width, r.X + r.Width), b = Math.Min(height, r.Y + r.Height);
        // A rect fully outside, or with zero or negative size, leaves r unchanged and returns
        // false.
        if (r2 <= x || b <= y) return false;
        r = new Int32Rect(x, y, r2 - x, b - y);
        return true;
    }

    /// <summary>가상 화면 좌표 창 사각형 → 해당 모니터 캡처의 지역 좌표(잘림·최소 크기 판정 포함).</summary>
    public static Int32Rect? ToMonitorLocal(Int32Rect window, Int32Rect monitor,
                                            int imageWidth, int imageHeight)
    {
        var local = new Int32Rect(window.X - monitor.X, window.Y - monitor.Y,
                                  window.Width, window.Height);
        // The monitor-local rect must survive clipping and be at least 8×8; smaller slivers return
        // null.
        return Clip(ref local, imageWidth, imageHeight) && local.Width >= 8 && local.Height >= 8
            ? local : null;
    }

    /// <summary>점이 걸리는 창 사각형의 인덱스(첫 번째); 없으면 -1.</summary>
    public static int HitWindow(IReadOnlyList<Int32Rect> windows, int x, int y)
    {
        for (int i = 0; i < windows.Count; i++)
        {
            var w = windows[i];
            // Right and bottom edges are exclusive, so overlapping windows resolve to the earliest
            // index in the list.
            if (x >= w.X && y >= w.Y && x < w.X + w.Width && y < w.Y + w.Height) return i;
        }
        return -1;
    }

    /// <summary>
    /// 표시 좌표 두 점 → 이미지 픽셀 사각형. 결과가 5px 미만이거나 이미지와 겹치지 않으면
    /// null.
    /// </summary>
    public static Int32Rect? ToPixels(Point a, Point b, double viewWidth, double viewHeight,
                                      int pixelWidth, int pixelHeight)
    {
        if (viewWidth <= 0 || viewHeight <= 0) return null;
        double scaleX = pixelWidth / viewWidth, scaleY = pixelHeight / viewHeight;
        // Floor on the near corner and Ceiling on the far corner widen the rect to cover every
        // touched pixel; with scale 2, points (1.3,1.3) and (3.2,3.2) give (2,2,5,5).
        int x = (int)Math.Floor(Math.Min(a.X, b.X) * scaleX);
        int y = (int)Math.Floor(Math.Min(a.Y, b.Y) * scaleY);
        int x2 = (int)Math.Ceiling(Math.Max(a.X, b.X) * scaleX);
        int y2 = (int)Math.Ceiling(Math.Max(a.Y, b.Y) * scaleY);
        var rect = new Int32Rect(x, y, x2 - x, y2 - y);
        if (!Clip(ref rect, pixelWidth, pixelHeight)) return null;
        return rect.Width >= 5 && rect.Height >= 5 ? rect : null;
    }

    /// <summary>
    /// 두 표시 점 → 이미지 픽셀 영역(확정형). <see cref="ToPixels"/>와 달리
    /// <i>정규화·이미지 안에 가두기</i>만 한다 — 이미지 밖에서 뗀 드래그와,
    /// 점 모드를 크기 0의 영역으로 다루는 경로를 위한 것.
    /// <paramref name="minSize"/>가 0보다 크면 두 차원이 모두 minSize 이상이어야 확정.
    /// </summary>
    public static Int32Rect? CommitRange(Point p1, Point p2, int imageWidth, int imageHeight,
                                         int minSize = 0)
    {
        // The origin is clamped to the last pixel and the far edge to the image size, so a drag
        // ending outside still yields a rect inside the image.
        int x = (int)Math.Clamp(Math.Min(p1.X, p2.X), 0, imageWidth - 1);
        int y = (int)Math.Clamp(Math.Min(p1.Y, p2.Y), 0, imageHeight - 1);
        int x2 = (int)Math.Clamp(Math.Max(p1.X, p2.X), 0, imageWidth);
        int y2 = (int)Math.Clamp(Math.Max(p1.Y, p2.Y), 0, imageHeight);
        if (minSize > 0 && (x2 - x < minSize || y2 - y < minSize)) return null;
        // A zero-size result becomes at least 1×1; a click at (10.7,4.2) gives (10,4,1,1).
        return new Int32Rect(x, y, Math.Max(1, x2 - x), Math.Max(1, y2 - y));
    }

    /// <summary>
    /// 표시 점 → <paramref name="basis"/> 좌표계의 정수 쌍. 이미지 밖의 점은 안으로 밀어 넣어
    /// 읽는다.
    /// </summary>
    public static (int X, int Y) DisplayPoint(Point p, int imageWidth, int imageHeight,
                                              FlowCoordinateBasis basis, int offsetX, int offsetY)
    {
        // Math.Max guards an empty image, where imageWidth-1 would be below the minimum and Clamp
        // would throw.
        int x = (int)Math.Clamp(p.X, 0, Math.Max(0, imageWidth - 1));
        int y = (int)Math.Clamp(p.Y, 0, Math.Max(0, imageHeight - 1));
        return basis == FlowCoordinateBasis.Screen ? (x + offsetX, y + offsetY) : (x, y);
    }

    /// <summary>이미지 기준 사각형을 <paramref name="basis"/> 좌표계로 환산.</summary>
    public static Int32Rect ToBasis(Int32Rect imageRect, FlowCoordinateBasis basis,
                                    int offsetX, int offsetY)
        => basis == FlowCoordinateBasis.Screen
            ? new Int32Rect(imageRect.X + offsetX, imageRect.Y + offsetY,
                            imageRect.Width, imageRect.Height)
            : imageRect;
}

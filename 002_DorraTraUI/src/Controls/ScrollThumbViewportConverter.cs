/*
 * Computes the viewport size a scroll bar thumb is drawn with, enlarging it when the true
 * proportion would make the thumb shorter than a minimum length. Convert reads viewport, extent,
 * track length and an optional fourth value from a multi-binding and passes them to Adjust.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorraTra.UI.Controls;

/// <summary>
/// 스크롤 범위가 트랙에 비해 크면 썸이 지나치게 작아지므로, 썸 길이가 최소 기준보다 작아지지 않도록 보정된 뷰포트 값을 계산한다.
/// 보정 결과는 썸 크기 표시에만 쓰인다.
/// </summary>
public sealed class ScrollThumbViewportConverter : IMultiValueConverter
{
    public static readonly ScrollThumbViewportConverter Instance = new();

    public const double MinThumb = 24.0;

    public static double Adjust(double viewport, double range, double track, double minThumb = MinThumb)
    {
        // Non-positive, NaN or infinite inputs, and tracks no longer than 1.5 times the minimum,
        // return the viewport unchanged.
        if (!(viewport > 0) || !(range > 0) || !(track > minThumb * 1.5) || double.IsInfinity(viewport) || double.IsInfinity(range))
            return viewport;
        if (track * viewport / (range + viewport) >= minThumb)
            return viewport;
        // Solves track * v / (range + v) = minThumb for v. With track 200, range 1000 and viewport
        // 10, the thumb would be about 2, so v = 24 * 1000 / 176 ≈ 136.4, and 200 * 136.4 / 1136.4
        // ≈ 24.
        return minThumb * range / (track - minThumb);
    }

    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        static double D(object? v) => v is double d ? d : double.NaN;

        // With fewer than three values the first one is passed through, or 0.0 when there are
        // none.
        if (values.Length < 3)
            return values.Length > 0 ? values[0]! : 0.0;

        var extent = D(values[1]);
        var offset = values.Length >= 4 ? D(values[3]) : 0.0;
        if (double.IsNaN(offset))
            offset = 0.0;

        // When only three values arrive, or the fourth is not a double, range equals extent.
        var range = extent - offset;
        return Adjust(D(values[0]), range, D(values[2]));
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

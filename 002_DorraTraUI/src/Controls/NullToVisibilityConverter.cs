/*
 * Maps a bound value to Visible when it is non-null and to Collapsed when it is null, and the
 * parameter "Inverse" flips this; the conversion is one-way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorraTra.UI.Controls;

/// <summary>
/// null이면 숨김, 아니면 보임으로 바꾸는 바인딩 변환기.
/// ConverterParameter가 "Inverse"면 반대로 바꾼다.
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public static readonly NullToVisibilityConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool inverse = string.Equals(parameter as string, "Inverse", StringComparison.OrdinalIgnoreCase);
        // The case-insensitive "Inverse" match flips the result, so a null value with no parameter
        // gives false == false, which is Collapsed, while the same value with "Inverse" gives
        // Visible.
        return (value != null) == inverse ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

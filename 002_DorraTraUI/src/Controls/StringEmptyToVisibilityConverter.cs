using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorraTra.UI.Controls;

/// <summary>
/// 문자열이 비어 있으면 숨기고, 내용이 있으면 나타나게 하는 도우미.
///
/// <para>NullToVisibilityConverter와 거의 같지만 문자열은 "" 인 경우와 null 인 경우를 모두 "비어 있음"으로
/// 쳐야 해서 따로 만들었다. ConverterParameter가 "whitespace"면 공백뿐인 문자열도 비어 있다고 본다.</para>
/// </summary>
public sealed class StringEmptyToVisibilityConverter : IValueConverter
{
    public static readonly StringEmptyToVisibilityConverter Instance = new();

    /// <summary>공백뿐인 문자열도 비어 있다고 볼지. ConverterParameter 없이 쓰는 설정이다.</summary>
    public bool TreatWhitespaceAsEmpty { get; init; }

    public static readonly StringEmptyToVisibilityConverter WhitespaceInstance = new() { TreatWhitespaceAsEmpty = true };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-string values become null here, so they count as empty and are Collapsed.
        string? text = value as string;
        // Either the instance setting or the "whitespace" parameter turns on the whitespace rule;
        // the parameter cannot turn off a setting already true.
        bool empty = (TreatWhitespaceAsEmpty || string.Equals(parameter as string, "whitespace", StringComparison.OrdinalIgnoreCase))
            ? string.IsNullOrWhiteSpace(text) : string.IsNullOrEmpty(text);
        return empty ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/*
 * Holds one-way WPF binding converters that turn a bool or null state into a Visibility or a bool,
 * plus two that cut a CornerRadius down to selected corners; each exposes a shared static Instance
 * for use in bindings, and only BoolToVisibilityConverter converts back.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DorraTra.UI.Controls;

/// <summary>true면 보임, 아니면 숨김. 되돌릴 때는 보임이면 true.</summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();
    /// <summary>
    /// Anything other than a boxed true, including null or a non-bool value, collapses the element.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Only Visible maps back to true; Hidden, Collapsed or a non-Visibility value give false.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

/// <summary>true면 숨김, 아니면 보임.</summary>
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public static readonly InverseBoolToVisibilityConverter Instance = new();
    /// <summary>
    /// Null or non-bool values show the element, which mirrors BoolToVisibilityConverter.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>null이 아니면 true.</summary>
public sealed class NullToBoolConverter : IValueConverter
{
    public static readonly NullToBoolConverter Instance = new();

    /// <summary>
    /// An empty string still counts as non-null here and yields true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value != null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>모서리 둥글기에서 오른쪽 두 모서리만 남긴다. CornerRadius가 아니면 0.</summary>
public sealed class SplitRightCornerRadiusConverter : IValueConverter
{
    public static readonly SplitRightCornerRadiusConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Keeps the right-side corners and zeroes the left ones, so the radius (4,5,6,7) becomes
        // (0,5,6,0).
        if (value is CornerRadius cr) return new CornerRadius(0, cr.TopRight, cr.BottomRight, 0);
        // Unset or non-CornerRadius input yields square corners instead of an error.
        return new CornerRadius(0);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>모서리 둥글기에서 아래쪽 두 모서리만 남긴다. CornerRadius가 아니면 0.</summary>
public sealed class BottomOnlyCornerRadiusConverter : IValueConverter
{
    public static readonly BottomOnlyCornerRadiusConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // With the constructor order top-left, top-right, bottom-right, bottom-left, the radius
        // (4,5,6,7) becomes (0,0,6,7).
        if (value is CornerRadius cr) return new CornerRadius(0, 0, cr.BottomRight, cr.BottomLeft);
        return new CornerRadius(0);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

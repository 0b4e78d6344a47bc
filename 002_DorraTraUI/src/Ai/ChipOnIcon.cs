using System;
using System.Globalization;
using System.Windows.Data;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Ai;

/// <summary>The status icon of an auto/checked toggle chip: <c>FlowIcons.Check</c> when the bound
/// state is on, the converter's parameter otherwise.</summary>
internal sealed class ChipOnIcon : IValueConverter
{
    /// <summary>
    /// One shared instance, since the converter keeps no state and XAML can reference it through
    /// x:Static.
    /// </summary>
    public static ChipOnIcon Instance { get; } = new();

    /// <summary>
    /// Only a boxed true counts as on, so null, false or any other value yields the parameter. The
    /// parameter is the off icon and must be supplied.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? FlowIcons.Check : parameter!;

    /// <summary>
    /// One-way converter. Writing back leaves the source untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Maps an on/off state to a badge variant: accent when on, neutral when off.</summary>
internal sealed class ChipOnVariant : IValueConverter
{
    public static ChipOnVariant Instance { get; } = new();

    /// <summary>
    /// Anything but a boxed true, null included, maps to Neutral.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? FlowBadgeVariant.Accent : FlowBadgeVariant.Neutral;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

using System.Globalization;
using System.Windows;

namespace DorraTra.UI.Controls;

/// <summary>
/// A <see cref="FlowTextBox"/> for a number: the text must parse in the current culture and lie
/// within <see cref="Minimum"/>..<see cref="Maximum"/>. Otherwise <see cref="IsValid"/> is false
/// and the box shows its error state, which the settings shell reads before it saves.
/// Uses the FlowTextBox template.
/// </summary>
public class FlowNumericBox : FlowTextBox
{
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(FlowNumericBox),
            new PropertyMetadata(double.NegativeInfinity, OnRuleChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(FlowNumericBox),
            new PropertyMetadata(double.PositiveInfinity, OnRuleChanged));

    public static readonly DependencyProperty ErrorTextProperty =
        DependencyProperty.Register(nameof(ErrorText), typeof(string), typeof(FlowNumericBox),
            new PropertyMetadata(string.Empty));

    private static readonly DependencyPropertyKey IsValidPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsValid), typeof(bool), typeof(FlowNumericBox),
            new PropertyMetadata(true));

    public static readonly DependencyProperty IsValidProperty = IsValidPropertyKey.DependencyProperty;

    public FlowNumericBox() => TextChanged += (_, _) => Revalidate();

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>The caller's message for an invalid value.</summary>
    public string ErrorText
    {
        get => (string)GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    /// <summary>True when the text is a number within range.</summary>
    public bool IsValid => (bool)GetValue(IsValidProperty);

    /// <summary>
    /// The message for the current state: empty while valid, <see cref="ErrorText"/> when set,
    /// else the allowed range when both ends are finite.
    /// </summary>
    public string EffectiveErrorText =>
        IsValid ? string.Empty
        : !string.IsNullOrWhiteSpace(ErrorText) ? ErrorText
        : double.IsFinite(Minimum) && double.IsFinite(Maximum)
            ? string.Format(CultureInfo.CurrentCulture, "{0} – {1}", Minimum, Maximum)
            : string.Empty;

    private static void OnRuleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FlowNumericBox)d).Revalidate();

    private void Revalidate()
    {
        bool valid = double.TryParse(Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var value)
            && value >= Minimum && value <= Maximum;
        SetValue(IsValidPropertyKey, valid);
        HasError = !valid;
    }
}

/*
 * Extends CheckBox with a corner radius, default 4, and one text value exposed under two names,
 * Hint and Description. Each one's change callback passes the new value to
 * FlowPropertyAlias.Mirror along with the other's property, so either name can be set. Description
 * is hidden from editor browsing.
 */
using System.Windows;
using System.Windows.Controls;
using DorraTra.UI;

namespace DorraTra.UI.Controls;

public class FlowCheckBox : CheckBox
{
    /// <summary>
    /// Both properties default to an empty string, so they match before either is set.
    /// </summary>
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(FlowCheckBox),
            new PropertyMetadata(string.Empty, (d, e) => FlowPropertyAlias.Mirror(d, DescriptionProperty, e.NewValue)));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowCheckBox),
            new PropertyMetadata(string.Empty, (d, e) => FlowPropertyAlias.Mirror(d, HintProperty, e.NewValue)));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowCheckBox),
            new PropertyMetadata(new CornerRadius(4)));

    static FlowCheckBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowCheckBox),
            new FrameworkPropertyMetadata(typeof(FlowCheckBox)));
    }

    public string Hint
    {
        get => (string)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

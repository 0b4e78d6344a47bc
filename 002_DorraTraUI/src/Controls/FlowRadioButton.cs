/*
 * Extends RadioButton with a CornerRadius, default 999, and two string properties, Hint and
 * Description, that act as one: changing either copies the new value into the other through
 * FlowPropertyAlias.Mirror.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls
{
    public class FlowRadioButton : RadioButton
    {
        /// <summary>
        /// E.g. setting Hint to "x" mirrors "x" into Description, whose callback calls Mirror back
        /// on Hint; the values already match, so the chain stops there, and SetCurrentValue leaves
        /// any binding on the other property in place.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
            nameof(Hint), typeof(string), typeof(FlowRadioButton), new PropertyMetadata(string.Empty,
                static (d, e) => FlowPropertyAlias.Mirror(d, DescriptionProperty, e.NewValue)));

        public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
            nameof(Description), typeof(string), typeof(FlowRadioButton), new PropertyMetadata(string.Empty,
                static (d, e) => FlowPropertyAlias.Mirror(d, HintProperty, e.NewValue)));

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(FlowRadioButton), new PropertyMetadata(new CornerRadius(999)));

        static FlowRadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FlowRadioButton),
                new FrameworkPropertyMetadata(typeof(FlowRadioButton)));
        }

        public string Hint
        {
            get => (string)GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        /// <summary>
        /// Hidden from editor completion but still settable, from code or XAML, with the same
        /// effect as setting Hint.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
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
}

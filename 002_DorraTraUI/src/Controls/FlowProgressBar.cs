/*
 * Adds a CornerRadius dependency property, default 4 on every corner, to the standard ProgressBar
 * and sets its default style key to this type so a theme style keyed by it is looked up.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls
{
    public class FlowProgressBar : ProgressBar
    {
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(FlowProgressBar), new PropertyMetadata(new CornerRadius(4)));

        static FlowProgressBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FlowProgressBar),
                new FrameworkPropertyMetadata(typeof(FlowProgressBar)));
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}

/*
 * Lays out a styled set of items, with an orientation property (horizontal by default) and a
 * corner radius (4 by default). Both values are only stored; nothing in the class acts on them.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// Toolbar: an ItemsControl with an orientation (horizontal by default) and a
    /// corner radius for its shell.
    /// </summary>
    public class FlowToolbar : ItemsControl
    {
        /// <summary>
        /// Only stored. Applying it to the item layout is left to the style or template.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(FlowToolbar),
                new PropertyMetadata(Orientation.Horizontal));

        /// <summary>
        /// Default corner radius of 4, the same as FlowTimePicker.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowToolbar),
                new PropertyMetadata(new CornerRadius(4)));

        static FlowToolbar()
        {
            // Keys the default style on FlowToolbar itself, so the control uses its own theme
            // style rather than the plain ItemsControl look.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowToolbar),
                new FrameworkPropertyMetadata(typeof(FlowToolbar)));
        }

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }
    }
}

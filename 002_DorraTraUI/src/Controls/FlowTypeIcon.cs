/*
 * Non-focusable icon control whose visuals come from its default style. It carries a hue, a text
 * glyph and a geometry icon, and this class reads neither Glyph nor Icon itself. Setting Hue also
 * copies the value into the FlowArea hue on the same element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace DorraTra.UI.Controls;


public class FlowTypeIcon : Control
{
    /// <summary>
    /// The change callback passes every new Hue to FlowArea.SetHue on this control, so setting Hue
    /// and calling SetHue directly end in the same place.
    /// </summary>
    public static readonly DependencyProperty HueProperty = DependencyProperty.Register("Hue", typeof(FlowAreaHue), typeof(FlowTypeIcon), new PropertyMetadata(FlowAreaHue.None, delegate(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        FlowArea.SetHue(d, (FlowAreaHue)e.NewValue);
    }));


    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register("Glyph", typeof(string), typeof(FlowTypeIcon), new PropertyMetadata(null));


    public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(Geometry), typeof(FlowTypeIcon), new PropertyMetadata(null));


    public FlowAreaHue Hue
    {
        get => (FlowAreaHue)GetValue(HueProperty);
        set => SetValue(HueProperty, value);
    }


    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }


    public Geometry Icon
    {
        get => (Geometry)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }


    static FlowTypeIcon()
    {
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTypeIcon), new FrameworkPropertyMetadata(typeof(FlowTypeIcon)));
        // Together with the Focusable override, this keeps the icon out of keyboard focus and the
        // tab order.
        UIElement.FocusableProperty.OverrideMetadata(typeof(FlowTypeIcon), new FrameworkPropertyMetadata(false));
        Control.IsTabStopProperty.OverrideMetadata(typeof(FlowTypeIcon), new FrameworkPropertyMetadata(false));
    }
}

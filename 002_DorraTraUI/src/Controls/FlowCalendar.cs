using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Calendar using its own default style key so the theme can restyle it.
/// </summary>
public class FlowCalendar : Calendar
{
    // Look comes entirely from the default style; no sizing properties are exposed.
    static FlowCalendar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowCalendar),
            new FrameworkPropertyMetadata(typeof(FlowCalendar)));
    }
}

/*
 * Sidebar entry that acts like a radio button, with an icon geometry, badge text and corner radius
 * for its template. A checked item ignores clicks, so it cannot be unchecked by the user. Checking
 * an item unchecks every other checked sibling in the same owning ItemsControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

public class FlowSidebarItem : ToggleButton
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowSidebarItem), new PropertyMetadata(new CornerRadius(0)));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowSidebarItem), new PropertyMetadata(null));

    public static readonly DependencyProperty BadgeProperty =
        DependencyProperty.Register(nameof(Badge), typeof(string), typeof(FlowSidebarItem), new PropertyMetadata(string.Empty));

    static FlowSidebarItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSidebarItem), new FrameworkPropertyMetadata(typeof(FlowSidebarItem)));
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public string Badge
    {
        get => (string)GetValue(BadgeProperty);
        set => SetValue(BadgeProperty, value);
    }

    protected override void OnClick()
    {
        // When already checked, a click does nothing: no toggle, Click event or command runs.
        if (IsChecked == true)
            return;

        base.OnClick();
    }

    protected override void OnToggle()
    {
        // Also blocks unchecking through toggles that reach OnToggle without passing through
        // OnClick.
        if (IsChecked == true)
            return;

        base.OnToggle();
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);

        // Returns null when the item is not a container of an ItemsControl, in which case no
        // sibling is unchecked.
        var owner = ItemsControl.ItemsControlFromItemContainer(this);
        if (owner is null)
            return;

        foreach (var item in owner.Items)
        {
            // Items can be sidebar items themselves or data items with generated containers; items
            // without a found container are skipped.
            var container = item as FlowSidebarItem ?? owner.ItemContainerGenerator.ContainerFromItem(item) as FlowSidebarItem;
            if (container is not null && !ReferenceEquals(container, this) && container.IsChecked == true)
                container.IsChecked = false;
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// A themed <see cref="TabControl"/> whose item containers are
/// <see cref="FlowTabItem"/>s.
/// </summary>
public class FlowTabControl : TabControl
{
    static FlowTabControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTabControl),
            new FrameworkPropertyMetadata(typeof(FlowTabControl)));
    }

    /// <summary>
    /// Items that are not FlowTabItem get a FlowTabItem container so they pick up the themed style.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride()
        => new FlowTabItem();

    protected override bool IsItemItsOwnContainerOverride(object item)
        => item is FlowTabItem;
}

/// <summary>
/// One themed tab of a <see cref="FlowTabControl"/>.
/// </summary>
public class FlowTabItem : TabItem
{
    static FlowTabItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTabItem),
            new FrameworkPropertyMetadata(typeof(FlowTabItem)));
    }
}

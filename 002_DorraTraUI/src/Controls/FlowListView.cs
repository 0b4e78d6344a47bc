/*
 * A ListView subclass and its row container, each setting its own type as the default style key so
 * WPF applies the style keyed to that type; the view wraps its generated rows in FlowListViewItem.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>Themed <see cref="ListView"/> styled once for the shared <c>FlowDialog</c> list surfaces.</summary>
public class FlowListView : ListView
{
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(FlowListView),
            new PropertyMetadata(string.Empty));

    static FlowListView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowListView),
            new FrameworkPropertyMetadata(typeof(FlowListView)));
    }

    /// <summary>
    /// Every data item is wrapped in a FlowListViewItem, so each row uses that container's style
    /// and not the plain ListViewItem one.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() => new FlowListViewItem();

    /// <summary>
    /// An item that is already a FlowListViewItem becomes its own row; any other item, including a
    /// plain ListViewItem, gets a new wrapper.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item) => item is FlowListViewItem;

    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }
}

/// <summary>Styled item container for <see cref="FlowListView"/> — the FLOW list/selection row surface.</summary>
public class FlowListViewItem : ListViewItem
{
    static FlowListViewItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowListViewItem),
            new FrameworkPropertyMetadata(typeof(FlowListViewItem)));
    }
}

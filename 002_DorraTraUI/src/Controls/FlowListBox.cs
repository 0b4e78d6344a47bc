/*
 * A ListBox subclass and its row container, each setting its own type as the default style key so
 * WPF applies the style keyed to that type; the list wraps its generated rows in FlowListBoxItem.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>Themed <see cref="ListBox"/> styled once for the shared <c>FlowDialog</c> list surfaces.</summary>
public class FlowListBox : ListBox
{
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(FlowListBox),
            new PropertyMetadata(string.Empty));

    static FlowListBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowListBox),
            new FrameworkPropertyMetadata(typeof(FlowListBox)));
    }

    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    /// <summary>
    /// Every data item is wrapped in a FlowListBoxItem, so each row uses that container's style and
    /// not the plain ListBoxItem one.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride() => new FlowListBoxItem();

    /// <summary>
    /// An item that is already a FlowListBoxItem becomes its own row; any other item, including a
    /// plain ListBoxItem, gets a new wrapper.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item) => item is FlowListBoxItem;
}

/// <summary>Styled item container for <see cref="FlowListBox"/> — the FLOW list/selection row surface.</summary>
public class FlowListBoxItem : ListBoxItem
{
    static FlowListBoxItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowListBoxItem),
            new FrameworkPropertyMetadata(typeof(FlowListBoxItem)));
    }
}

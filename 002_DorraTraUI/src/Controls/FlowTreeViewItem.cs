/*
 * Tree item container that records its own depth and whether it is the last child of its parent,
 * in two read-only dependency properties a style can bind to. When this item generates containers
 * for its children, each child gets this item's Level plus one and a last-sibling flag taken from
 * its index. Whenever the item collection changes, the flag is recomputed on every realized child
 * container so that a former last child loses it. Items that are already FlowTreeViewItem
 * instances are used as their own containers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


namespace DorraTra.UI.Controls;


public class FlowTreeViewItem : TreeViewItem
{
    /// <summary>
    /// The key stays private, so only this class can write Level; other code reads it through
    /// LevelProperty. The default is 0.
    /// </summary>
    private static readonly DependencyPropertyKey LevelPropertyKey = DependencyProperty.RegisterReadOnly("Level", typeof(int), typeof(FlowTreeViewItem), new PropertyMetadata(0));


    public static readonly DependencyProperty LevelProperty = LevelPropertyKey.DependencyProperty;


    /// <summary>
    /// Written only by PrepareChild and RefreshLastFlags; the default is false.
    /// </summary>
    private static readonly DependencyPropertyKey IsLastSiblingPropertyKey = DependencyProperty.RegisterReadOnly("IsLastSibling", typeof(bool), typeof(FlowTreeViewItem), new PropertyMetadata(false));


    public static readonly DependencyProperty IsLastSiblingProperty = IsLastSiblingPropertyKey.DependencyProperty;


    public static readonly DependencyProperty IsGroupCardProperty = DependencyProperty.Register("IsGroupCard", typeof(bool), typeof(FlowTreeViewItem), new PropertyMetadata(false));


    public int Level => (int)GetValue(LevelProperty);


    public bool IsLastSibling => (bool)GetValue(IsLastSiblingProperty);


    public bool IsGroupCard
    {
        get => (bool)GetValue(IsGroupCardProperty);
        set => SetValue(IsGroupCardProperty, value);
    }


    public FlowTreeViewItem()
    {
    }


    static FlowTreeViewItem()
    {
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTreeViewItem), new FrameworkPropertyMetadata(typeof(FlowTreeViewItem)));
    }


    /// <summary>
    /// Child containers are of this type too, so the Level and last-sibling bookkeeping continues
    /// at every depth.
    /// </summary>
    protected override DependencyObject GetContainerForItemOverride()
    {
        return new FlowTreeViewItem();
    }


    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        return item is FlowTreeViewItem;
    }


    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        // Example: under an item at Level 1, each child container is prepared with level 2.
        PrepareChild(this, element, item, Level + 1);
    }


    protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // Needed because adding an item after the current last child changes which child is last,
        // and PrepareChild only runs for the new container.
        RefreshLastFlags(this);
    }


    internal static void PrepareChild(ItemsControl owner, DependencyObject element, object item, int level)
    {
        FlowTreeViewItem flowTreeViewItem = element as FlowTreeViewItem;
        if (flowTreeViewItem == null)
        {
            return;
        }
        flowTreeViewItem.SetValue(LevelPropertyKey, level);
        // The generator index can be negative while the container is not yet mapped, so the item's
        // position in Items is used instead. If both are negative, the flag is false.
        int num = owner.ItemContainerGenerator.IndexFromContainer(flowTreeViewItem);
        if (num < 0)
        {
            num = owner.Items.IndexOf(item);
        }
        flowTreeViewItem.SetValue(IsLastSiblingPropertyKey, num >= 0 && num == owner.Items.Count - 1);
    }


    internal static void RefreshLastFlags(ItemsControl owner)
    {
        // With an empty collection, last is -1 and the loop does not run. Children without a
        // realized container are skipped and get their flag when they are prepared.
        int last = owner.Items.Count - 1;
        for (int num = 0; num <= last; num++)
        {
            if (owner.ItemContainerGenerator.ContainerFromIndex(num) is FlowTreeViewItem flowTreeViewItem)
            {
                flowTreeViewItem.SetValue(IsLastSiblingPropertyKey, num == last);
            }
        }
    }
}

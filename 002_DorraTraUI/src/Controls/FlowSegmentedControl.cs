/*
 * An ItemsControl that keeps SelectedIndex, SelectedItem and the IsChecked state of its
 * FlowSegmentItem containers in agreement, with one checked container at most. Property callbacks,
 * container checks and unchecks, item list changes and arrow keys all funnel into Select. Select
 * writes both properties with SetCurrentValue, aligns realized containers, and raises
 * SelectionChanged once if anything moved. The _syncing flag drops the re-entrant callbacks those
 * writes cause. A selection assigned before Items has content is held and applied in
 * OnItemsChanged.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 一族互斥的切換按鈕容器（Fluent Segmented Control）。
/// 每個項目的容器是 <see cref="FlowSegmentItem"/>；`ItemsSource` 或直接放 <see cref="FlowSegmentItem"/> 子項都可。
/// </summary>
public class FlowSegmentedControl : ItemsControl
{
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(FlowSegmentedControl),
            new PropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// Defaults to -1 (nothing selected) and binds two-way by default, so bindings see selections
    /// made by clicks or keys.
    /// </summary>
    public static readonly DependencyProperty SelectedIndexProperty =
        DependencyProperty.Register(
            nameof(SelectedIndex),
            typeof(int),
            typeof(FlowSegmentedControl),
            new FrameworkPropertyMetadata(
                /* defaultValue */ -1,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedIndexChanged));

    /// <summary>
    /// Also binds two-way by default. Its value is the entry from Items, not the container.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(
            nameof(SelectedItem),
            typeof(object),
            typeof(FlowSegmentedControl),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedItemChanged));

    /// <summary>圓角 — 由樣式套用到外框。</summary>
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>目前選中的索引；負值表示未選。</summary>
    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>目前選中的項目；與 <see cref="SelectedIndex"/> 雙向同步。</summary>
    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>選擇改變時觸發（與屬性同步）。</summary>
    public static readonly RoutedEvent SelectionChangedEvent =
        EventManager.RegisterRoutedEvent(
            name: "SelectionChanged",
            routingStrategy: RoutingStrategy.Bubble,
            handlerType: typeof(RoutedEventHandler),
            ownerType: typeof(FlowSegmentedControl));

    public event RoutedEventHandler SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    static FlowSegmentedControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowSegmentedControl),
            new FrameworkPropertyMetadata(typeof(FlowSegmentedControl)));
    }

    // 標記「正在內部同步 SelectedIndex ↔ SelectedItem」避免 OnIndexChanged → OnItemChecked → ... 的遞回。
    private bool _syncing;

    /// <summary>每個項目的容器用 <see cref="FlowSegmentItem"/>（ToggleButton）。</summary>
    protected override DependencyObject GetContainerForItemOverride() => new FlowSegmentItem();

    /// <summary>容器本身就是 <see cref="FlowSegmentItem"/>，無需再包裹。</summary>
    protected override bool IsItemItsOwnContainerOverride(object item) => item is FlowSegmentItem;

    /// <summary>容器產生後，由 <see cref="SelectedIndex"/> 設定初始選中狀態。</summary>
    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        // Containers that are not FlowSegmentItem are left as they are.
        base.PrepareContainerForItemOverride(element, item);
        if (element is not FlowSegmentItem tb) return;

        // IndexOf returns the first equal entry, so duplicate items map to the first one's index.
        var idx = Items.IndexOf(item);
        if (idx < 0) return;

        // 對齊目前選中索引
        if (SelectedIndex == idx)
        {
            // SetChecked on a container raises OnChecked, which calls OnItemChecked and then
            // Select. That Select finds SelectedIndex already equal and changes nothing.
            SetChecked(tb, true);
        }
        // 未選但子項自己 IsChecked → 採用該子項
        else if (SelectedIndex < 0 && tb.IsChecked == true)
        {
            // A child declared checked in markup becomes the selection when none was set.
            Select(idx);
        }
        // 反向：子項報 IsChecked 但目前索引不指它 → 清掉（避免 container 被 recycle 時殘留狀態）
        else if (SelectedIndex >= 0 && tb.IsChecked == true)
        {
            // A checked container whose index is not the selected one is cleared so that two never
            // show as checked.
            SetChecked(tb, false);
        }
    }

    private static void SetChecked(ToggleButton tb, bool value)
    {
        // SetCurrentValue keeps any binding on IsChecked in place. Skipping equal values avoids
        // raising Checked or Unchecked for no change.
        if (tb.IsChecked != value) tb.SetCurrentValue(ToggleButton.IsCheckedProperty, value);
    }

    // ---------- 依賴屬性回呼 ----------

    private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (FlowSegmentedControl)d;
        // Every SelectedIndex change, including one from a binding, goes through Select. When
        // Select itself made the write, _syncing makes this nested call return at once.
        self.Select((int)e.NewValue);
    }

    private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (FlowSegmentedControl)d;
        // Ignores the write Select made; otherwise Select would run again with the same item.
        if (self._syncing) return;

        // An item set before Items is populated is kept and applied in OnItemsChanged.
        if (e.NewValue is not null && self.Items.Count == 0) return;

        // An object that is not in Items gives -1, so assigning it clears the selection.
        var newIdx = e.NewValue is null ? -1 : self.Items.IndexOf(e.NewValue);
        self.Select(newIdx);
    }

    private void Select(int index)
    {
        // Returning here also covers calls from container callbacks while a selection is being
        // applied.
        if (_syncing) return;

        // While Items is empty the requested index is kept and applied in OnItemsChanged.
        if (index >= 0 && Items.Count == 0) return;

        // Too large an index means no selection. For example, 5 with three items becomes -1 and
        // SelectedItem becomes null.
        if (index >= Items.Count) index = -1;

        // Set before any write, because each SetCurrentValue fires a property callback and each
        // IsChecked change calls back through OnItemChecked or OnItemUnchecked.
        _syncing = true;
        bool changed;
        try
        {
            changed = SelectedIndex != index;
            if (changed) SetCurrentValue(SelectedIndexProperty, index);

            var newItem = index >= 0 ? Items[index] : null;
            // The static Equals handles null on either side, which covers clearing the selection.
            if (!Equals(SelectedItem, newItem))
            {
                SetCurrentValue(SelectedItemProperty, newItem);
                changed = true;
            }

            // 同步容器的 IsChecked（已 materialize 的容器直接設；未 materialize 的會在
            // PrepareContainerForItemOverride 時對齊）。
            for (int i = 0; i < Items.Count; i++)
            {
                // Unrealized containers give null and are aligned later in
                // PrepareContainerForItemOverride.
                if (ItemContainerGenerator.ContainerFromIndex(i) is ToggleButton tb)
                    SetChecked(tb, i == index);
            }
        }
        finally
        {
            // Reset in finally so an exception cannot leave the control ignoring every later
            // selection.
            _syncing = false;
        }

        // Raised after _syncing is cleared, so a handler that changes the selection is processed
        // normally.
        if (changed)
            RaiseEvent(new RoutedEventArgs(SelectionChangedEvent, this));
    }

    /// <summary>Applies a selection that was set while Items was still empty.</summary>
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // Nothing is done during Select or while Items is still empty.
        if (_syncing || Items.Count == 0) return;

        // SelectedItem takes priority. For example, SelectedItem "B" set before Items ["A","B"]
        // arrives gives itemIdx 1 and then Select(1). An index held with no item is applied only
        // if it is in range.
        var itemIdx = SelectedItem is null ? -1 : Items.IndexOf(SelectedItem);
        if (itemIdx >= 0 && itemIdx != SelectedIndex) Select(itemIdx);
        else if (SelectedItem is null && SelectedIndex >= 0 && SelectedIndex < Items.Count) Select(SelectedIndex);
    }

    /// <summary>子項按下（Toggle 切到 Checked） — 由容器回呼，把選擇同步到 SelectedIndex。</summary>
    internal void OnItemChecked(FlowSegmentItem item)
    {
        if (_syncing) return;
        // Gives -1 for a container this generator does not know, which is then ignored.
        var idx = ItemContainerGenerator.IndexFromContainer(item);
        if (idx < 0) return;
        Select(idx);
    }

    /// <summary>子項 Unchecked — 父端不需要公開主動取消，但需從模型清掉。</summary>
    internal void OnItemUnchecked(FlowSegmentItem item)
    {
        if (_syncing) return;
        var idx = ItemContainerGenerator.IndexFromContainer(item);
        if (idx < 0) return;
        // Only clears the selection when the item that was unchecked is the selected one.
        if (idx == SelectedIndex) Select(-1);
    }

    /// <summary>方向鍵左 / 右 切換相鄰項目；Home / End 跳到頭尾。</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by a child are left alone.
        if (e.Handled || Items.Count == 0) return;

        // 取目前焦點在哪一個子項（IsKeyboardFocusWithin 或 IsChecked）
        int cur = -1;
        // The container with keyboard focus wins and stops the search. Otherwise the checked
        // container sets cur, and -1 remains if neither exists.
        for (int i = 0; i < Items.Count; i++)
        {
            if (ItemContainerGenerator.ContainerFromIndex(i) is FlowSegmentItem tb &&
                (tb.IsKeyboardFocusWithin || tb.IsChecked == true))
            {
                cur = i;
                if (tb.IsKeyboardFocusWithin) break;
            }
        }

        int next;
        // In right-to-left layout the keys swap, so each arrow still moves toward the matching
        // visual side.
        var isLeft = FlowDirection == FlowDirection.RightToLeft ? Key.Right : Key.Left;
        var isRight = FlowDirection == FlowDirection.RightToLeft ? Key.Left : Key.Right;
        // Example: cur -1 gives 0 for either arrow. On the last of three items, Right keeps 2, so
        // next equals cur and the key stays unhandled.
        if (e.Key == isLeft) next = cur <= 0 ? 0 : cur - 1;
        else if (e.Key == isRight) next = cur < 0 ? 0 : Math.Min(cur + 1, Items.Count - 1);
        else if (e.Key == Key.Home) next = 0;
        else if (e.Key == Key.End) next = Items.Count - 1;
        else return;

        if (next != cur)
        {
            // If the target container is not realized, nothing happens and the key stays
            // unhandled.
            if (ItemContainerGenerator.ContainerFromIndex(next) is FlowSegmentItem tb)
            {
                tb.Focus();
                // Checking runs OnChecked, then OnItemChecked, then Select, which updates both
                // properties and raises SelectionChanged.
                SetChecked(tb, true);
                // Raises the routed Click event so Click handlers run as they would for a pointer
                // click. It does not go through OnClick, so OnToggle is not called.
                tb.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, tb));
                e.Handled = true;
            }
        }
    }

    /// <summary>同一視覺父元素下、除了 <paramref name="target"/> 以外的 ToggleButton。</summary>
    internal static IEnumerable<ToggleButton> GetSiblingToggleButtons(ToggleButton target)
    {
        // Yields lazily. An element with no visual parent produces an empty sequence.
        var parent = VisualTreeHelper.GetParent(target);
        if (parent is null) yield break;

        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            // Only direct visual children of the parent are considered, not deeper descendants.
            if (VisualTreeHelper.GetChild(parent, i) is ToggleButton tb && !ReferenceEquals(tb, target))
                yield return tb;
        }
    }
}

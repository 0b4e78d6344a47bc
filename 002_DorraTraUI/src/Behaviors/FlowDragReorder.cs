// 拖拽换序行为。
// 接入：XAML 附加属性 Enabled（ItemsControl），或代码 AttachPanel/SetHandler（显式命令序列）。
// 统一手势协议 — 三种手势（同级换序/跨容器转移/外部注入）共用一组
// DataObject 格式/DragOver/插入线逻辑；插入线由 AdornerLayer 绘制，拖拽时边缘自动滚动。
//
// 行为层无业务状态；Reorder 回调由 VM 执行。
// PanelHost 以 items getter 每事件读活集合，天然覆盖动态增删。
// 对同一 host 重复 AttachPanel 只替换 Handler，防双 Attach。

using DorraTra.Core.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Behaviors;

/// <summary>
/// 拖拽换序：同级换序、同组跨容器转移、外部数据注入。
/// </summary>
public static class FlowDragReorder
{
    /// <summary>
    /// Custom data format key. Its presence in DragEventArgs.Data marks a drag started by this
    /// behavior, which is how Classify tells internal drags apart from external data.
    /// </summary>
    private const string PayloadFormat = "DorraTra.DragReorder.Payload";

    /// <summary>
    /// Per-element drag state, keyed weakly so an entry goes away with its element. ItemsControl
    /// and Panel registrations share this table, and every event handler finds its host here
    /// through HostOf.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Host> Hosts = new();
    /// <summary>
    /// Hosts that have created an insertion line. When DoDragDrop returns, ClearAllLines uses this
    /// list to hide lines on every container the drag passed over, including other containers in
    /// the group. Weak references keep the list from holding hosts alive.
    /// </summary>
    private static readonly List<WeakReference<Host>> LineOwners = new();

    /// <summary>
    /// Only ItemsControl targets react: true creates an ItemsHost if needed and hooks the events.
    /// On other element types the value is stored but does nothing.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(FlowDragReorder),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Last fallback for a same-container drop when the handler has neither Reorder nor
    /// ReorderMany. It is executed with an int[] { from, to } parameter.
    /// </summary>
    public static readonly DependencyProperty ReorderCommandProperty =
        DependencyProperty.RegisterAttached("ReorderCommand", typeof(ICommand), typeof(FlowDragReorder));

    /// <summary>
    /// Containers with equal non-null Group values accept each other's drags as Cross moves,
    /// provided the target handler has MoveIn. A null group also turns off multi-item dragging
    /// unless ReorderMany is set.
    /// </summary>
    public static readonly DependencyProperty GroupProperty =
        DependencyProperty.RegisterAttached("Group", typeof(string), typeof(FlowDragReorder),
            new PropertyMetadata(propertyChangedCallback: null));

    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

    public static ICommand GetReorderCommand(DependencyObject o) => (ICommand)o.GetValue(ReorderCommandProperty);
    public static void SetReorderCommand(DependencyObject o, ICommand v) => o.SetValue(ReorderCommandProperty, v);

    public static string GetGroup(DependencyObject o) => (string)o.GetValue(GroupProperty);
    public static void SetGroup(DependencyObject o, string v) => o.SetValue(GroupProperty, v);

    /// <summary>为 ItemsControl 启用拖拽并指定回调。</summary>
    public static void SetHandler(ItemsControl list, FlowReorderHandler handler)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(handler);
        // Setting Enabled creates and hooks the ItemsHost through OnEnabledChanged, so the lookup
        // below finds it. If Enabled was already true, no callback runs and the existing host
        // simply receives the new handler.
        SetEnabled(list, true);
        if (Hosts.TryGetValue(list, out var host))
        {
            host.Handler = handler;
        }
    }

    /// <summary>为 Panel 启用拖拽；items 每事件读取，覆盖动态增删。重复调用只替换回调。</summary>
    public static void AttachPanel(Panel host, Func<IReadOnlyList<FrameworkElement>> items, FlowReorderHandler handler,
        Func<FrameworkElement, DependencyObject, bool> isHandle = null, string group = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(handler);
        // A repeated attach swaps only the handler. The items getter, handle predicate and group
        // from the first call stay in effect.
        if (Hosts.TryGetValue(host, out var existing))
        {
            existing.Handler = handler;
            return;
        }
        if (group != null)
        {
            SetGroup(host, group);
        }
        // 无背景的 Panel 不参与命中测试，空白处无法接收拖放
        if (host.Background == null)
        {
            host.Background = Brushes.Transparent;
        }
        var panelHost = new PanelHost(host, items, isHandle) { Handler = handler };
        Hosts.AddOrUpdate(host, panelHost);
        // Panels are hooked directly; the Enabled attached property is never set for them.
        Hook(host, true);
    }

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl ic) return;

        // Always unhooks first, so toggling Enabled never doubles the subscriptions. The host
        // entry is kept when disabling, so a handler set earlier survives re-enabling.
        Hook(ic, false);
        if ((bool)e.NewValue)
        {
            if (!Hosts.TryGetValue(ic, out _))
            {
                Hosts.AddOrUpdate(ic, new ItemsHost(ic));
            }
            Hook(ic, true);
        }
    }

    /// <summary>
    /// All six handlers are removed before any are added, so repeated calls leave exactly one
    /// subscription of each. The mouse handlers are added with handledEventsToo set to true, so
    /// they still run when child controls such as list items mark the press or move as handled.
    /// </summary>
    private static void Hook(FrameworkElement el, bool on)
    {
        el.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, (MouseButtonEventHandler)OnDown);
        el.RemoveHandler(UIElement.PreviewMouseMoveEvent, (MouseEventHandler)OnMove);
        el.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, (MouseButtonEventHandler)OnUp);
        el.DragOver -= OnDragOver;
        el.DragLeave -= OnDragLeave;
        el.Drop -= OnDrop;
        if (!on) return;

        el.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, (MouseButtonEventHandler)OnDown, true);
        el.AddHandler(UIElement.PreviewMouseMoveEvent, (MouseEventHandler)OnMove, true);
        el.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, (MouseButtonEventHandler)OnUp, true);
        el.DragOver += OnDragOver;
        el.DragLeave += OnDragLeave;
        el.Drop += OnDrop;
        el.AllowDrop = true;
    }

    /// <summary>
    /// Returns null for senders that were never registered, and every handler treats null as
    /// "ignore this event".
    /// </summary>
    private static Host HostOf(object sender)
    {
        if (sender is not FrameworkElement fe || !Hosts.TryGetValue(fe, out var host))
        {
            return null;
        }
        return host;
    }

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        var host = HostOf(sender);
        if (host == null) return;

        // The host is disarmed first so that a rejected press cannot leave an earlier press armed.
        // A drag only starts later, in OnMove, from the state recorded at the end of this method.
        host.StartIndex = -1;
        var source = e.OriginalSource as DependencyObject;

        // 按在交互控件上时不启动拖拽
        for (var cur = source; cur != null && cur != host.Element; cur = FlowVisualTree.GetParent(cur))
        {
            if (cur is ButtonBase or TextBoxBase or PasswordBox or ScrollBar or Thumb or ComboBox)
            {
                return;
            }
        }

        // The index is -1 when the press lands on blank space, or when a PanelHost handle
        // predicate rejects it.
        int index = host.IndexOfSource(source);
        if (index < 0) return;

        // A null CanDrag means every item may be dragged.
        var canDrag = host.Handler?.CanDrag;
        if (canDrag != null && !canDrag(host.ItemAt(index))) return;

        host.StartIndex = index;
        host.StartPoint = e.GetPosition(host.Element);
    }

    private static void OnMove(object sender, MouseEventArgs e)
    {
        var host = HostOf(sender);
        if (host == null || host.StartIndex < 0) return;

        // The button was released without OnUp reaching this host (for example, released outside
        // it), so the armed press is dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            host.StartIndex = -1;
            return;
        }
        // A plain click never starts a drag: the pointer must pass the 4-unit threshold from
        // StartPoint, as judged by PassedThreshold.
        if (!FlowReorderMath.PassedThreshold(host.StartPoint, e.GetPosition(host.Element), 4d)) return;

        int pressed = host.StartIndex;
        // Disarmed before DoDragDrop because that call blocks until the drop ends, so moves
        // arriving afterwards cannot start a second drag.
        host.StartIndex = -1;
        var indices = DragIndices(host, pressed);
        // Items are captured at drag start, so a Cross drop receives the dragged objects together
        // with their original indices.
        var payload = new Payload
        {
            Source = host,
            Indices = indices,
            Items = indices.Select(host.ItemAt).ToList(),
            Pressed = pressed
        };
        var data = new DataObject(PayloadFormat, payload);
        try
        {
            // Synchronous: DragOver, DragLeave and Drop on every registered host run while this
            // call blocks.
            DragDrop.DoDragDrop(host.Element, data, DragDropEffects.Copy | DragDropEffects.Move);
        }
        catch (InvalidOperationException ex)
        {
            DiagLog.Warn("FlowDragReorder", "DoDragDrop: " + ex.Message);
        }
        finally
        {
            // Hides lines left on hosts that never received Drop, for example when the drag is
            // cancelled.
            ClearAllLines();
        }
    }

    private static void OnUp(object sender, MouseButtonEventArgs e)
    {
        var host = HostOf(sender);
        if (host != null)
        {
            // Disarms a press that was released before passing the drag threshold.
            host.StartIndex = -1;
        }
    }

    /// <summary>多选拖拽仅在支持批量换序或分组转移时启用，且按下项须在选中集中。</summary>
    private static IReadOnlyList<int> DragIndices(Host h, int pressed)
    {
        // Example: with ReorderMany set, a selection of {1,3,5} and a press on 3, the result is
        // [1,3,5]; a press on 2 gives [2]. SelectedIndices already returns indices in ascending
        // order.
        if (h.Handler?.ReorderMany == null && h.Group == null)
        {
            return new[] { pressed };
        }
        var selected = h.SelectedIndices();
        if (selected.Count <= 1 || !selected.Contains(pressed))
        {
            return new[] { pressed };
        }
        return selected;
    }

    private static Kind Classify(Host target, DragEventArgs e, out Payload payload)
    {
        // The own payload is checked first, so an internal drag is never offered to
        // CanDropExternal. A payload from another host that lacks a matching non-null group or a
        // MoveIn handler gives None.
        payload = e.Data.GetDataPresent(PayloadFormat) ? e.Data.GetData(PayloadFormat) as Payload : null;
        if (payload != null)
        {
            // A payload from this same host is Same, whatever its group.
            if (payload.Source == target) return Kind.Same;
            if (target.Group == null || target.Group != payload.Source.Group || target.Handler?.MoveIn == null)
            {
                return Kind.None;
            }
            return Kind.Cross;
        }
        var canDropExternal = target.Handler?.CanDropExternal;
        if (canDropExternal == null || !canDropExternal(e.Data))
        {
            return Kind.None;
        }
        return Kind.External;
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        var host = HostOf(sender);
        if (host == null) return;

        var kind = Classify(host, e, out var payload);
        if (kind == Kind.None)
        {
            HideLine(host);
            // Only a drag carrying this behavior's payload is marked handled and refused. Other
            // data stays unhandled and keeps routing to ancestors.
            if (payload != null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
            return;
        }

        var pos = e.GetPosition(host.Element);
        AutoScroll(host.Element, pos);
        // With no handler, the axis falls back to Auto.
        var insertion = FlowReorderMath.InsertionAt(host.AllBounds(), pos, host.Handler?.Axis ?? FlowInsertAxis.Auto);

        // A single-item move that MoveTarget reports as negative (no change in position) shows no
        // line and a None cursor. Multi-item drags always show the line.
        bool noOp = kind == Kind.Same && payload.Indices.Count == 1
                    && FlowReorderMath.MoveTarget(payload.Indices[0], insertion.Index) < 0;
        if (noOp)
        {
            HideLine(host);
            e.Effects = DragDropEffects.None;
        }
        else
        {
            ShowLine(host, insertion.Line);
            e.Effects = kind == Kind.External ? DragDropEffects.Copy : DragDropEffects.Move;
        }
        e.Handled = true;
    }

    private static void OnDragLeave(object sender, DragEventArgs e)
    {
        var host = HostOf(sender);
        if (host == null) return;

        // 进入子元素也会触发 DragLeave，只有真正离开边界才隐藏插入线
        var pos = e.GetPosition(host.Element);
        if (pos.X < 0d || pos.Y < 0d || pos.X >= host.Element.ActualWidth || pos.Y >= host.Element.ActualHeight)
        {
            HideLine(host);
        }
    }

    private static void OnDrop(object sender, DragEventArgs e)
    {
        var host = HostOf(sender);
        if (host == null) return;

        var kind = Classify(host, e, out var payload);
        // The line is hidden before dispatch for every kind of drop.
        HideLine(host);
        if (kind == Kind.None)
        {
            if (payload != null)
            {
                e.Handled = true;
            }
            return;
        }

        var insertion = FlowReorderMath.InsertionAt(host.AllBounds(), e.GetPosition(host.Element), host.Handler?.Axis ?? FlowInsertAxis.Auto);
        e.Handled = true;
        switch (kind)
        {
            case Kind.Same:
                // Without ReorderMany only the pressed item can move within the same container.
                ApplySame(host, payload.Indices.Count > 1 && host.Handler?.ReorderMany == null ? new[] { payload.Pressed } : payload.Indices, insertion.Index);
                e.Effects = DragDropEffects.Move;
                break;
            case Kind.Cross:
                // The target handler performs the transfer, and the drop effect reflects its bool
                // result. Indices and Items are the ones captured when the drag started.
                bool moved = host.Handler.MoveIn(new FlowReorderDrop(payload.Source.Element, host.Element, payload.Items, payload.Indices, insertion.Index));
                e.Effects = moved ? DragDropEffects.Move : DragDropEffects.None;
                break;
            case Kind.External:
                // The raw data object and the insertion index go to DropExternal when it is set.
                host.Handler.DropExternal?.Invoke(e.Data, insertion.Index);
                e.Effects = DragDropEffects.Copy;
                break;
        }
    }

    /// <summary>
    /// Test entry point; returns false when the element has no registered host.
    /// </summary>
    internal static bool ApplySameForTest(FrameworkElement el, IReadOnlyList<int> indices, int insertion)
    {
        var host = HostOf(el);
        return host != null && ApplySame(host, indices, insertion);
    }

    /// <summary>同级换序：依次尝试 ReorderMany（多选）、Reorder、ReorderMany、ReorderCommand。</summary>
    private static bool ApplySame(Host h, IReadOnlyList<int> indices, int insertion)
    {
        if (indices.Count > 1)
        {
            var reorderManyFirst = h.Handler?.ReorderMany;
            if (reorderManyFirst != null)
            {
                // A null order from MoveMany counts as "no change". In that case the single-item
                // paths below are not tried.
                var order = FlowReorderMath.MoveMany(h.Count, indices, insertion);
                if (order == null) return false;
                reorderManyFirst(order);
                return true;
            }
        }

        // Reached for single-item drags, or for multi-item drags without ReorderMany. Only the
        // first index is moved.
        int from = indices[0];
        int to = FlowReorderMath.MoveTarget(from, insertion);
        // A negative target means the drop would not change the position, so no callback runs.
        if (to < 0) return false;

        var reorder = h.Handler?.Reorder;
        if (reorder != null)
        {
            reorder(from, to);
            return true;
        }

        // When Reorder is absent, ReorderMany also serves single moves. If MoveMany returns null
        // here, control falls through to the command.
        var reorderMany = h.Handler?.ReorderMany;
        if (reorderMany != null)
        {
            var order = FlowReorderMath.MoveMany(h.Count, indices, insertion);
            if (order != null)
            {
                reorderMany(order);
                return true;
            }
        }

        var command = GetReorderCommand(h.Element);
        // CanExecute is queried with null, even though Execute receives the index pair.
        if (command != null && command.CanExecute(null))
        {
            command.Execute(new[] { from, to });
            return true;
        }
        return false;
    }

    private static void ShowLine(Host h, Rect line)
    {
        // Clipping to the host's own bounds keeps the line inside it; an empty intersection is
        // passed on as Rect.Empty.
        var clipped = Rect.Intersect(line, new Rect(0d, 0d, h.Element.ActualWidth, h.Element.ActualHeight));
        if (h.Line == null)
        {
            // The adorner is created lazily on the first show. Add can return null, in which case
            // nothing is drawn and nothing is registered.
            h.Line = FlowRectAdorner.Add(h.Element, true);
            if (h.Line != null)
            {
                // HideLine clears Line, so every later show creates a new adorner and adds another
                // entry; ClearAllLines empties the list after each drag.
                LineOwners.Add(new WeakReference<Host>(h));
            }
        }
        h.Line?.SetRect(clipped.IsEmpty ? Rect.Empty : clipped);
    }

    private static void HideLine(Host h)
    {
        // With no line shown, this does nothing.
        h.Line?.Remove();
        h.Line = null;
    }

    private static void ClearAllLines()
    {
        foreach (var owner in LineOwners)
        {
            // Hosts already collected are skipped.
            if (owner.TryGetTarget(out var h))
            {
                HideLine(h);
            }
        }
        LineOwners.Clear();
    }

    private static void AutoScroll(FrameworkElement el, Point pos)
    {
        // The ScrollViewer is looked up in this order: the element itself, then a descendant, then
        // an ancestor.
        var sv = el as ScrollViewer
                 ?? FlowVisualTree.FindDescendant<ScrollViewer>(el, null)
                 ?? FlowVisualTree.FindAncestor<ScrollViewer>(el, false);
        if (sv == null) return;

        Point p;
        try
        {
            // TranslatePoint throws when the two elements share no visual tree; auto-scroll is
            // then skipped.
            p = el.TranslatePoint(pos, sv);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // Edges are 20-unit bands, and one line is scrolled per DragOver event. Example: with a
        // viewport height of 300 and p.Y of 290 (above 280), the view scrolls down. Scrolling down
        // requires a viewport taller than 40.
        if (p.Y < 20d)
        {
            sv.LineUp();
        }
        else if (p.Y > sv.ViewportHeight - 20d && sv.ViewportHeight > 40d)
        {
            sv.LineDown();
        }

        // Horizontal scrolling happens only when there is scrollable width.
        if (p.X < 20d && sv.ScrollableWidth > 0d)
        {
            sv.LineLeft();
        }
        else if (p.X > sv.ViewportWidth - 20d && sv.ScrollableWidth > 0d)
        {
            sv.LineRight();
        }
    }

    private sealed class Payload
    {
        /// <summary>
        /// The host reference lets Classify compare containers by identity.
        /// </summary>
        public required Host Source { get; init; }
        public required IReadOnlyList<int> Indices { get; init; }
        public required IReadOnlyList<object> Items { get; init; }
        /// <summary>
        /// The pressed index is kept so a same-container drop without ReorderMany can fall back to
        /// just the pressed item.
        /// </summary>
        public int Pressed { get; init; }
    }

    /// <summary>
    /// Mutable per-container drag state. StartIndex of -1 means no press is armed, and Line holds
    /// the adorner currently shown, if any.
    /// </summary>
    private abstract class Host
    {
        public FlowReorderHandler Handler;
        public Point StartPoint;
        public FlowRectAdorner Line;
        public int StartIndex = -1;

        public abstract FrameworkElement Element { get; }
        public abstract int Count { get; }
        public abstract object ItemAt(int i);
        public abstract Rect BoundsOf(int i);
        public abstract int IndexOfSource(DependencyObject src);
        public abstract IReadOnlyList<int> SelectedIndices();

        /// <summary>
        /// Returns one rectangle per item, aligned with item indices; hidden or unrealized items
        /// give Rect.Empty.
        /// </summary>
        public List<Rect> AllBounds() => Enumerable.Range(0, Count).Select(BoundsOf).ToList();

        /// <summary>
        /// Read live from the attached property, so a change applies to the next event.
        /// </summary>
        public string Group => GetGroup(Element);
    }

    private sealed class ItemsHost : Host
    {
        private readonly ItemsControl _ic;

        public ItemsHost(ItemsControl ic)
        {
            _ic = ic;
        }

        public override FrameworkElement Element => _ic;

        public override int Count => _ic.Items.Count;

        public override object ItemAt(int i) => _ic.Items[i];

        /// <summary>
        /// With grouping on, the top-level generator produces group containers, so the container is
        /// looked up by item instead of by index.
        /// </summary>
        private DependencyObject Container(int i)
        {
            if (!_ic.IsGrouping)
            {
                return _ic.ItemContainerGenerator.ContainerFromIndex(i);
            }
            return _ic.ItemContainerGenerator.ContainerFromItem(_ic.Items[i]);
        }

        public override Rect BoundsOf(int i)
        {
            // Unrealized (virtualized) containers come back null and give Rect.Empty; only height
            // is checked for zero size here.
            if (Container(i) is not FrameworkElement fe || fe.Visibility != Visibility.Visible || fe.ActualHeight <= 0d)
            {
                return Rect.Empty;
            }
            try
            {
                return fe.TransformToAncestor(_ic).TransformBounds(new Rect(0d, 0d, fe.ActualWidth, fe.ActualHeight));
            }
            catch (InvalidOperationException)
            {
                return Rect.Empty;
            }
        }

        public override int IndexOfSource(DependencyObject src)
        {
            // The first container owned by this ItemsControl wins, so containers of nested
            // ItemsControls are passed over. If the same item appears twice, IndexOf returns the
            // first position.
            for (var cur = src; cur != null && cur != _ic; cur = FlowVisualTree.GetParent(cur))
            {
                if (cur is FrameworkElement fe && ItemsControl.ItemsControlFromItemContainer(fe) == _ic)
                {
                    var item = _ic.ItemContainerGenerator.ItemFromContainer(fe);
                    if (item != DependencyProperty.UnsetValue)
                    {
                        return _ic.Items.IndexOf(item);
                    }
                    return -1;
                }
            }
            return -1;
        }

        public override IReadOnlyList<int> SelectedIndices()
        {
            // Only ListBox and MultiSelector expose multi-selection. Other ItemsControls get an
            // empty list, which limits drags to the pressed item.
            IList selected = _ic switch
            {
                ListBox lb => lb.SelectedItems,
                MultiSelector ms => ms.SelectedItems,
                _ => null
            };
            if (selected == null)
            {
                return Array.Empty<int>();
            }
            return selected.Cast<object>()
                .Select(o => _ic.Items.IndexOf(o))
                .Where(i => i >= 0)
                .OrderBy(i => i)
                .ToList();
        }
    }

    private sealed class PanelHost : Host
    {
        private readonly Panel _panel;
        private readonly Func<IReadOnlyList<FrameworkElement>> _items;
        private readonly Func<FrameworkElement, DependencyObject, bool> _isHandle;

        public PanelHost(Panel p, Func<IReadOnlyList<FrameworkElement>> items, Func<FrameworkElement, DependencyObject, bool> isHandle)
        {
            _panel = p;
            _items = items;
            _isHandle = isHandle;
        }

        public override FrameworkElement Element => _panel;

        /// <summary>
        /// The getter runs on every access, so each call sees the current list. IndexOfSource and
        /// SelectedIndices read it once so they work against one consistent list.
        /// </summary>
        private IReadOnlyList<FrameworkElement> List => _items();

        public override int Count => List.Count;

        public override object ItemAt(int i) => List[i];

        public override Rect BoundsOf(int i)
        {
            var fe = List[i];
            // Hidden or zero-size elements get Rect.Empty.
            if (fe.Visibility != Visibility.Visible || fe.ActualWidth <= 0d || fe.ActualHeight <= 0d)
            {
                return Rect.Empty;
            }
            try
            {
                return fe.TransformToAncestor(_panel).TransformBounds(new Rect(0d, 0d, fe.ActualWidth, fe.ActualHeight));
            }
            catch (InvalidOperationException)
            {
                return Rect.Empty;
            }
        }

        public override int IndexOfSource(DependencyObject src)
        {
            var list = List;
            for (var cur = src; cur != null && cur != _panel; cur = FlowVisualTree.GetParent(cur))
            {
                // The first ancestor that is in the list is the item. The handle predicate
                // receives that item and the originally hit element.
                if (cur is FrameworkElement fe)
                {
                    int index = IndexOf(list, fe);
                    if (index >= 0)
                    {
                        // 指定了拖拽把手时，只有按在把手上才算
                        if (_isHandle != null && src != null && !_isHandle(fe, src))
                        {
                            return -1;
                        }
                        return index;
                    }
                }
            }
            return -1;
        }

        public override IReadOnlyList<int> SelectedIndices()
        {
            // The selection comes from a FlowSelectionSurface attached to the panel; without one,
            // no selection exists.
            var surface = FlowSelectionSurface.Get(_panel);
            if (surface == null)
            {
                return Array.Empty<int>();
            }
            var list = List;
            return surface.SelectedItems
                .Select(x => IndexOf(list, x))
                .Where(i => i >= 0)
                .OrderBy(i => i)
                .ToList();
        }

        /// <summary>
        /// Linear search by reference identity.
        /// </summary>
        private static int IndexOf(IReadOnlyList<FrameworkElement> list, FrameworkElement fe)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == fe)
                {
                    return i;
                }
            }
            return -1;
        }
    }

    /// <summary>
    /// Classify's verdict: None refuses the drop, Same reorders within one host, Cross transfers
    /// between grouped hosts, External injects foreign data.
    /// </summary>
    private enum Kind
    {
        None = 0,
        Same = 1,
        Cross = 2,
        External = 3,
    }
}

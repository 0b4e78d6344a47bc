/*
 * Lets the user drag a rubber band over empty space in a ListBox or MultiSelector to select every
 * item it covers, driven by the IsEnabled attached property. Enabling hooks preview mouse and key
 * handlers, and each control keeps its drag state in a State object stored in a private attached
 * property. A press on empty space records the origin, and moving past the system drag distance
 * starts the drag: band adorner, mouse capture and an auto-scroll timer. Every move or timer tick
 * recomputes the hit items and writes them into SelectedItems. Release, Escape, loss of capture or
 * disabling all finish through End.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.UI.Behaviors;

namespace DorraTra.UI.Controls;

/// <summary>ListBox·DataGrid 마킹(드래그) 선택 어태치 속성.
///
/// Win11 파일 탐색기처럼 빈 공간에서 클릭-드래그하면 직사각형으로 여러 항목을 선택한다
/// (Ctrl·Shift로 기존 선택에 더함). 적중 판정은 항목의 실제 경계 또는 행 범위로 한다
/// (MarqueeHitMode 참조).
///
/// 입력 훅은 PreviewMouse* 로 잡는다.</summary>
public static class MarqueeSelection
{
    /// <summary>
    /// Handlers are attached only when the target is a ListBox or MultiSelector; setting it on any
    /// other element does nothing.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(MarqueeSelection),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>True면 비어 있는 영역을 클릭(드래그 없이 놓기)할 때 기존 선택을 지운다(Ctrl 제외).</summary>
    public static readonly DependencyProperty ClearOnEmptyClickProperty =
        DependencyProperty.RegisterAttached("ClearOnEmptyClick", typeof(bool), typeof(MarqueeSelection),
            new PropertyMetadata(false));

    /// <summary>항목 적중 판정 방식. 기본 Auto — DataGrid·WrapPanel·UniformGrid·Canvas·Grid 계열은 실제 경계,
    /// 그 외(StackPanel 세로 등)는 항목 행 슬랩.</summary>
    public static readonly DependencyProperty HitModeProperty =
        DependencyProperty.RegisterAttached("HitMode", typeof(MarqueeHitMode), typeof(MarqueeSelection),
            new PropertyMetadata(MarqueeHitMode.Auto));

    /// <summary>
    /// Every handler reads pointer position, button state and modifier keys through these three
    /// delegates, so assigning other functions changes the input the logic sees.
    /// </summary>
    internal static Func<MouseEventArgs, IInputElement, Point> GetPosition = (e, el) => e.GetPosition(el);
    internal static Func<MouseEventArgs, MouseButtonState> LeftButton = e => e.LeftButton;
    internal static Func<ModifierKeys> Modifiers = () => Keyboard.Modifiers;

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    public static bool GetClearOnEmptyClick(DependencyObject d) => (bool)d.GetValue(ClearOnEmptyClickProperty);
    public static void SetClearOnEmptyClick(DependencyObject d, bool value) => d.SetValue(ClearOnEmptyClickProperty, value);

    public static MarqueeHitMode GetHitMode(DependencyObject d) => (MarqueeHitMode)d.GetValue(HitModeProperty);
    public static void SetHitMode(DependencyObject d, MarqueeHitMode value) => d.SetValue(HitModeProperty, value);

    /// <summary>
    /// Created lazily by GetState. End resets its fields but leaves the object attached for the
    /// next press.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(State), typeof(MarqueeSelection));

    /// <returns>컨테이너별 실제 경계로 판정하는가. Auto는 여기서 결정한다 — DataGrid와
    /// 항목 호스트 패널이 WrapPanel/UniformGrid/Canvas/Grid인 것은 경계, 그 외(StackPanel 등)는 행 슬랩.</returns>
    internal static bool UseBounds(Control c)
    {
        var mode = GetHitMode(c);
        if (mode == MarqueeHitMode.Rows) return false;
        if (mode == MarqueeHitMode.Bounds) return true;
        if (c is DataGrid) return true;
        // The items host is the first descendant panel with IsItemsHost. If none is found, the
        // null result fails every type test and row mode is used.
        var host = FlowVisualTree.FindDescendant<Panel>(c, p => p.IsItemsHost);
        return host is WrapPanel or System.Windows.Controls.Primitives.UniformGrid or Canvas or Grid;
    }

    private static Rect ContainerBounds(Control c, ItemsControl ic, int i)
    {
        // Unrealized (virtualized), hidden or zero-size containers give Rect.Empty, so the list
        // still holds one entry per item index and indexes returned by the hit test map straight
        // back to Items.
        if (ContainerAt(ic, i) is not FrameworkElement fe || fe.Visibility != Visibility.Visible
            || fe.ActualWidth <= 0 || fe.ActualHeight <= 0) return Rect.Empty;
        try
        {
            // Maps the container's own box into the control's coordinates, the same space as
            // GetPosition(e, c) and the band rectangle.
            return fe.TransformToAncestor(c).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
        }
        catch (InvalidOperationException)
        {
            return Rect.Empty; // 레이아웃 도중엔 변환이 안 될 수 있다
        }
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not (ListBox or MultiSelector)) return;
        var c = (Control)d;
        if ((bool)e.NewValue)
        {
            c.PreviewMouseLeftButtonDown += OnDown;
            c.PreviewMouseMove += OnMove;
            c.PreviewMouseLeftButtonUp += OnUp;
            c.LostMouseCapture += OnLostCapture;
            c.PreviewKeyDown += OnKey;
        }
        else
        {
            c.PreviewMouseLeftButtonDown -= OnDown;
            c.PreviewMouseMove -= OnMove;
            c.PreviewMouseLeftButtonUp -= OnUp;
            c.LostMouseCapture -= OnLostCapture;
            c.PreviewKeyDown -= OnKey;
            // Disabling mid-drag still removes the adorner, stops the timer and releases capture.
            End(c);
        }
    }

    /// <summary>
    /// Only paths that need state create it; handlers that merely inspect state read the property
    /// directly so that a stray event does not allocate one.
    /// </summary>
    private static State GetState(Control c)
    {
        if (c.GetValue(StateProperty) is State s) return s;
        s = new State();
        c.SetValue(StateProperty, s);
        return s;
    }

    // --- 입력 ---

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        var c = (Control)sender;
        if (e.OriginalSource is not DependencyObject src) return;

        // Clears a RowPress left over from an earlier press whose release never arrived here.
        if (c.GetValue(StateProperty) is State stale) stale.RowPress = false;
        if (!IsEmptyArea(src, c))
        {
            // A plain press on a row marks RowPress so later moves while the button is held are
            // swallowed (see OnMove). With Ctrl or Shift, or on a button, text box, thumb or
            // scroll bar, nothing is marked.
            if (IsOnItem(src, c) && (Modifiers() & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                GetState(c).RowPress = true;
            return;
        }
        // Single-selection lists never start a band.
        if (!IsMultiSelect(c)) return;

        var s = GetState(c);
        s.Pending = true;
        s.Origin = GetPosition(e, c);
        // Scroll offset at press time lets Update move the origin by however far the list scrolls
        // during the drag.
        s.OriginScrollY = FindScrollViewer(c)?.VerticalOffset ?? 0;
        s.OriginIndex = IndexPos(c, s.Origin.Y);
        s.LastPos = s.Origin;
        // Focus is needed so Escape's PreviewKeyDown reaches OnKey while dragging.
        if (!c.IsKeyboardFocusWithin) c.Focus();
    }

    private static void OnMove(object sender, MouseEventArgs e)
    {
        var c = (Control)sender;
        var s = c.GetValue(StateProperty) as State;

        if (s is { RowPress: true })
        {
            // A move with the button already up ends the row press without reaching the list's
            // handlers.
            if (LeftButton(e) != MouseButtonState.Pressed) { s.RowPress = false; return; }
            // Releases any capture held by the list or one of its parts and marks the move
            // handled, so the list's own handlers do not see drags that start on a row.
            if (Mouse.Captured is DependencyObject cap && (ReferenceEquals(cap, c) || IsDescendant(c, cap)))
                Mouse.Capture(null);
            e.Handled = true;
            return;
        }

        if (s is not { Pending: true } and not { Active: true }) return;

        // The button came up without OnUp firing here, so the drag is closed on the next move.
        if (LeftButton(e) != MouseButtonState.Pressed) { End(c); return; }

        var pos = GetPosition(e, c);
        s.LastPos = pos;
        if (s.Pending)
        {
            // The drag stays pending only while both axes are under the system minimum; exceeding
            // either one starts it.
            if (Math.Abs(pos.X - s.Origin.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(pos.Y - s.Origin.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            Begin(c, s);
        }
        Update(c, s);
        e.Handled = true;
    }

    private static void OnUp(object sender, MouseButtonEventArgs e)
    {
        var c = (Control)sender;
        if (c.GetValue(StateProperty) is State pressed) pressed.RowPress = false;
        var s = c.GetValue(StateProperty) as State;
        // A finished band release is marked handled so the list does not also treat it as a click.
        if (s is { Active: true }) { e.Handled = true; }
        else
        {
            s = c.GetValue(StateProperty) as State;
            // A pending state here means a press on empty space with no drag; the selection is
            // cleared only when ClearOnEmptyClick is set and neither Ctrl nor Shift is held.
            if (s is { Pending: true } && GetClearOnEmptyClick(c) && (Modifiers() & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                SelectedItems(c).Clear();
        }
        End(c);
    }

    private static void OnLostCapture(object sender, MouseEventArgs e)
    {
        var c = (Control)sender;
        // LostMouseCapture bubbles up from descendants; only the control's own loss of capture is
        // considered.
        if (!ReferenceEquals(e.OriginalSource, c)) return;
        var s = c.GetValue(StateProperty) as State;
        // Capturing is true only while Begin is inside CaptureMouse, so capture changes raised by
        // that call do not end the drag it is starting.
        if (s is { Active: true, Capturing: false } && !c.IsMouseCaptured) End(c);
    }

    private static void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        var c = (Control)sender;
        var s = c.GetValue(StateProperty) as State;
        if (s is not { Active: true } and not { Pending: true })
        {
            // With no drag in progress, Escape clears the selection only when ClearOnEmptyClick is
            // on and something is selected; otherwise the key passes through.
            if (GetClearOnEmptyClick(c) && SelectedItems(c).Count > 0)
            {
                SelectedItems(c).Clear();
                e.Handled = true;
            }
            return;
        }
        // An active drag restores the selection snapshotted in Begin. A pending press has changed
        // nothing, so only End runs.
        if (s.Active) SetSelection(c, new HashSet<object>(s.Before));
        End(c);
        e.Handled = true;
    }

    // --- 진행 ---

    private static void Begin(Control c, State s)
    {
        s.Pending = false;
        s.Active = true;
        // Modifiers are read when the drag starts, not at the press.
        s.Additive = (Modifiers() & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
        // Before keeps the pre-drag selection for Escape. Initial is the base every Update unions
        // the hits with: a copy of Before when additive, otherwise empty, so items leaving the
        // band drop out.
        s.Before = SelectedItems(c).Cast<object>().ToList();
        s.Initial = s.Additive ? [.. s.Before] : [];

        // Without an adorner layer no band is drawn, but selection still follows the drag.
        var layer = AdornerLayer.GetAdornerLayer(c);
        if (layer is not null)
        {
            s.Adorner = new MarqueeAdorner(c);
            layer.Add(s.Adorner);
        }
        s.Capturing = true;
        try
        {
            // A failed capture is only logged; the drag goes on, receiving moves only while the
            // pointer is over the control.
            if (!c.CaptureMouse())
                DiagLog.Warn("MarqueeSelection", "CaptureMouse 실패 — 목록 밖으로 나가면 이동을 못 받는다");
        }
        finally
        {
            s.Capturing = false;
        }

        // The tick lambda holds this control and state; End stops the timer and drops it.
        s.ScrollTimer = new DispatcherTimer(DispatcherPriority.Input, c.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(40),
        };
        s.ScrollTimer.Tick += (_, _) => AutoScroll(c, s);
        s.ScrollTimer.Start();
    }

    private static void End(Control c)
    {
        // Repeated calls are harmless, and End runs on every release even when nothing was
        // pending.
        var s = c.GetValue(StateProperty) as State;
        if (s is null) return;
        bool wasActive = s.Active;
        s.Pending = s.Active = false;
        s.ScrollTimer?.Stop();
        s.ScrollTimer = null;
        if (s.Adorner is not null)
        {
            AdornerLayer.GetAdornerLayer(c)?.Remove(s.Adorner);
            s.Adorner = null;
        }
        s.Initial.Clear();
        s.Before.Clear();
        // Capture is taken only in Begin, so a merely pending press has none to release.
        if (wasActive && c.IsMouseCaptured) c.ReleaseMouseCapture();
    }

    private static void AutoScroll(Control c, State s)
    {
        if (!s.Active) return;
        var sv = FindScrollViewer(c);
        if (sv is null) return;

        double edge = 0;
        // Speed is at least 8 and grows with depth into the edge zone. Example: LastPos.Y = 5
        // gives max(8, 7) = 8, scrolling up 8; LastPos.Y = -20 (captured, above the list) gives
        // max(8, 32), scrolling up 32.
        if (s.LastPos.Y < 12) edge = -Math.Max(8, 12 - s.LastPos.Y);
        else if (s.LastPos.Y > c.ActualHeight - 12) edge = Math.Max(8, s.LastPos.Y - (c.ActualHeight - 12));
        if (edge == 0) return;

        // When offsets count items rather than pixels, each tick moves one item in the direction
        // of the edge.
        if (LogicalScroll(c, sv))
            sv.ScrollToVerticalOffset(sv.VerticalOffset + Math.Sign(edge)); // 가상화 목록은 한 번에 한 줄씩
        else
            sv.ScrollToVerticalOffset(sv.VerticalOffset + edge);
        // Forces layout so containers realized by the scroll have positions before Update measures
        // them.
        c.UpdateLayout();
        Update(c, s);
    }

    private static void Update(Control c, State s)
    {
        // Origin은 누른 시점의 좌표라, 그사이 스크롤로 실제 위치가 움직인 만큼 보정한다.
        double shift = 0;
        var sv = FindScrollViewer(c);
        if (sv is not null && Math.Abs(sv.VerticalOffset - s.OriginScrollY) > 0)
        {
            double rowH = LogicalScroll(c, sv) ? RowHeightGuess(c) : 1;
            // Example: scrolling down by 3 items with a 24-unit row guess gives a shift of 72,
            // moving the origin 72 units up.
            shift = (sv.VerticalOffset - s.OriginScrollY) * rowH;
        }
        var origin = new Point(s.Origin.X, s.Origin.Y - shift);
        var cur = s.LastPos;
        // Normalizes the two corners so dragging in any direction yields a positive-size
        // rectangle.
        var raw = new Rect(new Point(Math.Min(origin.X, cur.X), Math.Min(origin.Y, cur.Y)),
                           new Point(Math.Max(origin.X, cur.X), Math.Max(origin.Y, cur.Y)));

        // 판정은 자르지 않은 밴드로 하고, 표시만 목록의 가시 영역으로 자른다.
        if (s.Adorner is { } bg)
        {
            // Clips the band to the control's own area for drawing only.
            var clip = Rect.Intersect(raw, new Rect(0, 0, c.ActualWidth, c.ActualHeight));
            bg.SetRect(clip.IsEmpty ? Rect.Empty : clip);
        }

        var ic = (ItemsControl)c;
        var hit = new HashSet<object>();
        int n = ic.Items.Count;
        if (UseBounds(c))
        {
            var bounds = new List<Rect>(n);
            for (int i = 0; i < n; i++)
                bounds.Add(ContainerBounds(c, ic, i));
            // The new-item placeholder row and items in collapsed groups are never selected.
            foreach (int i in FlowSelectionMath.MarqueeHits(bounds, raw))
                if (!ReferenceEquals(ic.Items[i], CollectionView.NewItemPlaceholder) && !InCollapsedGroup(ic, ic.Items[i]))
                    hit.Add(ic.Items[i]);
            ApplySelection(c, s, hit);
            return;
        }

        // OriginIndex is an item position, so scrolling does not change it the way it moves
        // Origin.
        double a = IndexPos(c, cur.Y);
        double lo = Math.Min(s.OriginIndex, a);
        double hi = Math.Max(s.OriginIndex, a);
        // The band must overlap the horizontal span of the first visible row. When no row is
        // visible, that check is skipped.
        bool rowX = RowXRange(c) is not { } rx || (raw.Right >= rx.Min && raw.Left <= rx.Max);
        if (rowX && n > 0)
        {
            // Example: lo = 2.4, hi = 5.0 selects items 2 to 4, since a band ending exactly at the
            // top of row 5 does not take it. With lo = 2.4, hi = 2.6, the Max still keeps row 2.
            int first = (int)Math.Max(0, Math.Floor(lo));
            int last = (int)Math.Min(n - 1, Math.Max(Math.Floor(lo), Math.Ceiling(hi) - 1));
            for (int i = first; i <= last; i++)
            {
                object it = ic.Items[i];
                if (!ReferenceEquals(it, CollectionView.NewItemPlaceholder) && !InCollapsedGroup(ic, it))
                    hit.Add(it);
            }
        }
        ApplySelection(c, s, hit);
    }

    /// <summary>커서의 행 번호(소수부는 행 안 비율)를 실체화된 컨테이너의 위치로 구한다.</summary>
    private static double IndexPos(Control c, double y)
    {
        var ic = (ItemsControl)c;
        int n = ic.Items.Count;
        if (n == 0) return 0;
        int last = -1;
        double lastTop = 0, lastH = 0;
        for (int i = 0; i < n; i++)
        {
            // Only realized, visible containers are measured, so positions inside the visible
            // window are exact.
            if (ContainerAt(ic, i) is not FrameworkElement fe || !fe.IsVisible || fe.ActualHeight <= 0) continue;
            double top;
            try { top = fe.TranslatePoint(new Point(0, 0), c).Y; }
            catch (InvalidOperationException) { continue; }
            double h = fe.ActualHeight;
            // Above the first measured row, the fraction is extrapolated backwards, e.g. i = 0,
            // top = 10, h = 20, y = 0 gives -0.5. In a gap after an earlier row, the next row's
            // index is returned.
            if (y < top) return last >= 0 ? i : i - (top - y) / h;
            if (y < top + h) return i + (y - top) / h;
            last = i;
            lastTop = top + h;
            lastH = h;
        }
        if (last < 0) return 0;
        // Below the last measured row, its height extrapolates: last = 9, bottom 400, height 20, y
        // = 430 gives 11.5. With no measurable rows the result is 0.
        return last + 1 + (y - lastTop) / lastH;
    }

    /// <summary>처음 보이는 컨테이너의 가로 범위. 보이는 컨테이너가 없으면 null.</summary>
    private static (double Min, double Max)? RowXRange(Control c)
    {
        var ic = (ItemsControl)c;
        for (int i = 0; i < ic.Items.Count; i++)
        {
            if (ContainerAt(ic, i) is not FrameworkElement fe || !fe.IsVisible || fe.ActualWidth <= 0) continue;
            try
            {
                double l = fe.TranslatePoint(new Point(0, 0), c).X;
                return (l, l + fe.ActualWidth);
            }
            catch (InvalidOperationException)
            {
                continue;
            }
        }
        return null;
    }

    private static void ApplySelection(Control c, State s, HashSet<object> hit)
    {
        var want = new HashSet<object>(s.Initial);
        want.UnionWith(hit);
        SetSelection(c, want);
    }

    /// <summary>목록의 선택을 <paramref name="want"/>에 맞춘다 — 바뀐 항목만 건드린다.</summary>
    private static void SetSelection(Control c, HashSet<object> want)
    {
        var sel = SelectedItems(c);
        // Removals iterate over a copy because they change the collection being enumerated.
        // Removing before adding leaves items kept by both sets untouched.
        foreach (var o in sel.Cast<object>().ToList())
            if (!want.Contains(o)) sel.Remove(o);
        foreach (var o in want)
            if (!sel.Contains(o)) sel.Add(o);
    }

    /// <summary>
    /// The empty fallback applies only to controls that are neither ListBox nor MultiSelector,
    /// which never get handlers.
    /// </summary>
    private static IList SelectedItems(Control c) => c switch
    {
        MultiSelector m => m.SelectedItems,
        ListBox l => l.SelectedItems,
        _ => Array.Empty<object>(),
    };

    /// <summary>
    /// DataGrid is tested before MultiSelector because it is one and only allows bands in Extended
    /// mode.
    /// </summary>
    private static bool IsMultiSelect(Control c) => c switch
    {
        DataGrid g => g.SelectionMode == DataGridSelectionMode.Extended,
        ListBox l => l.SelectionMode != SelectionMode.Single,
        MultiSelector => true,
        _ => false,
    };

    private static bool IsEmptyArea(DependencyObject src, Control owner)
    {
        // Walks from the pressed element up to the control. Any row, item, header, scroll bar,
        // text box, button or thumb on the way means the press is not on empty space.
        for (DependencyObject? d = src; d is not null && !ReferenceEquals(d, owner); d = Parent(d))
        {
            if (d is DataGridRow or ListBoxItem or DataGridColumnHeader or DataGridColumnHeadersPresenter
                or ScrollBar or TextBoxBase or ButtonBase or Thumb)
                return false;
        }
        return true;
    }

    private static bool IsOnItem(DependencyObject src, Control owner)
    {
        for (DependencyObject? d = src; d is not null && !ReferenceEquals(d, owner); d = Parent(d))
        {
            // Interactive parts are checked first, so a button inside a row does not count as
            // pressing the row.
            if (d is TextBoxBase or ButtonBase or Thumb or ScrollBar) return false;
            if (d is DataGridRow or ListBoxItem) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true also when d is the ancestor itself.
    /// </summary>
    private static bool IsDescendant(DependencyObject ancestor, DependencyObject d)
    {
        for (DependencyObject? cur = d; cur is not null; cur = Parent(cur))
            if (ReferenceEquals(cur, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// Content elements such as text runs are not visuals, so their parent comes from the logical
    /// tree.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) =>
        d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    /// <summary>
    /// When grouping, the lookup goes by item instead of by index.
    /// </summary>
    private static DependencyObject? ContainerAt(ItemsControl ic, int i) =>
        ic.IsGrouping
            ? ic.ItemContainerGenerator.ContainerFromItem(ic.Items[i])
            : ic.ItemContainerGenerator.ContainerFromIndex(i);

    /// <summary>항목이 접힌 그룹 안에 있는가(그룹의 ItemsPresenter가 보이지 않으면 접힌 것).</summary>
    private static bool InCollapsedGroup(ItemsControl ic, object item)
    {
        // Only top-level groups are searched. A group whose container is not realized counts as
        // expanded.
        if (!ic.IsGrouping || ic.Items.Groups is null) return false;
        foreach (object g in ic.Items.Groups)
        {
            if (g is not CollectionViewGroup group || !group.Items.Contains(item)) continue;
            var container = ic.ItemContainerGenerator.ContainerFromItem(group);
            if (container is null) return false;
            return FindDescendant<ItemsPresenter>(container) is not { IsVisible: true };
        }
        return false;
    }

    /// <summary>
    /// Depth-first search that returns the first match below root, never root itself.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t) return t;
            var found = FindDescendant<T>(child);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>Content scrolling counts items only when a stack panel hosts the items and scrolls by item;
    /// other hosts (WrapPanel, FlowVirtualizingWrapPanel) and ScrollUnit.Pixel scroll in pixels.</summary>
    private static bool LogicalScroll(Control c, ScrollViewer sv) =>
        (ScrollViewer.GetCanContentScroll(c) || sv.CanContentScroll)
        && FlowVisualTree.FindDescendant<Panel>(c, p => p.IsItemsHost) is StackPanel or VirtualizingStackPanel
        && VirtualizingPanel.GetScrollUnit(c) == ScrollUnit.Item;

    /// <summary>
    /// An explicit DataGrid RowHeight wins. Otherwise the first realized container's height is
    /// used, and 24 when none is realized.
    /// </summary>
    private static double RowHeightGuess(Control c)
    {
        if (c is DataGrid g && !double.IsNaN(g.RowHeight) && g.RowHeight > 0) return g.RowHeight;
        var ic = (ItemsControl)c;
        for (int i = 0; i < ic.Items.Count; i++)
            if (ContainerAt(ic, i) is FrameworkElement fe && fe.ActualHeight > 0) return fe.ActualHeight;
        return 24;
    }

    /// <summary>
    /// Depth-first; the first ScrollViewer in the control's template is used.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv) return sv;
            var found = FindScrollViewer(child);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Per-control drag state: Pending between press and drag distance, Active while the band is
    /// shown, RowPress for presses on rows.
    /// </summary>
    private sealed class State
    {
        public Point Origin;
        public double OriginScrollY;
        public bool Pending, Active, Additive;
        public MarqueeAdorner? Adorner;
        public DispatcherTimer? ScrollTimer;
        public Point LastPos;
        public HashSet<object> Initial = [];
        public List<object> Before = [];
        public bool RowPress;
        public double OriginIndex;
        public bool Capturing;
    }

    /// <summary>밴드 그리기 — 강조색 반투명 채움과 테두리.</summary>
    private sealed class MarqueeAdorner : Adorner
    {
        private readonly Brush _fill;
        private readonly Pen _pen;
        private Rect _rect = Rect.Empty;

        public MarqueeAdorner(UIElement adorned) : base(adorned)
        {
            // Hit testing is off so the adorner never takes clicks meant for the list.
            IsHitTestVisible = false;
            // Only a SolidColorBrush resource named AccentBrush is used; any other brush or none
            // falls back to the fixed color.
            var accent = (adorned as FrameworkElement)?.TryFindResource("AccentBrush") as SolidColorBrush
                         ?? new SolidColorBrush(Color.FromRgb(74, 144, 226));
            // Both brushes and the pen are frozen because they never change after construction.
            var fill = new SolidColorBrush(accent.Color) { Opacity = 0.18 };
            fill.Freeze();
            _fill = fill;
            var stroke = new SolidColorBrush(accent.Color) { Opacity = 0.85 };
            stroke.Freeze();
            _pen = new Pen(stroke, 1);
            _pen.Freeze();
        }

        public void SetRect(Rect r)
        {
            _rect = r;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A band under one unit in both width and height is not drawn.
            if (_rect.IsEmpty || (_rect.Width < 1 && _rect.Height < 1)) return;
            dc.DrawRectangle(_fill, _pen, _rect);
        }
    }
}

// DorraTra.UI/Behaviors/FlowSelectionSurface.cs
//
// Flow panel + Flow item selection surface: rubber-band, click/Ctrl/Shift, keyboard, IsSelected.
// Spatial answers come from FlowSelectionMath.

using System; using System.Collections; using System.Collections.Generic; using System.Linq;
using System.Threading.Tasks; using System.Windows; using System.Windows.Controls;
using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media;
using System.Windows.Threading;

namespace DorraTra.UI.Behaviors;

/// <summary>Multi-selection surface for a Flow <see cref="Host"/> panel. Flow panels host ContentControls, not
/// controls, so the host panel owns selection state, input, and marquee adorner.</summary>
/// <remarks>Click/Ctrl/Shift math updates immediately. The <c>IsSelected</c> attached prop is the visual
/// reflection of the selection state.</remarks>
public sealed class FlowSelectionSurface {
    /// <summary>Attached <c>IsSelected</c> on <b>item</b> visuals. Flow items are already focusable containers.</summary>
    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.RegisterAttached("IsSelected",
        typeof(bool), typeof(FlowSelectionSurface), new PropertyMetadata(false));
    /// <summary>Attaches a selection surface once to a Flow host panel. Mid-tree attach only changes event wiring.</summary>
    public static FlowSelectionSurface Attach(Panel host, FlowSelectionSurfaceOptions? options = null) {
        // The first surface stored on a host is returned as-is, so options passed to a second
        // Attach call on the same panel are ignored.
        ArgumentNullException.ThrowIfNull(host);
        if (host.GetValue(SurfaceProperty) is FlowSelectionSurface existing) return existing;
        var surface = new FlowSelectionSurface(host, options ?? new());
        host.SetValue(SurfaceProperty, surface);
        // A panel with a null Background does not hit-test in its empty areas. The transparent
        // brush lets presses on empty space reach the handlers below, which start a marquee or
        // clear the selection.
        if (host.Background == null) host.Background = Brushes.Transparent;
        host.Focusable = true;
        host.FocusVisualStyle = null;
        // The handlers are registered with handledEventsToo true, so the host still sees presses
        // and moves that a child item has already marked handled.
        host.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(surface.OnDown), true);
        host.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(surface.OnMove), true);
        host.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(surface.OnUp), true);
        host.AddHandler(UIElement.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(surface.OnRightDown), true);
        host.LostMouseCapture += surface.OnLostCapture;
        // PreviewKeyDown tunnels, so Escape can cancel a marquee before children see it. KeyDown
        // bubbles, so children get the first chance at navigation keys.
        host.PreviewKeyDown += surface.OnPreviewKey;
        host.KeyDown += surface.OnKey;
        return surface;
    }
    /// <summary>The surface attached to <b>host</b>, or null.</summary>
    public static FlowSelectionSurface? Get(DependencyObject? host) => host?.GetValue(SurfaceProperty) as FlowSelectionSurface;
    /// <summary>DI seam for selection-effect assertions: <see cref="GetPosition"/>.</summary>
    internal static Func<MouseEventArgs, IInputElement, Point> GetPosition = (e, el) => e.GetPosition(el);
    /// <summary>
    /// LeftButton and Modifiers are static seams like GetPosition. Replacing one changes it for
    /// every surface in the process.
    /// </summary>
    internal static Func<MouseEventArgs, MouseButtonState> LeftButton = e => e.LeftButton;
    internal static Func<ModifierKeys> Modifiers = () => Keyboard.Modifiers;
    private readonly FlowSelectionSurfaceOptions _options;
    /// <summary>
    /// Holds element references, which can outlive their presence in Items. Readers such as
    /// SelectedItems filter it back through the current Items.
    /// </summary>
    private readonly HashSet<FrameworkElement> _selected = new();
    /// <summary>
    /// _anchor is the fixed end of a Shift range. _focus is the keyboard-current item and can
    /// differ from the anchor after Ctrl+arrow moves.
    /// </summary>
    private FrameworkElement? _anchor, _focus;
    /// <summary>
    /// _pending means an empty-space press that has not yet passed the drag threshold. _active
    /// means the marquee adorner is shown and the host holds mouse capture.
    /// </summary>
    private bool _pending, _active;
    private Point _origin, _last;
    private ModifierKeys _startMods;
    /// <summary>
    /// Snapshots taken when the marquee begins. The indices feed CombineMarquee, and the elements
    /// are restored if Escape cancels the drag.
    /// </summary>
    private List<int> _before = new();
    private List<FrameworkElement> _beforeItems = new();
    /// <summary>
    /// Set when a plain press lands on an already-selected item while several are selected. The
    /// collapse to that single item is deferred to button release.
    /// </summary>
    private FrameworkElement? _collapseTo;
    private Point _pressPoint;
    private FlowRectAdorner? _adorner;
    private DispatcherTimer? _scrollTimer;
    private static readonly DependencyProperty SurfaceProperty = DependencyProperty.RegisterAttached(
        "FlowSelectionSurfaceInstance", typeof(FlowSelectionSurface), typeof(FlowSelectionSurface),
        new PropertyMetadata(null));
    private FlowSelectionSurface(Panel host, FlowSelectionSurfaceOptions o) { Host = host; _options = o; }
    /// <summary>
    /// Reading is public, but the setter is private, so only Apply writes the flag and it stays in
    /// step with _selected.
    /// </summary>
    public static bool GetIsSelected(DependencyObject d) => (bool)d.GetValue(IsSelectedProperty);
    private static void SetIsSelected(DependencyObject d, bool v) => d.SetValue(IsSelectedProperty, v);
    /// <summary>Detaches all handlers and clears adorners/materialized selection visuals.</summary>
    public void Detach() { EndMarquee();
        // RemoveHandler matches delegates by target and method, so these freshly built delegates
        // remove the ones added in Attach.
        Host.RemoveHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnDown));
        Host.RemoveHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnMove));
        Host.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnUp));
        Host.RemoveHandler(UIElement.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(OnRightDown));
        Host.LostMouseCapture -= OnLostCapture; Host.PreviewKeyDown -= OnPreviewKey; Host.KeyDown -= OnKey;
        // Apply with raise false clears every IsSelected flag and fires the per-item callback
        // without raising SelectionChanged. Clearing SurfaceProperty lets a later Attach build a
        // fresh surface.
        Apply(Array.Empty<FrameworkElement>(), false); Host.ClearValue(SurfaceProperty); }
    /// <summary>The host panel this surface was attached to.</summary>
    public Panel Host { get; }
    /// <summary>Visible <c>Flow.Item</c> children (ContentControls), or the configured <c>Items</c> delegate.
    /// Does not visit off-screen virtualized items.</summary>
    public IReadOnlyList<FrameworkElement> Items => _options.Items?.Invoke()
        ?? Host.Children.OfType<FrameworkElement>().Where(c => c.Visibility == Visibility.Visible).ToList();
    /// <summary>
    /// Rebuilt on each read in Items order. Members that have left Items are skipped, so
    /// SelectedCount can be smaller than the internal set size.
    /// </summary>
    public IReadOnlyList<FrameworkElement> SelectedItems => Items.Where(_selected.Contains).ToList();
    public int SelectedCount => SelectedItems.Count;
    /// <summary>The keyboard-focused item if still a member, else the first selected. Null when nothing selected.</summary>
    public FrameworkElement? FocusedItem { get {
        var items = Items;
        // Falls back to the first selected item in Items order when _focus is null or no longer
        // listed.
        return _focus != null && items.Contains(_focus) ? _focus : items.FirstOrDefault(_selected.Contains); } }
    public bool IsSelected(FrameworkElement? item) => item != null && _selected.Contains(item);
    public bool IsMarqueeActive => _active;
    public event EventHandler? SelectionChanged;
    /// <summary>Click/Ctrl/Shift selection math on <b>item</b>. Out-of-range indexes do not mutate selection state.</summary>
    public void Click(FrameworkElement item, ModifierKeys mods = ModifierKeys.None) {
        // Items not in the current list return here, so the anchor, focus and selection stay
        // unchanged.
        var items = Items; int hit = IndexOf(items, item); if (hit < 0) return;
        // IndexOf gives -1 when the anchor is null or has left Items.
        var r = FlowSelectionMath.Click(Indices(items), IndexOf(items, _anchor), hit, mods);
        // hit >= 0 guarantees Items is non-empty, so the clamp always lands on a real element. For
        // example, an anchor of -1 becomes items[0].
        _anchor = items[Math.Clamp(r.Anchor, 0, items.Count - 1)]; _focus = item;
        Apply(r.Selected.Select(i => items[i]));
    }
    public void SetSelection(IEnumerable<FrameworkElement> items, FrameworkElement? focus = null) {
        // A null sequence becomes empty. Focus defaults to the last element given, and the anchor
        // is set to the same element.
        var list = items?.ToList() ?? new(); _focus = focus ?? list.LastOrDefault(); _anchor = _focus; Apply(list); }
    public void SelectAll() => Apply(Items);
    public void Clear() => Apply(Array.Empty<FrameworkElement>());
    /// <summary>Removes items no longer in the host (after refresh).</summary>
    public void Prune() => Apply(SelectedItems);
    /// <summary>Maps a mouse source to a Flow item. Null for text inputs/scrollbars/interactive controls.</summary>
    public FrameworkElement? ItemFromSource(DependencyObject src) => Hit(src, out var blocked) is FrameworkElement f && !blocked ? f : null;
    /// <summary>
    /// Walks from the event source up through FlowVisualTree parents until it reaches the host.
    /// blocked stays set once any visited element is an interactive control or matches IsBlocked,
    /// so a button inside an item blocks it. The walk stops at the first element that is in Items,
    /// and that element is checked for blocking before it is returned.
    /// </summary>
    private FrameworkElement? Hit(DependencyObject? src, out bool blocked) {
        blocked = false;
        // Built once per call so each ancestor lookup is a set test rather than a list scan.
        var items = new HashSet<FrameworkElement>(Items);
        for (var v = src; v != null && v != Host; v = FlowVisualTree.GetParent(v)) {
            if (v is ButtonBase or TextBoxBase or PasswordBox or ScrollBar or Thumb or ComboBox
                || _options.IsBlocked?.Invoke(v) == true) blocked = true;
            if (v is FrameworkElement f && items.Contains(f)) return f;
        }
        return null;
    }
    private void OnDown(object sender, MouseButtonEventArgs e) {
        // A stale deferred collapse from an earlier press must not replay on this gesture's
        // release.
        _collapseTo = null;
        var hit = Hit(e.OriginalSource as DependencyObject, out var blocked);
        // Blocked presses return without touching selection or focus, so the inner control handles
        // the click itself.
        if (blocked) return;
        var mods = Modifiers();
        if (hit != null) { if (!_options.SelectOnClick) return;
            _pressPoint = GetPosition(e, Host);
            // Keeping the group selected here, rather than collapsing at once, lets the pointer
            // move away while the multi-selection stays intact (see OnMove).
            if (mods == ModifierKeys.None && _selected.Contains(hit) && _selected.Count > 1) { _collapseTo = hit; _focus = hit; }
            else Click(hit, mods);
            // Focus goes to the host only when keyboard focus is not already inside it, so a
            // focused child keeps its focus.
            if (!Host.IsKeyboardFocusWithin) Host.Focus();
        } else {
            if (!Host.IsKeyboardFocusWithin) Host.Focus();
            // _pending is still set when only ClearOnEmptyClick is on, so OnUp can recognise an
            // empty click.
            if (!_options.Marquee && !_options.ClearOnEmptyClick) return;
            // Modifiers are captured at the press and used for the whole marquee. Both points
            // start equal, so the drag threshold is measured from the press.
            _pending = true; _startMods = mods; _origin = _last = GetPosition(e, Host);
        }
    }
    private void OnMove(object sender, MouseEventArgs e) {
        // Moving at least 4 px with the button held cancels the deferred collapse, so release
        // keeps the group selected.
        if (_collapseTo != null && LeftButton(e) == MouseButtonState.Pressed && FlowReorderMath.PassedThreshold(_pressPoint, GetPosition(e, Host), 4))
            _collapseTo = null;
        if (!_pending && !_active) return;
        // Covers a release that OnUp never saw, such as one outside the host before capture was
        // taken.
        if (LeftButton(e) != MouseButtonState.Pressed) { EndMarquee(); return; }
        _last = GetPosition(e, Host);
        // With Marquee off, _pending stays set until release. Once the threshold is passed,
        // BeginMarquee runs and this same move draws the first rectangle.
        if (_pending) { if (!_options.Marquee || !FlowReorderMath.PassedThreshold(_origin, _last, 4)) return; BeginMarquee(); }
        UpdateMarquee();
        e.Handled = true;
    }
    private void OnUp(object sender, MouseButtonEventArgs e) {
        // The deferred collapse replays as an unmodified Click on the pressed item.
        if (_collapseTo != null) { var toCollapse = _collapseTo; _collapseTo = null; Click(toCollapse); }
        // An empty press that never became a marquee clears the selection, unless Ctrl or Shift is
        // held at release. Modifiers are read at release here, not taken from _startMods.
        if (_active) e.Handled = true;
        else if (_pending && _options.ClearOnEmptyClick && (Modifiers() & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
            Clear();
        EndMarquee();
    }
    private void OnRightDown(object sender, MouseButtonEventArgs e) {
        var hit = Hit(e.OriginalSource as DependencyObject, out var blocked);
        if (blocked || hit == null) return;
        // Right-clicking an already-selected item only moves focus, so the existing group survives
        // for whatever the right-click opens. An unselected item is clicked first.
        if (!_selected.Contains(hit)) Click(hit); else _focus = hit;
        if (!Host.IsKeyboardFocusWithin) Host.Focus();
    }
    private void OnLostCapture(object sender, MouseEventArgs e) {
        // The OriginalSource check ignores capture changes that bubble up from children. The
        // IsMouseCaptured check ignores events where the host still holds capture.
        if (ReferenceEquals(e.OriginalSource, Host) && _active && !Host.IsMouseCaptured) EndMarquee();
    }
    private void BeginMarquee() {
        _pending = false; _active = true;
        var items = Items;
        _beforeItems = SelectedItems.ToList();
        _before = Indices(items).ToList();
        _adorner = FlowRectAdorner.Add(Host, false);
        // Capture keeps moves and the release flowing to the host after the pointer leaves it.
        Host.CaptureMouse();
        if (FindScrollViewer() != null) {
            // Only created when a ScrollViewer ancestor exists. At 40 ms per tick it runs about 25
            // times a second, even while the mouse is still.
            _scrollTimer = new DispatcherTimer(DispatcherPriority.Input, Host.Dispatcher) { Interval = TimeSpan.FromMilliseconds(40) };
            _scrollTimer.Tick += (_, _) => AutoScroll(); _scrollTimer.Start();
        }
    }
    private void UpdateMarquee() {
        var rect = FlowSelectionMath.RectFromPoints(_origin, _last);
        _adorner?.SetRect(rect);
        var items = Items;
        var hits = FlowSelectionMath.MarqueeHits(items.Select(BoundsOf).ToList(), rect);
        // Combining against the start snapshot rather than the live selection means shrinking the
        // rectangle drops items it had added earlier.
        var merged = FlowSelectionMath.CombineMarquee(_before, hits, _startMods);
        Apply(merged.Select(i => items[i]));
        // The last index in hits becomes focus, so Shift+arrow after a drag continues from there.
        if (hits.Count > 0) _focus = items[hits[^1]];
    }
    private void EndMarquee() {
        // Capture is released only if a marquee was active, because a pending press never captured
        // the mouse.
        _pending = false; bool was = _active; _active = false;
        _scrollTimer?.Stop(); _scrollTimer = null;
        _adorner?.Remove(); _adorner = null;
        if (was && Host.IsMouseCaptured) Host.ReleaseMouseCapture();
    }
    private void AutoScroll() {
        if (!_active) return;
        var sv = FindScrollViewer(); if (sv == null) return;
        Point sp; try { sp = Host.TranslatePoint(_last, sv); } catch (InvalidOperationException) { return; }
        // Edge bands are 16 px wide, and each step is at least 8 px. For example, with
        // ViewportWidth 400 and sp.X 420, dx = max(8, 420 - 384) = 36. With sp.X 10, dx = -max(8,
        // 6) = -8.
        double dx = sp.X < 16 ? -Math.Max(8, 16 - sp.X) : sp.X > sv.ViewportWidth - 16 ? Math.Max(8, sp.X - (sv.ViewportWidth - 16)) : 0;
        double dy = sp.Y < 16 ? -Math.Max(8, 16 - sp.Y) : sp.Y > sv.ViewportHeight - 16 ? Math.Max(8, sp.Y - (sv.ViewportHeight - 16)) : 0;
        if (dx == 0 && dy == 0) return;
        double oh = sv.HorizontalOffset, ov = sv.VerticalOffset;
        if (dx != 0) sv.ScrollToHorizontalOffset(oh + dx);
        if (dy != 0) sv.ScrollToVerticalOffset(ov + dy);
        // Forces the deferred scroll to apply, so the offsets read next reflect the real, possibly
        // clamped, movement.
        sv.UpdateLayout();
        // The content moved under the pointer by the scrolled amount, so _last is shifted by it.
        // _origin stays fixed in host space, so the rectangle grows.
        _last = new(_last.X + (sv.HorizontalOffset - oh), _last.Y + (sv.VerticalOffset - ov));
        UpdateMarquee();
    }
    private ScrollViewer? FindScrollViewer() => FlowVisualTree.FindAncestor<ScrollViewer>(Host, false);
    private void OnPreviewKey(object sender, KeyEventArgs e) {
        // A pending press is simply cancelled. An active drag restores the start snapshot. Marking
        // the event handled keeps OnKey's Escape from also clearing the selection.
        if (e.Key == Key.Escape && (_active || _pending)) {
            if (_active) Apply(_beforeItems);
            EndMarquee(); e.Handled = true; }
    }
    private void OnKey(object sender, KeyEventArgs e) {
        // Keys from text inputs pass through untouched, so arrows and Ctrl+A keep working inside
        // editors.
        if (!_options.Keyboard || e.Handled || IsTextInput(e.OriginalSource as DependencyObject)) return;
        e.Handled = HandleKey(FlowItemKeyRouter.Resolve(e), Keyboard.Modifiers);
    }
    /// <summary>Public key entry. Returns false for keys this surface does not own.</summary>
    public bool HandleKey(Key key, ModifierKeys mods) {
        // With no items, no key is claimed.
        var items = Items; if (items.Count == 0) return false;
        bool shift = (mods & ModifierKeys.Shift) != 0, ctrl = (mods & ModifierKeys.Control) != 0;
        switch (key) {
            case Key.A when ctrl && !shift: SelectAll(); return true;
            // If this guard fails, Escape falls through to default and returns false, leaving the
            // key for other handlers.
            case Key.Escape when mods == ModifierKeys.None && _selected.Count > 0: Clear(); return true;
            case Key.Space when ctrl && FocusedItem is FrameworkElement f: Click(f, ModifierKeys.Control); return true;
            case Key.Left or Key.Right or Key.Up or Key.Down or Key.Home or Key.End: {
                // cur is -1 when nothing has focus. A negative target from Navigate means no key
                // is claimed.
                int cur = IndexOf(items, FocusedItem);
                int tgt = FlowSelectionMath.Navigate(items.Select(BoundsOf).ToList(), cur, key);
                if (tgt < 0) return false;
                var fe = items[tgt];
                // Ctrl without Shift moves focus only, leaving the selection and anchor alone.
                if (ctrl && !shift) { _focus = fe; fe.BringIntoView(); return true; }
                var mode = ModifierKeys.Shift | (ctrl ? ModifierKeys.Control : ModifierKeys.None);
                // The anchor is not updated on this path, so repeated Shift+arrow presses keep
                // extending from the same fixed end.
                if (shift) {
                    var r = FlowSelectionMath.Click(Indices(items), IndexOf(items, _anchor), tgt, mode);
                    _focus = fe; Apply(r.Selected.Select(i => items[i]));
                } else Click(fe);
                fe.BringIntoView(); return true; }
            default: return false;
        }
    }
    /// <summary>True when keystroke belongs to a TextBox/PasswordBox/TypeIn / editable combo — caller should not
    /// claim arrows or Ctrl+A.</summary>
    internal static bool IsTextInput(DependencyObject? d) =>
        d is TextBoxBase or PasswordBox || d is ComboBox { IsEditable: true } || FlowVisualTree.FindAncestor<TextBoxBase>(d, true) != null;
    /// <summary>Layout rect of <b>item</b> expressed in host space. Empty for null/collapsed/zero-size.</summary>
    internal Rect BoundsOf(FrameworkElement item) {
        if (item == null || item.Visibility != Visibility.Visible) return Rect.Empty;
        if (item.ActualWidth <= 0 || item.ActualHeight <= 0) return Rect.Empty;
        // TransformToAncestor throws when the host is not an ancestor, such as a detached item.
        // That item then gets an empty rect.
        try { return item.TransformToAncestor(Host).TransformBounds(new Rect(0, 0, item.ActualWidth, item.ActualHeight)); } catch (InvalidOperationException) { return Rect.Empty; }
    }
    /// <summary>
    /// Indices come out ascending, in Items order.
    /// </summary>
    private List<int> Indices(IReadOnlyList<FrameworkElement> items) { var r = new List<int>(); for (int i = 0; i < items.Count; i++) if (_selected.Contains(items[i])) r.Add(i); return r; }
    private static int IndexOf(IReadOnlyList<FrameworkElement> items, FrameworkElement? fe) { if (fe == null) return -1; for (int i = 0; i < items.Count; i++) if (ReferenceEquals(items[i], fe)) return i; return -1; }
    /// <summary>
    /// Applies only the difference from the current set, so unchanged items get no callback.
    /// Duplicates in the requested set collapse in the HashSet.
    /// </summary>
    private void Apply(IEnumerable<FrameworkElement> want, bool raise = true) {
        var w = new HashSet<FrameworkElement>(want); bool ch = false;
        // Copied to a list first because removing from _selected while enumerating it would throw.
        foreach (var x in _selected.Where(x => !w.Contains(x)).ToList()) { _selected.Remove(x); SetIsSelected(x, false); _options.OnItemSelectedChanged?.Invoke(x, false); ch = true; }
        foreach (var x in w.Where(x => !_selected.Contains(x))) { _selected.Add(x); SetIsSelected(x, true); _options.OnItemSelectedChanged?.Invoke(x, true); ch = true; }
        // SelectionChanged fires at most once per call, and only when something actually changed.
        if (ch & raise) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

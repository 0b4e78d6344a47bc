using DorraTra.UI.Resources;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorraTra.UI.Controls;

/// <summary>
/// DockHeader 전용 우측 명령 행. 폭이 모자라면 뒤쪽 명령부터 접어 말줄임표(⋯) 메뉴에 넣는다.
/// </summary>
internal sealed class FlowDockHeaderActions : Panel
{
    private readonly ContentControl _appHost;   // 앱 toolbar. 첫 자식
    private readonly FlowButton _more;          // ⋯ 단추. 마지막 자식인 슬롯 안에 있다
    private readonly Border _moreSlot;          // 표시 여부는 _more.Visibility가 아니라 슬롯이 쥔다
    private UIElement? _extraFolded;            // 폭과 무관하게 ⋯ 메뉴에 싣는 요소
    // 명령마다 Border 슬롯 하나. 슬롯의 가시성으로 접힘을 나타낸다
    private readonly List<Border> _slots = [];
    private double _budget = double.NaN;        // NaN이면 제약 폭 사용

    internal FlowDockHeaderActions(ContentControl appHost)
    {
        _appHost = appHost;
        VerticalAlignment = VerticalAlignment.Center;
        _more = new FlowButton { Icon = FlowIcons.MoreVertical, ToolTip = Strings.FlowDock_MoreActionsTip };
        _more.SetResourceReference(FrameworkElement.StyleProperty, "FlowAreaIconButton");
        AutomationProperties.SetName(_more, Strings.FlowDock_MoreActions);
        _more.Click += (_, _) => OpenMenu();
        Children.Add(_appHost);                                                            // 첫 자식
        _moreSlot = new Border { Child = _more, VerticalAlignment = VerticalAlignment.Center };
        _moreSlot.Visibility = Visibility.Collapsed;
        Children.Add(_moreSlot);                                                           // 마지막 자식
    }

    /// <summary>측정에 쓸 폭. NaN이면 부모가 준 폭을 쓴다.</summary>
    internal double Budget
    {
        get => _budget;
        set { if (_budget.Equals(value)) return; _budget = value; InvalidateMeasure(); }
    }

    internal FlowButton MoreButton => _more;

    /// <summary>폭이 모자라 접힌 명령들.</summary>
    internal IReadOnlyList<UIElement> Folded => _slots
        .Where(s => s.Visibility != Visibility.Visible && s.Child is { Visibility: Visibility.Visible })
        .Select(s => s.Child)
        .ToList();

    /// <summary>슬롯에 실린 명령 전부.</summary>
    internal IReadOnlyList<UIElement> ContentItems => _slots
        .Select(s => s.Child)
        .Where(c => c is not null)
        .ToList();

    /// <summary>부모가 준 폭에 들어가는 앞쪽 명령만 보이고, 나머지 슬롯은 접는다. 접힌 명령이 있거나 추가 요소가 있으면 ⋯를 보인다.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // A finite Budget overrides the parent's width, which lets an owner reserve space for
        // other header parts.
        double avail = double.IsNaN(_budget) ? availableSize.Width : _budget;
        _appHost.Measure(Inf);
        _more.Measure(Inf);
        double moreW = _more.DesiredSize.Width;
        double firstW = _appHost.DesiredSize.Width;
        var sizes = new double[_slots.Count];
        double used = 0;
        for (int i = 0; i < _slots.Count; i++)
        {
            if (_slots[i].Child is { Visibility: not Visibility.Collapsed } item)
            {
                item.Measure(Inf);
                sizes[i] = item.DesiredSize.Width; used += sizes[i];
            }
        }
        int fit = _slots.Count;
        // The ⋯ width is counted up front only when an extra element forces ⋯ to show anyway.
        double moreCost = _extraFolded is not null ? moreW : 0;
        if (!double.IsInfinity(avail) && firstW + moreCost + used > avail + 0.5)
        {
            // 모자라면 ⋯ 폭을 잡고 앞에서부터 들어가는 만큼만 남긴다
            double acc = firstW + moreW;
            fit = 0;
            for (int i = 0; i < _slots.Count; i++)
            {
                // For example avail 200, toolbar 60, ⋯ 30, slots 50/50/50: 140 fits and 190 fits,
                // 240 does not, so fit = 2.
                if (acc + sizes[i] > avail + 0.5) break;
                acc += sizes[i]; fit = i + 1;
            }
        }
        bool folded = false;
        for (int i = 0; i < _slots.Count; i++)
        {
            bool show = i < fit;
            // Slots whose command is itself Collapsed have size 0 and never cause ⋯ to appear.
            if (!show && sizes[i] > 0) folded = true;                // 넘치는 명령이 하나라도 있다
            var vis = show ? Visibility.Visible : Visibility.Collapsed;
            if (_slots[i].Visibility != vis) _slots[i].Visibility = vis;
        }
        var moreVis = folded || _extraFolded is not null ? Visibility.Visible : Visibility.Collapsed;
        if (_moreSlot.Visibility != moreVis) _moreSlot.Visibility = moreVis;

        // 보이는 자식만으로 원하는 크기를 낸다 — Collapsed는 0
        double dw = 0, dh = 0;
        // This second pass re-measures after the visibility changes, so a folded slot adds 0 to
        // the desired width.
        foreach (UIElement ch in Children)
        {
            ch.Measure(Inf);
            dw += ch.DesiredSize.Width; dh = Math.Max(dh, ch.DesiredSize.Height);
        }
        return new Size(dw, dh);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        foreach (UIElement ch in Children)
        {
            double w = ch.DesiredSize.Width, h = ch.DesiredSize.Height;  // Collapsed는 0
            // Each child is centered vertically; Math.Max keeps children taller than the panel at
            // top 0 rather than at a negative offset.
            ch.Arrange(new Rect(x, Math.Max(0, (finalSize.Height - h) / 2), w, h));
            x += w;
        }
        return finalSize;
    }

    /// <summary>명령들을 슬롯에 싣는다. UIElement는 그대로, UIElement 목록은 하나씩, 그 밖의 값은 ContentControl로 감싼다. null이면 명령이 없다.</summary>
    internal void SetContentActions(object? actions)
    {
        // 기존 슬롯을 비우고 떼어 낸다
        foreach (var old in _slots) { old.Child = null; Children.Remove(old); }
        _slots.Clear();
        IEnumerable<UIElement> flat = actions switch
        {
            null => [],
            UIElement el => [el],
            IEnumerable<UIElement> many => many,
            _ => [new ContentControl { Content = actions, Focusable = false, VerticalAlignment = VerticalAlignment.Center }],
        };
        // 새 슬롯은 ⋯ 슬롯 앞에 차례로 넣는다
        int index = Children.IndexOf(_moreSlot);
        foreach (var item in flat)
        {
            // A UIElement can have only one logical parent, so each command is detached from its
            // current one before it goes into a new slot.
            Detach(item);
            var slot = new Border { Child = item, VerticalAlignment = VerticalAlignment.Center };
            _slots.Add(slot);
            Children.Insert(index++, slot);
        }
        InvalidateMeasure();
    }

    // 명령을 이전 부모에서 떼어 낸다
    private static void Detach(UIElement e)
    {
        switch ((e as FrameworkElement)?.Parent)
        {
            case Panel p: p.Children.Remove(e); break;
            case Decorator d: d.Child = null; break;
            case ContentControl c: c.Content = null; break;
        }
    }

    /// <summary>폭과 무관하게 ⋯ 메뉴에 싣는 요소. 있으면 ⋯를 보인다.</summary>
    internal UIElement? ExtraFolded
    {
        get => _extraFolded;
        set { if (ReferenceEquals(_extraFolded, value)) return; _extraFolded = value; InvalidateMeasure(); }
    }

    // 최소 폭: 앱 toolbar 폭, 보이는 명령이 있으면 ⋯ 폭을 더한다
    internal double MinimumWidth
    {
        get
        {
            _appHost.Measure(Inf);
            // With no visible commands nothing can fold, so the ⋯ width is not counted.
            if (!_slots.Any(s => s.Child is { Visibility: not Visibility.Collapsed })) return _appHost.DesiredSize.Width;
            _more.Measure(Inf);
            return _appHost.DesiredSize.Width + _more.DesiredSize.Width;
        }
    }

    /// <summary>보이는 명령이 하나라도 있는지.</summary>
    internal bool HasFoldableContent => _slots.Any(s => s.Child is { Visibility: not Visibility.Collapsed });

    // ⋯ 메뉴에 실을 요소: 접힌 명령, 그다음 사용 가능한 추가 요소
    private IEnumerable<UIElement> MenuItemsSource()
    {
        // Folded commands come first in their slot order, then the extra element, and only while
        // that element is enabled.
        foreach (var el in Folded) yield return el;
        if (_extraFolded is { IsEnabled: true } extra) yield return extra;
    }
    private void OpenMenu()
    {
        var menu = new ContextMenu { PlacementTarget = _more, Placement = PlacementMode.Bottom };
        foreach (var el in MenuItemsSource())
        {
            var mi = new MenuItem { Header = LabelOf(el), IsEnabled = el.IsEnabled };
            // FlowButton은 아이콘 Geometry로 FlowIcon을 조립한다. 그 밖의 요소는 Header만 실린다
            if (el is FlowButton { Icon: { } geome })
            {
                var fi = new FlowIcon { Data = geome };
                fi.SetResourceReference(FlowIcon.SizeProperty, "IconSizeSM");
                mi.Icon = fi;
            }
            var target = el;
            // The element is captured per item so each menu entry invokes its own command.
            mi.Click += (_, _) => Invoke(target);
            menu.Items.Add(mi);
        }
        // With nothing to show, the menu is not opened, and any previously assigned ContextMenu
        // stays as it was.
        if (menu.Items.Count == 0) return;
        _more.ContextMenu = menu;
        menu.IsOpen = true;
    }

    // 메뉴 라벨: Automation Name → 문자열 ToolTip → 문자열 Content → 형식 이름 순
    internal static string LabelOf(UIElement el) =>
        AutomationProperties.GetName(el) is { } name && !string.IsNullOrWhiteSpace(name) ? name
        : el is FrameworkElement { ToolTip: string toolTip } && !string.IsNullOrWhiteSpace(toolTip) ? toolTip
        : el is ContentControl { Content: string text } ? text
        : el.GetType().Name;

    // 자동화 Peer로 호출한다: Invoke → Toggle → Click 이벤트 순
    internal static void Invoke(UIElement el)
    {
        if (!el.IsEnabled) return;
        var peer = UIElementAutomationPeer.CreatePeerForElement(el);
        // The peer pattern goes through the control's own click or toggle logic, so commands and
        // bindings behave as for a real click; a raw Click event is only the last resort.
        if (peer?.GetPattern(PatternInterface.Invoke) is IInvokeProvider inv) { inv.Invoke(); return; }
        if (peer?.GetPattern(PatternInterface.Toggle) is IToggleProvider tog) { tog.Toggle(); return; }
        el.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, el));
    }

    private static readonly Size Inf = new(double.PositiveInfinity, double.PositiveInfinity);
}

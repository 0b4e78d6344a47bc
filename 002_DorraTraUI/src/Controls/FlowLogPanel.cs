/*
 * A templated WPF control that lists log entries from a bound collection, filters them through the
 * collection's default view by minimum level, category and search text, and keeps the list tailing
 * new entries while AutoScroll is on. OnApplyTemplate looks up the named template parts, assigns
 * the ItemsSource and wires the button, scroll and input handlers. Changes to the Entries
 * collection are batched into one background dispatcher pass that reapplies the filter, updates
 * emptiness and scrolls. User scroll input opens a short intent window, which OnListScrollChanged
 * reads to decide when to stop or resume following. A separate LiveEntries collection feeds a tail
 * list whose cancel buttons reach each live item, while export, copy and clear share one line
 * format and can also sit in a dock title bar.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Logging;
using DorraTra.Core.Time;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// 로그 항목 목록 패널 — 카테고리·검색·최소 레벨 필터, 자동 스크롤(팔로우),
/// 내보내기·비우기, 도크 임베드를 지원하는 범용 컨트롤.
/// </summary>
[TemplatePart(Name = "PART_List", Type = typeof(ListBox))]
[TemplatePart(Name = "PART_LiveList", Type = typeof(ItemsControl))]
[TemplatePart(Name = "PART_FilterRoot", Type = typeof(Selector))]
[TemplatePart(Name = "PART_FollowButton", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_JumpLatestButton", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_ExportButton", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_ClearButton", Type = typeof(ButtonBase))]
public class FlowLogPanel : System.Windows.Controls.Control, IFlowDockContent
{
    /// <summary>
    /// Follow toggle and its icon, both taken from the template. UpdateFollowVisual skips whichever
    /// one is null, so a template may leave either out.
    /// </summary>
    private ButtonBase? _followButton;
    private FlowIcon? _followIcon;
    // 명시 스크롤 의도(휠/키/스크롤바 드래그)의 유지 시각(600ms 창).
    private long _userScrollIntentUntil;
    // None=0, Up<0, Down>0 — 스크롤바 조작은 알 수 없음(0).
    private int _userScrollDirection;
    /// <summary>
    /// Button that turns following back on and jumps to the newest entry. It is rewired in
    /// OnApplyTemplate like the other buttons.
    /// </summary>
    private ButtonBase? _jumpLatestButton;
    /// <summary>
    /// Restarted on every SearchQuery change, so the filter runs once, 250 ms after the last
    /// keystroke, instead of once per character.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;

    /// <summary>
    /// Points the default style key at this type, so the theme style for FlowLogPanel supplies the
    /// template and its PART_ elements.
    /// </summary>
    static FlowLogPanel()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowLogPanel),
            new FrameworkPropertyMetadata(typeof(FlowLogPanel)));
    }

    public FlowLogPanel()
    {
        // The view wraps a List<string> that RebuildAutoCategories later casts back and edits in
        // place, so the source collection must stay a List<string>. It starts with only the "all"
        // label.
        CategoriesView = new ListCollectionView(new List<string> { AllCategoryLabel });
        // Input priority lets the tick run soon after typing pauses. Interval is the debounce
        // length used by OnSearchQueryChanged.
        _searchDebounce = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _searchDebounce.Tick += OnSearchDebounceTick;
        // On unload, a search still waiting in the debounce is applied at once (see OnUnloaded).
        Unloaded += OnUnloaded;
        // 숨었다가 다시 보이면 라이브 테일로.
        IsVisibleChanged += (_, e) =>
        {
            // Posted at Loaded priority so the scroll runs after layout has measured the list
            // again. Scrolling straight away would use the stale ScrollableHeight from while the
            // panel was hidden.
            if (e.NewValue is true && AutoScroll)
            {
                Dispatcher.BeginInvoke(() => ScrollToEnd(), DispatcherPriority.Loaded);
            }
        };
    }

    // ──────────────────────────────────────────────
    // 스크롤 팔로우 — 명시적 사용자 스크롤 의도 + 본문 변화
    // ──────────────────────────────────────────────

    private void MarkUserScrollIntent(int direction = 0)
    {
        // Scroll events that arrive before this tick count are treated as user-driven by
        // OnListScrollChanged. Each new mark overwrites both the deadline and the direction.
        _userScrollIntentUntil = Environment.TickCount64 + 600;
        _userScrollDirection = direction;
    }

    private void OnListPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // A positive wheel Delta scrolls up, so it maps to -1. Scrolling up stops following at
        // once. Scrolling down only marks intent, so OnListScrollChanged can resume following when
        // the bottom is reached.
        MarkUserScrollIntent(e.Delta > 0 ? -1 : 1);
        if (e.Delta > 0 && AutoScroll)
        {
            SetCurrentValue(AutoScrollProperty, false);
        }
    }

    private void OnListPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Up, PageUp and Home count as upward intent, and Down, PageDown and End as downward.
        // Other keys leave the intent window alone.
        if (e.Key is Key.Up or Key.PageUp or Key.Home)
        {
            MarkUserScrollIntent(-1);
        }
        else if (e.Key is Key.Down or Key.PageDown or Key.End)
        {
            MarkUserScrollIntent(1);
        }
    }

    private void OnListPreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // 의도 불명확 — 해제하지 않고 다음 본문 트리거에서 재확인.
        if (e.OriginalSource is DependencyObject d && FindAncestor<ScrollBar>(d) != null)
        {
            // A press on a scroll bar gives no direction, so intent is marked as 0. That still
            // lets the scroll-changed logic pause following without ruling out a later resume.
            MarkUserScrollIntent(0);
        }
    }

    private void OnListPreviewMouseMove(object? sender, MouseEventArgs e)
    {
        // Pressing the left button while moving over a scroll bar means the thumb is being
        // dragged. Each move renews the 600 ms window, so it stays open for the whole drag.
        if (e.LeftButton == MouseButtonState.Pressed &&
            e.OriginalSource is DependencyObject d && FindAncestor<ScrollBar>(d) != null)
        {
            MarkUserScrollIntent(0);
        }
    }

    /// <summary>
    /// Checks d itself first, then walks upward. Visual and Visual3D nodes use visual parents;
    /// other nodes, such as content elements inside text, use logical parents. Returns null when
    /// the chain ends without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T match) return match;
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>팔로우 버튼의 아이콘 색과 툴팁을 <see cref="AutoScroll"/> 상태에 맞춘다.</summary>
    private void UpdateFollowVisual()
    {
        // A resource reference, rather than a fixed brush, keeps the icon color in step with theme
        // resource changes.
        if (_followIcon != null)
            _followIcon.SetResourceReference(FlowIcon.StrokeProperty,
                AutoScroll ? "AccentTextBrush" : "TextTertiaryBrush");
        if (_followButton != null)
            _followButton.ToolTip = AutoScroll
                ? DorraTra.UI.Resources.Strings.LogPanel_FollowOn
                : DorraTra.UI.Resources.Strings.LogPanel_FollowOff;
    }

    private void OnFollowClicked(object sender, RoutedEventArgs e)
    {
        // Turning following on also jumps to the end, so the list does not wait for the next entry
        // to catch up.
        SetCurrentValue(AutoScrollProperty, !AutoScroll);
        if (AutoScroll)
        {
            ScrollToEnd();
        }
    }

    private void OnJumpLatestClicked(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not bubble further through the template.
        SetCurrentValue(AutoScrollProperty, true);
        ScrollToEnd();
        e.Handled = true;
    }

    /// <summary>
    /// 본문 스크롤 변화로 AutoScroll을 유지한다:
    /// 사용자가 끝에 있으면 팔로우를 다시 켜고, 의도된 아래쪽 스크롤 중 범위가 자라면 끝까지 따라가며,
    /// 내용 변화 없는 명시적 사용자 스크롤에서만 멈춘다.
    /// </summary>
    private void OnListScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // ScrollChanged bubbles, so any nested ScrollViewer inside the list raises it too. Only
        // the list's own viewer, checked below, drives following.
        if (e.OriginalSource is not ScrollViewer sv)
        {
            return;
        }

        // Events caused only by horizontal or extent changes without a vertical offset move cannot
        // change the following state.
        if (e.VerticalChange == 0)
        {
            return; // 수직 변화가 없으면 본문 추적 신호가 아님
        }

        if (_list == null || !ReferenceEquals(sv, FindScrollViewer(_list)))
        {
            return;
        }

        // True only within 600 ms of the last wheel, key or scroll-bar input.
        var intentional = Environment.TickCount64 < _userScrollIntentUntil;
        var contentChange = e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0;
        // CanContentScroll 리스트는 아이템 단위(1), 아니면 픽셀 단위(32).
        var eps = sv.CanContentScroll ? 1.0 : 32.0;
        // Example: with item scrolling, ScrollableHeight 100 and VerticalOffset 99, 99 >= 100 - 1
        // holds, so the list counts as at the bottom.
        var atBottom = sv.VerticalOffset >= sv.ScrollableHeight - eps;
        // 의도된 아래쪽 스크롤 중 범위가 자란 경우(청크 도착) — 이전 스크롤 범위의 끝 기준으로 판정.
        var oldScrollable = sv.ScrollableHeight - e.ExtentHeightChange + e.ViewportHeightChange;
        var extendedContent = contentChange
            && intentional
            && _userScrollDirection >= 0
            && e.VerticalChange > 0
            && sv.VerticalOffset >= oldScrollable - eps;
        // Resuming is considered only at the bottom or when a user scroll went past the previous
        // end while content grew.
        if (atBottom || extendedContent)
        {
            // 위쪽 명시 스크롤에서 온 마지막은 다시 팔로우하지 않는다.
            if (!AutoScroll
                && (!intentional || _userScrollDirection >= 0)
                && (!contentChange || (intentional && e.VerticalChange > 0)))
            {
                // Resumes only if following is off, the last user input was not upward, and either
                // the content did not change or the user was scrolling down as it grew. Entries
                // arriving while the user sits scrolled up leave following off.
                SetCurrentValue(AutoScrollProperty, true);
                // Reached through extendedContent but not yet at the true bottom, so the scroll is
                // finished to the new end.
                if (!atBottom)
                {
                    sv.ScrollToEnd();
                }
            }
        }
        else if (!contentChange && AutoScroll && intentional)
        {
            // Stops only for a user-driven move away from the bottom with no extent or viewport
            // change. Offset shifts from content growth or resizing leave following on.
            SetCurrentValue(AutoScrollProperty, false);
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Flushes a search still waiting in the debounce, so the filter and VisibleCount match
        // SearchQuery, and stops the timer.
        if (_searchDebounce.IsEnabled)
        {
            _searchDebounce.Stop();
            ApplyFilter();
        }
    }

    private void OnSearchDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so each debounce round fires once. OnSearchQueryChanged restarts it on the
        // next edit.
        _searchDebounce.Stop();
        ApplyFilter();
    }

    /// <summary>
    /// Accepts any IEnumerable. Live updates are tracked only when the value also implements
    /// INotifyCollectionChanged; otherwise the list refreshes only when the property is set again.
    /// </summary>
    public static readonly DependencyProperty EntriesProperty =
        DependencyProperty.Register(
            nameof(Entries), typeof(IEnumerable), typeof(FlowLogPanel),
            new PropertyMetadata(null, OnEntriesChanged));

    public IEnumerable? Entries
    {
        get => (IEnumerable?)GetValue(EntriesProperty);
        set => SetValue(EntriesProperty, value);
    }

    /// <summary>
    /// 진행 중인 호출(<see cref="FlowLogLiveEntry"/>) — 본문(<see cref="Entries"/>) 아래
    /// 항상 보이는 테일로 그려진다. 비면 테일이 접혀 본문과 똑같이 보인다.
    /// </summary>
    public static readonly DependencyProperty LiveEntriesProperty =
        DependencyProperty.Register(
            nameof(LiveEntries), typeof(IEnumerable), typeof(FlowLogPanel),
            new PropertyMetadata(null, OnLiveEntriesChanged));

    public IEnumerable? LiveEntries
    {
        get => (IEnumerable?)GetValue(LiveEntriesProperty);
        set => SetValue(LiveEntriesProperty, value);
    }

    /// <summary>
    /// Read-only to callers. It is written only by UpdateHasLiveEntries, which the template can use
    /// to collapse the live tail.
    /// </summary>
    private static readonly DependencyPropertyKey HasLiveEntriesPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(HasLiveEntries), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty HasLiveEntriesProperty =
        HasLiveEntriesPropertyKey.DependencyProperty;

    public bool HasLiveEntries
    {
        get => (bool)GetValue(HasLiveEntriesProperty);
        private set => SetValue(HasLiveEntriesPropertyKey, value);
    }

    /// <summary>
    /// Two-way by default, so a bound selector writes the chosen category back. Each change
    /// reapplies the filter at once, without the search debounce.
    /// </summary>
    public static readonly DependencyProperty FilterCategoryProperty =
        DependencyProperty.Register(
            nameof(FilterCategory), typeof(string), typeof(FlowLogPanel),
            new FrameworkPropertyMetadata(AllCategoryLabel,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnFilterChanged));

    public string FilterCategory
    {
        get => (string)GetValue(FilterCategoryProperty);
        set => SetValue(FilterCategoryProperty, value);
    }

    /// <summary>
    /// When set, the category list comes from this value. When null, categories are collected from
    /// the entries themselves and refreshed on collection changes.
    /// </summary>
    public static readonly DependencyProperty CategoriesProperty =
        DependencyProperty.Register(
            nameof(Categories), typeof(IEnumerable<string>), typeof(FlowLogPanel),
            new PropertyMetadata(null, OnCategoriesChanged));

    public IEnumerable<string>? Categories
    {
        get => (IEnumerable<string>?)GetValue(CategoriesProperty);
        set => SetValue(CategoriesProperty, value);
    }

    /// <summary>
    /// Fixed instance created in the constructor. Its contents are replaced in place by
    /// RebuildAutoCategories, so bindings to it never need to be swapped.
    /// </summary>
    public ListCollectionView CategoriesView { get; }

    /// <summary>
    /// 콤보 "전체" 엔트리 텍스트 — 이 값이면 카테고리 필터를 적용하지 않는다.
    /// </summary>
    public static readonly string AllCategoryLabel = DorraTra.UI.Resources.Strings.LogPanel_AllCategory;

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(FlowLogPanel),
            new PropertyMetadata(DorraTra.UI.Resources.Strings.LogPanel_Title));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public static readonly DependencyProperty StatusTextProperty =
        DependencyProperty.Register(
            nameof(StatusText), typeof(string), typeof(FlowLogPanel),
            new PropertyMetadata(DorraTra.UI.Resources.Strings.LogPanel_StatusLive));

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        set => SetValue(StatusTextProperty, value);
    }

    /// <summary>
    /// Besides showing the bar, this is one of the conditions ApplyFilterRowLayout needs before it
    /// stacks the search box.
    /// </summary>
    public static readonly DependencyProperty ShowFilterBarProperty =
        DependencyProperty.Register(
            nameof(ShowFilterBar), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowFilterBar
    {
        get => (bool)GetValue(ShowFilterBarProperty);
        set => SetValue(ShowFilterBarProperty, value);
    }

    public static readonly DependencyProperty ShowHeaderProperty =
        DependencyProperty.Register(
            nameof(ShowHeader), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowHeader
    {
        get => (bool)GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    public static readonly DependencyProperty ShowFooterProperty =
        DependencyProperty.Register(
            nameof(ShowFooter), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowFooter
    {
        get => (bool)GetValue(ShowFooterProperty);
        set => SetValue(ShowFooterProperty, value);
    }

    /// <summary>
    /// 본문 검색 입력란 표시 여부.
    /// </summary>
    public static readonly DependencyProperty ShowSearchProperty =
        DependencyProperty.Register(
            nameof(ShowSearch), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowSearch
    {
        get => (bool)GetValue(ShowSearchProperty);
        set => SetValue(ShowSearchProperty, value);
    }

    /// <summary>
    /// Found by name rather than as declared template parts. _filterRowStacked holds the current
    /// layout, so ApplyFilterRowLayout only touches the grid on a change.
    /// </summary>
    private Grid? _filterRowGrid;
    private FrameworkElement? _filterSearchBox;
    private bool _filterRowStacked;

    /// <summary>필터 행 2행 전환 폭 임계값.</summary>
    internal const double FilterRowStackWidth = 260d;

    private void OnFilterRowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            // Height-only changes cannot cross the width threshold, so they are ignored.
            ApplyFilterRowLayout(e.NewSize.Width);
        }
    }

    private void ApplyFilterRowLayout(double width)
    {
        // The layout moves the search box in and out of column 2, so a grid with fewer than three
        // columns is left as the template built it.
        if (_filterRowGrid is null || _filterSearchBox is null ||
            _filterRowGrid.ColumnDefinitions.Count < 3)
        {
            return;
        }

        // 좁고 선행 콘텐츠가 있으며 필터바·검색이 보일 때만 2행.
        var stack = width is > 0 and < FilterRowStackWidth
                    && FilterBarLeading != null && ShowFilterBar && ShowSearch;
        // No change when the computed layout matches the current one. This avoids rewriting grid
        // settings on every resize.
        if (stack == _filterRowStacked)
        {
            return;
        }

        _filterRowStacked = stack;
        // Column 2 is the search column in both layouts. Example: at width 200 with leading
        // content, the search box moves to row 1 across columns 0–1; at width 300, it returns to
        // column 2 of row 0.
        var column = _filterRowGrid.ColumnDefinitions[2];
        if (stack)
        {
            column.MinWidth = 0;
            column.Width = new GridLength(0);
            Grid.SetRow(_filterSearchBox, 1);
            Grid.SetColumn(_filterSearchBox, 0);
            Grid.SetColumnSpan(_filterSearchBox, 2);
            _filterSearchBox.SetResourceReference(MarginProperty, "GapTopSM");
        }
        else
        {
            // Writes back a fixed 68 minimum and 1.4-star width for the search column, and swaps
            // the top gap for a left gap.
            column.MinWidth = 68;
            column.Width = new GridLength(1.4, GridUnitType.Star);
            Grid.SetRow(_filterSearchBox, 0);
            Grid.SetColumn(_filterSearchBox, 2);
            Grid.SetColumnSpan(_filterSearchBox, 1);
            _filterSearchBox.SetResourceReference(MarginProperty, "GapLeftSM");
        }
    }

    /// <summary>
    /// 필터 행 2행 전환 상태 — 그리드 폭이 임계값 미만이고 선행 콘텐츠가 있으며 검색이
    /// 표시 중일 때 참.
    /// </summary>
    internal bool IsFilterRowStacked => _filterRowStacked;

    /// <summary>
    /// Free content placed at the start of the filter row. Being non-null is one of the conditions
    /// for stacking the row.
    /// </summary>
    public static readonly DependencyProperty FilterBarLeadingProperty =
        DependencyProperty.Register(
            nameof(FilterBarLeading), typeof(object), typeof(FlowLogPanel),
            new PropertyMetadata());

    public object? FilterBarLeading
    {
        get => GetValue(FilterBarLeadingProperty);
        set => SetValue(FilterBarLeadingProperty, value);
    }

    /// <summary>
    /// Two-way by default. Changes restart the debounce timer instead of filtering immediately.
    /// </summary>
    public static readonly DependencyProperty SearchQueryProperty =
        DependencyProperty.Register(
            nameof(SearchQuery), typeof(string), typeof(FlowLogPanel),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSearchQueryChanged));

    public string SearchQuery
    {
        get => (string)GetValue(SearchQueryProperty);
        set => SetValue(SearchQueryProperty, value);
    }

    public static readonly DependencyProperty SearchPlaceholderProperty =
        DependencyProperty.Register(
            nameof(SearchPlaceholder), typeof(string), typeof(FlowLogPanel),
            new PropertyMetadata(DorraTra.UI.Resources.Strings.LogPanel_SearchPlaceholder));

    public string SearchPlaceholder
    {
        get => (string)GetValue(SearchPlaceholderProperty);
        set => SetValue(SearchPlaceholderProperty, value);
    }

    public static readonly DependencyProperty ShowExportProperty =
        DependencyProperty.Register(
            nameof(ShowExport), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowExport
    {
        get => (bool)GetValue(ShowExportProperty);
        set => SetValue(ShowExportProperty, value);
    }

    public static readonly DependencyProperty ShowClearProperty =
        DependencyProperty.Register(
            nameof(ShowClear), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowClear
    {
        get => (bool)GetValue(ShowClearProperty);
        set => SetValue(ShowClearProperty, value);
    }

    /// <summary>
    /// Each change repaints the follow button. Internal changes go through SetCurrentValue so that
    /// any binding on this property stays in place.
    /// </summary>
    public static readonly DependencyProperty AutoScrollProperty =
        DependencyProperty.Register(
            nameof(AutoScroll), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true, (d, _) => (d as FlowLogPanel)?.UpdateFollowVisual()));

    public bool AutoScroll
    {
        get => (bool)GetValue(AutoScrollProperty);
        set => SetValue(AutoScrollProperty, value);
    }

    public static readonly DependencyProperty ShowTimestampProperty =
        DependencyProperty.Register(
            nameof(ShowTimestamp), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowTimestamp
    {
        get => (bool)GetValue(ShowTimestampProperty);
        set => SetValue(ShowTimestampProperty, value);
    }

    public static readonly DependencyProperty ShowCategoryProperty =
        DependencyProperty.Register(
            nameof(ShowCategory), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowCategory
    {
        get => (bool)GetValue(ShowCategoryProperty);
        set => SetValue(ShowCategoryProperty, value);
    }

    public static readonly DependencyProperty ShowLevelIndicatorProperty =
        DependencyProperty.Register(
            nameof(ShowLevelIndicator), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public bool ShowLevelIndicator
    {
        get => (bool)GetValue(ShowLevelIndicatorProperty);
        set => SetValue(ShowLevelIndicatorProperty, value);
    }

    /// <summary>
    /// Entries with a Level below this value are hidden. At Debug, no level check is applied at all
    /// (see ApplyFilter).
    /// </summary>
    public static readonly DependencyProperty MinLevelProperty =
        DependencyProperty.Register(
            nameof(MinLevel), typeof(FlowLogLevel), typeof(FlowLogPanel),
            new PropertyMetadata(FlowLogLevel.Info, OnMinLevelChanged));

    /// <summary>최소 표시 레벨 — 기본 Info, 상세(<see cref="FlowLogLevel.Debug"/>)는 우클릭 메뉴 토글로 전환.</summary>
    public FlowLogLevel MinLevel
    {
        get => (FlowLogLevel)GetValue(MinLevelProperty);
        set => SetValue(MinLevelProperty, value);
    }

    private static void OnMinLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowLogPanel panel)
        {
            return;
        }

        // The filter runs first. The check mark is then synced on the toggle item kept from the
        // most recent context-menu build, if one has been built.
        panel.ApplyFilter();
        if (panel._verboseMenuItem is not null)
        {
            // Any level at or below Debug counts as showing detail.
            panel._verboseMenuItem.IsChecked = panel.MinLevel <= FlowLogLevel.Debug;
        }
    }

    /// <summary>
    /// Each change reruns SyncInnerEmptyText, so the inner list's own empty message does not show
    /// alongside this one.
    /// </summary>
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(
            nameof(EmptyText), typeof(string), typeof(FlowLogPanel),
            new PropertyMetadata(string.Empty, (d, _) => (d as FlowLogPanel)?.SyncInnerEmptyText()));

    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    /// <summary>
    /// Tracks whether Entries yields any item at all, regardless of the filter. A fully
    /// filtered-out list is not empty here; VisibleCount is 0 instead.
    /// </summary>
    private static readonly DependencyPropertyKey IsEmptyPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsEmpty), typeof(bool), typeof(FlowLogPanel),
            new PropertyMetadata(true));

    public static readonly DependencyProperty IsEmptyProperty =
        IsEmptyPropertyKey.DependencyProperty;

    public bool IsEmpty
    {
        get => (bool)GetValue(IsEmptyProperty);
        private set => SetValue(IsEmptyPropertyKey, value);
    }

    /// <summary>
    /// Number of items left after filtering. It is recomputed by ApplyFilter and bound to the
    /// dock's collapsed count.
    /// </summary>
    private static readonly DependencyPropertyKey VisibleCountPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(VisibleCount), typeof(int), typeof(FlowLogPanel),
            new PropertyMetadata(0));

    public static readonly DependencyProperty VisibleCountProperty =
        VisibleCountPropertyKey.DependencyProperty;

    public int VisibleCount
    {
        get => (int)GetValue(VisibleCountProperty);
        private set => SetValue(VisibleCountPropertyKey, value);
    }

    /// <summary>
    /// 내보내기 버튼 클릭 — 인자는 필터·검색을 통과한 가시 항목 스냅샷.
    /// 핸들러가 없으면 컨트롤이 직접 파일 선택까지 처리하고 결과 토스트를 표시한다.
    /// </summary>
    public event EventHandler<IReadOnlyList<FlowLogEntry>>? ExportRequested;

    /// <summary>
    /// The control clears nothing itself. The clear button, the dock clear button and the menu item
    /// only raise this event, and the menu offers Clear only while a handler is attached.
    /// </summary>
    public event EventHandler? ClearRequested;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The old grid is unhooked before it is replaced. A reapplied template would otherwise
        // leave a SizeChanged handler on a detached grid.
        if (_filterRowGrid is not null)
            _filterRowGrid.SizeChanged -= OnFilterRowSizeChanged;
        _filterRowGrid = GetTemplateChild("FilterRowGrid") as Grid;
        _filterSearchBox = GetTemplateChild("FilterSearchBox") as FrameworkElement;
        if (_filterRowGrid is not null)
            _filterRowGrid.SizeChanged += OnFilterRowSizeChanged;

        // ItemsSource must be assigned before ApplyFilter, because the filter is installed on the
        // default view of _list.ItemsSource.
        _list = GetTemplateChild("PART_List") as ListBox;
        if (_list != null)
        {
            ApplyListItemsSource();
            EnsureVerboseContextMenu();
            ApplyFilter();
            UpdateIsEmpty();
            // AutoScroll이면 새로 그려진 패널은 테일에서 시작한다.
            if (AutoScroll)
            {
                // Posted at Loaded priority so the scroll runs once the new template has been laid
                // out.
                Dispatcher.BeginInvoke(() => ScrollToEnd(), DispatcherPriority.Loaded);
            }
        }

        // One handler on the live ItemsControl catches Click events bubbling from the cancel
        // button of any row, including rows created later.
        _liveList?.RemoveHandler(ButtonBase.ClickEvent,
            (RoutedEventHandler)OnLiveCancelClicked);
        _liveList = GetTemplateChild("PART_LiveList") as ItemsControl;
        _liveList?.AddHandler(ButtonBase.ClickEvent,
            (RoutedEventHandler)OnLiveCancelClicked);

        // Old buttons are unhooked here. The new ones are looked up and hooked near the end of
        // this method.
        if (_exportButton != null)
        {
            _exportButton.Click -= OnExportClicked;
        }
        if (_clearButton != null)
        {
            _clearButton.Click -= OnClearClicked;
        }
        if (_followButton != null) _followButton.Click -= OnFollowClicked;
        _followButton = GetTemplateChild("PART_FollowButton") as ButtonBase;
        _followIcon = GetTemplateChild("PART_FollowIcon") as FlowIcon;
        if (_followButton != null) _followButton.Click += OnFollowClicked;
        if (_jumpLatestButton != null)
        {
            _jumpLatestButton.Click -= OnJumpLatestClicked;
        }
        _jumpLatestButton = GetTemplateChild("PART_JumpLatestButton") as ButtonBase;
        if (_jumpLatestButton != null)
        {
            _jumpLatestButton.Click += OnJumpLatestClicked;
        }
        // Syncs the new follow button with the current AutoScroll value.
        UpdateFollowVisual();
        if (_list != null)
        {
            // Each handler is removed before it is added, so applying the template again on the
            // same list does not subscribe twice.
            _list.RemoveHandler(ScrollViewer.ScrollChangedEvent,
                (ScrollChangedEventHandler)OnListScrollChanged);
            _list.AddHandler(ScrollViewer.ScrollChangedEvent,
                (ScrollChangedEventHandler)OnListScrollChanged);
            _list.PreviewMouseWheel -= OnListPreviewMouseWheel;
            _list.PreviewMouseWheel += OnListPreviewMouseWheel;
            _list.PreviewKeyDown -= OnListPreviewKeyDown;
            _list.PreviewKeyDown += OnListPreviewKeyDown;
            _list.PreviewMouseDown -= OnListPreviewMouseDown;
            _list.PreviewMouseDown += OnListPreviewMouseDown;
            _list.PreviewMouseMove -= OnListPreviewMouseMove;
            _list.PreviewMouseMove += OnListPreviewMouseMove;
        }

        _exportButton = GetTemplateChild("PART_ExportButton") as ButtonBase;
        _clearButton = GetTemplateChild("PART_ClearButton") as ButtonBase;

        if (_exportButton != null)
        {
            _exportButton.Click += OnExportClicked;
        }
        if (_clearButton != null)
        {
            _clearButton.Click += OnClearClicked;
        }
    }

    /// <summary>
    /// 우클릭 메뉴 확장 훅 — 메뉴 빌더와 대상·선택 항목을 넘겨 메뉴 항목을 덧붙이게 한다.
    /// </summary>
    public event EventHandler<FlowLogContextMenuEventArgs>? ContextMenuBuilding;

    /// <summary>
    /// Runs once per ListBox instance. Without the _menuAttachedList guard, reapplying the template
    /// would add another copy command binding and another menu attachment.
    /// </summary>
    private void EnsureVerboseContextMenu()
    {
        if (_list == null || ReferenceEquals(_menuAttachedList, _list))
        {
            return;
        }

        _menuAttachedList = _list;
        var copyTargets = _list;
        if (copyTargets.SelectionMode == SelectionMode.Single)
        {
            // Single selection is widened to Extended so that several lines can be selected and
            // copied. Multiple selection is left as it is.
            copyTargets.SelectionMode = SelectionMode.Extended;
        }

        // Ctrl+C copies full formatted lines. CanExecute is false while nothing is selected, which
        // disables the command.
        copyTargets.CommandBindings.Add(new CommandBinding(
            ApplicationCommands.Copy,
            (_, e) =>
            {
                CopySelectedLines(copyTargets, messageOnly: false);
                e.Handled = true;
            },
            (_, e) =>
            {
                e.CanExecute = copyTargets.SelectedItems.Count > 0;
                e.Handled = true;
            }));

        // The builder callback reads the selection and visible count at the time it runs.
        // Entry-specific copy items are added only when item is a FlowLogEntry; the list-wide
        // items follow.
        FlowContextMenuService.Attach(_list, (b, item) =>
        {
            var hasEntry = item is FlowLogEntry;
            var any = copyTargets.SelectedItems.Count > 0;
            if (hasEntry)
            {
                b.Item(FlowMenuGroup.Edit, DorraTra.UI.Resources.Strings.Copy,
                    () => CopySelectedLines(copyTargets, messageOnly: false),
                    "Ctrl+C", FlowCommandIcons.Copy, any,
                    DorraTra.UI.Resources.Strings.LogPanel_NothingSelected);
                b.Item(FlowMenuGroup.Edit, DorraTra.UI.Resources.Strings.LogPanel_CopyMessage,
                    () => CopySelectedLines(copyTargets, messageOnly: true),
                    enabled: any,
                    disabledReason: DorraTra.UI.Resources.Strings.LogPanel_NothingSelected);
            }

            // Items reflects the filtered view, so these actions are disabled when the filter
            // hides everything.
            var anyVisible = copyTargets.Items.Count > 0;
            b.Item(FlowMenuGroup.List, DorraTra.UI.Resources.Strings.SelectAll,
                () => copyTargets.SelectAll(), "Ctrl+A", enabled: anyVisible);
            b.Item(FlowMenuGroup.List, DorraTra.UI.Resources.Strings.LogPanel_CopyAllVisible,
              () => CopyAllVisible(copyTargets), enabled: anyVisible);
            // 상세 표시 토글 — MinLevel을 Info↔Debug로 전환.
            b.Toggle(FlowMenuGroup.List, DorraTra.UI.Resources.Strings.LogPanel_ShowVerbose,
                MinLevel <= FlowLogLevel.Debug,
                v => SetCurrentValue(MinLevelProperty,
                    v ? FlowLogLevel.Debug : FlowLogLevel.Info));
            // Keeps the toggle from the latest build so OnMinLevelChanged can update its check
            // mark when MinLevel changes elsewhere.
            _verboseMenuItem = b.Last;
            if (ShowExport)
            {
                b.Item(FlowMenuGroup.List, DorraTra.UI.Resources.Strings.LogPanel_ExportMenu,
                    () => OnExportClicked(this, new RoutedEventArgs()),
                    icon: FlowCommandIcons.Export, enabled: anyVisible);
            }

            // External items are added after the built-in ones and before the destructive clear
            // item. The event gets the entry under the menu and a copy of the selected entries.
            ContextMenuBuilding?.Invoke(this, new FlowLogContextMenuEventArgs(
                    b, item as FlowLogEntry,
                    copyTargets.SelectedItems.OfType<FlowLogEntry>().ToList()));

            // Clear is offered only when something will handle it, since the control does not
            // remove entries itself.
            if (ShowClear && ClearRequested != null)
            {
                b.Danger(DorraTra.UI.Resources.Strings.LogPanel_Clear,
                    () => ClearRequested?.Invoke(this, EventArgs.Empty), enabled: anyVisible);
            }
        });
    }

    private static void CopySelectedLines(ListBox list, bool messageOnly)
    {
        // Walks Items in display order and keeps the selected ones, so copied lines follow list
        // order rather than the order of clicks. The HashSet makes each check constant time.
        var selected = new HashSet<object>(list.SelectedItems.Cast<object>());
        var lines = list.Items.Cast<object>()
            .Where(selected.Contains)
            .OfType<FlowLogEntry>()
            .Select(e => messageOnly ? e.Message : FormatExportLine(e));
        FlowClipboard.TrySetText(string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Copies every entry that passes the current filter, in view order, using the same line format
    /// as file export.
    /// </summary>
    private static void CopyAllVisible(ListBox list)
    {
        var lines = list.Items.Cast<object>()
            .OfType<FlowLogEntry>()
            .Select(FormatExportLine);
        FlowClipboard.TrySetText(string.Join(Environment.NewLine, lines));
    }

    private static void OnEntriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowLogPanel panel)
        {
            return;
        }

        // The old collection is unhooked before the new one is hooked. Otherwise a replaced
        // collection would keep triggering refreshes.
        if (panel._hookedEntries != null)
        {
            panel._hookedEntries.CollectionChanged -= panel.OnEntriesCollectionChanged;
        }

        panel._hookedEntries = e.NewValue as INotifyCollectionChanged;
        if (panel._hookedEntries != null)
        {
            panel._hookedEntries.CollectionChanged += panel.OnEntriesCollectionChanged;
        }

        // The order matters: the list needs its new source before categories, the filter and
        // emptiness can be computed from it.
        panel.ApplyListItemsSource();
        panel.RebuildAutoCategories();
        panel.ApplyFilter();
        panel.UpdateIsEmpty();
    }

    private static void OnLiveEntriesChanged(
        DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowLogPanel panel)
        {
            return;
        }

        if (panel._hookedLiveEntries != null)
        {
            panel._hookedLiveEntries.CollectionChanged -= panel.OnLiveEntriesCollectionChanged;
        }

        // Only INotifyCollectionChanged sources update the tail flag on later changes; others are
        // checked once here.
        panel._hookedLiveEntries = e.NewValue as INotifyCollectionChanged;
        if (panel._hookedLiveEntries != null)
        {
            panel._hookedLiveEntries.CollectionChanged += panel.OnLiveEntriesCollectionChanged;
        }

        panel.UpdateHasLiveEntries();
    }

    private void OnLiveEntriesCollectionChanged(
        object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateHasLiveEntries();
    }

    private void UpdateHasLiveEntries()
    {
        // LINQ Any 없이 첫 항목 유무만 확인한다.
        if (LiveEntries is null)
        {
            HasLiveEntries = false;
            return;
        }

        var enumerator = LiveEntries.GetEnumerator();
        try
        {
            // True when the first MoveNext succeeds. The enumerator is disposed in finally whether
            // or not it is IDisposable.
            HasLiveEntries = enumerator.MoveNext();
        }
        finally
        {
            (enumerator as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// 라이브 테일 행의 취소 버튼 — 항목에 취소를 요청하고 클릭을 처리됨으로 표시한다.
    /// </summary>
    private void OnLiveCancelClicked(object sender, RoutedEventArgs e)
    {
        // Acts only when the clicked element's DataContext is a live entry. Other clicks inside
        // the tail pass through untouched.
        if (e.OriginalSource is FrameworkElement { DataContext: FlowLogLiveEntry live })
        {
            live.RequestCancel();
            e.Handled = true;
        }
    }

    private void UpdateIsEmpty()
    {
        if (Entries is null)
        {
            IsEmpty = true;
        }
        else
        {
            var enumerator = Entries.GetEnumerator();
            try
            {
                // Same first-item test as UpdateHasLiveEntries. It ignores the filter because it
                // enumerates Entries directly, not the view.
                IsEmpty = !enumerator.MoveNext();
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
        }

        SyncInnerEmptyText();
    }

    /// <summary>
    /// 바깥 <see cref="EmptyText"/>가 있으면 비었을 때 내부 리스트의 빈 텍스트 오버레이를 끄고,
    /// 그 밖에는 내부 리스트의 값을 원복한다.
    /// </summary>
    private void SyncInnerEmptyText()
    {
        // Only a FlowListBox has the inner empty-text property. Other ListBox templates are left
        // alone.
        if (_list is not FlowListBox flowList)
        {
            return;
        }

        // When the outer EmptyText is set and there is nothing to show, the inner text is blanked
        // so only one empty message appears. ClearValue hands the inner property back to its
        // default or style.
        if (IsEmpty && !string.IsNullOrEmpty(EmptyText))
        {
            flowList.SetCurrentValue(FlowListBox.EmptyTextProperty, string.Empty);
        }
        else
        {
            flowList.ClearValue(FlowListBox.EmptyTextProperty);
        }
    }

    private void ApplyListItemsSource()
    {
        if (_list == null)
        {
            return;
        }

        // A null Entries clears the list.
        _list.ItemsSource = Entries;
    }

    /// <summary>
    /// 목록 끝으로 스크롤한다 — 마지막 항목을 보이게 한 뒤 템플릿 첫 ScrollViewer를 끝까지 내린다.
    /// </summary>
    public void ScrollToEnd()
    {
        // Does nothing before the template is applied or when the filter leaves no items.
        if (_list == null || _list.Items.Count == 0)
        {
            return;
        }

        try
        {
            // ScrollIntoView creates the last item in a virtualized list. The offset is then
            // pushed to ScrollableHeight to reach the true bottom.
            _list.ScrollIntoView(_list.Items[^1]);
            var sv = FindScrollViewer(_list);
            sv?.ScrollToVerticalOffset(sv.ScrollableHeight);
        }
        catch (Exception ex)
        {
            // 실패해도 예외를 전파하지 않고 경고로 남긴다.
            DiagLog.Warn("FlowLogPanel.ScrollToEnd", ex.Message ?? "");
        }
    }

    private void OnEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // An Add seen while following is remembered across the batch and used by the single
        // deferred pass.
        if (e.Action == NotifyCollectionChangedAction.Add && AutoScroll)
        {
            _autoScrollPending = true;
        }

        // A pass is already queued. Later changes in the same burst are covered by it, so several
        // adds cost one filter run.
        if (_filterRefreshPending)
        {
            return;
        }

        _filterRefreshPending = true;
        // Background priority lets a burst of collection changes and input run first. The flag is
        // cleared at the start so changes raised during the pass queue a new one.
        Dispatcher.BeginInvoke(() =>
        {
            _filterRefreshPending = false;
            if (_list == null)
            {
                return;
            }

            // Explicit Categories stay fixed, so only auto-collected categories are rebuilt here.
            if (Categories == null)
            {
                RebuildAutoCategories();
            }

            ApplyFilter();
            UpdateIsEmpty();

            // AutoScroll is checked again because the user may have scrolled up before this
            // deferred pass ran.
            if (_autoScrollPending && AutoScroll && _list.Items.Count > 0)
            {
                var sv = FindScrollViewer(_list);
                if (sv != null)
                {
                    sv.ScrollToEnd();
                }
                else
                {
                    _list.ScrollIntoView(_list.Items[^1]);
                }
            }

            // Reset whether or not a scroll happened, so an old Add does not trigger a jump in a
            // later pass.
            _autoScrollPending = false;
        }, DispatcherPriority.Background);
    }

    private ListBox? _list;

    private ItemsControl? _liveList;

    private ButtonBase? _exportButton;

    private ButtonBase? _clearButton;

    private INotifyCollectionChanged? _hookedEntries;

    private INotifyCollectionChanged? _hookedLiveEntries;

    /// <summary>
    /// True while a deferred refresh is queued on the dispatcher.
    /// </summary>
    private bool _filterRefreshPending;

    private bool _autoScrollPending;

    /// <summary>
    /// The verbose toggle from the most recent menu build, or null until the menu has been built
    /// once.
    /// </summary>
    private MenuItem? _verboseMenuItem;

    /// <summary>
    /// The list that already has the menu and copy binding attached.
    /// </summary>
    private ListBox? _menuAttachedList;

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer below root, normally the list
    /// template's own. It returns null if the visual tree has not been built yet.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv)
            {
                return sv;
            }

            var nested = FindScrollViewer(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Category changes filter at once, since selecting a category is a single discrete action.
    /// </summary>
    private static void OnFilterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as FlowLogPanel)?.ApplyFilter();

    private static void OnSearchQueryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowLogPanel panel)
        {
            // Stop then Start resets the 250 ms countdown, so only the last edit in a typing burst
            // triggers ApplyFilter.
            panel._searchDebounce.Stop();
            panel._searchDebounce.Start();
        }
    }

    private static void OnCategoriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        (d as FlowLogPanel)?.RebuildAutoCategories();

    /// <summary>
    /// Explicit Categories take priority: empty names, duplicates and copies of the "all" label are
    /// dropped. Otherwise non-empty categories are collected from Entries in first-seen order with
    /// ordinal comparison. Example: entry categories Net, "", Net, Db give [all, Net, Db].
    /// </summary>
    private void RebuildAutoCategories()
    {
        var list = new List<string> { AllCategoryLabel };
        if (Categories != null)
        {
            list.AddRange(Categories.Where(c => !string.IsNullOrEmpty(c) && !string.Equals(c, AllCategoryLabel, StringComparison.Ordinal)).Distinct());
        }
        else if (Entries != null)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in Entries)
            {
                if (item is FlowLogEntry entry && !string.IsNullOrEmpty(entry.Category) && seen.Add(entry.Category))
                {
                    list.Add(entry.Category);
                }
            }
        }

        // The view's source is the List created in the constructor. An identical list returns
        // early, which skips a view refresh on every collection change.
        var target = (List<string>)CategoriesView.SourceCollection;
        if (target.Count == list.Count && target.SequenceEqual(list))
        {
            return;
        }

        target.Clear();
        target.AddRange(list);
        CategoriesView.Refresh();
    }

    private void ApplyFilter()
    {
        if (_list == null)
        {
            return;
        }

        // The filter is installed on the collection's default view. Other default-view bindings to
        // the same collection see the same filter.
        var view = CollectionViewSource.GetDefaultView(_list.ItemsSource);
        if (view is null)
        {
            return;
        }

        var cat = FilterCategory;
        var query = SearchQuery ?? string.Empty;
        // A null or empty category, or the "all" label, means no category filter.
        var hasCat = !string.IsNullOrEmpty(cat) && cat != AllCategoryLabel;
        var hasQuery = !string.IsNullOrEmpty(query);
        var minLevel = MinLevel;
        // Debug is the lowest level, so a minimum of Debug passes every entry and no
        // level check is needed.
        var hasMinLevel = minLevel > FlowLogLevel.Debug;

        // 최소 레벨·카테고리로 거르고, 검색어는 메시지·카테고리·레벨 이름에서 찾는다.
        view.Filter = hasCat || hasQuery || hasMinLevel
            ? item =>
            {
                // While any filter is active, items that are not FlowLogEntry are hidden. They
                // show again when the filter is null.
                if (item is not FlowLogEntry entry)
                {
                    return false;
                }

                // Compares enum values. Example: with MinLevel Info, a Debug entry is below it and
                // is hidden.
                if (hasMinLevel && entry.Level < minLevel)
                {
                    return false;
                }

                if (hasCat && !string.Equals(entry.Category, cat, StringComparison.Ordinal))
                {
                    return false;
                }

                if (hasQuery)
                {
                    // Null message or category becomes empty, so IndexOf never sees null.
                    var message = entry.Message ?? string.Empty;
                    var category = entry.Category ?? string.Empty;
                    // The level's enum name is searchable, so typing part of a level name finds
                    // entries at that level. Matching ignores case.
                    var levelToken = entry.Level.ToString();
                    if (message.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                        && category.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                        && levelToken.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            : null;

        // Enumerating the view yields only the items that pass the filter. The count costs one
        // pass over the collection on every filter change.
        var visible = 0;
        foreach (var _ in view)
        {
            visible++;
        }

        VisibleCount = visible;
    }

    private void OnExportClicked(object sender, RoutedEventArgs e)
    {
        // Taken from the view, so the export holds exactly the filtered entries in display order,
        // independent of the selection.
        var snapshot = new List<FlowLogEntry>();
        var source = _list?.ItemsSource;
        if (source != null)
        {
            var view = CollectionViewSource.GetDefaultView(source);
            if (view != null)
            {
                foreach (var item in view)
                {
                    if (item is FlowLogEntry entry)
                    {
                        snapshot.Add(entry);
                    }
                }
            }
        }

        // An attached handler fully replaces the built-in export. The control then shows no dialog
        // and no toast.
        if (ExportRequested != null)
        {
            ExportRequested(this, snapshot);
        }
        else
        {
            // 앱 핸들러 없음 — 컨트롤이 파일 선택부터 결과 알림까지 소유한다.
            ExportEntries(snapshot, DefaultExportFileName, Window.GetWindow(this));
        }
    }

    /// <summary>
    /// 컨트롤이 직접 내보낼 때 쓰는 기본 파일명. 없으면 <c>log-{타임스탬프}</c>.
    /// </summary>
    public string? DefaultExportFileName
    {
        get => (string?)GetValue(DefaultExportFileNameProperty);
        set => SetValue(DefaultExportFileNameProperty, value);
    }

    /// <summary>
    /// A null or whitespace name falls back to the timestamped name built in ExportEntries.
    /// </summary>
    public static readonly DependencyProperty DefaultExportFileNameProperty =
        DependencyProperty.Register(nameof(DefaultExportFileName), typeof(string), typeof(FlowLogPanel),
            new PropertyMetadata(null));

    /// <summary>
    /// 한 항목을 내보내기 줄로 만든다 — 타임스탬프 · 레벨 · 카테고리 · 메시지를 한 줄에.
    /// 복사와 파일 저장이 같은 형태를 쓰도록 여기 한 곳에 둔다.
    /// </summary>
    public static string FormatExportLine(FlowLogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Invariant culture keeps the timestamp layout fixed across user locales. A null Category
        // produces an empty pair of brackets.
        return string.Create(CultureInfo.InvariantCulture,
            $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] [{entry.Level}] [{entry.Category}] {entry.Message}");
    }

    /// <summary>
    /// 항목을 사용자가 고른 파일로 내보낸다 — 비었으면 경고 토스트, 기본 파일명은
    /// <c>log-{타임스탬프}</c>, 필터·확장자는 지정이 없으면 .log 기준.
    /// </summary>
    public static bool ExportEntries(IReadOnlyList<FlowLogEntry> entries, string? defaultFileName = null,
        Window? owner = null, string? filter = null, string? defaultExt = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty list shows a warning toast and returns false without opening a file dialog.
        if (entries.Count == 0)
        {
            FlowToastHost.Show(DorraTra.UI.Resources.Strings.LogExport_Empty, FlowToastType.Warning);
            return false;
        }

        // The fallback name is built with invariant culture, in the form log- followed by the date
        // and time digits.
        var fileName = !string.IsNullOrWhiteSpace(defaultFileName)
            ? defaultFileName!
            : string.Create(CultureInfo.InvariantCulture, $"log-{KstClock.Now:yyyyMMdd-HHmmss}");
        // The default extension .log goes with the default filter, whose first choice is the log
        // type.
        var path = FlowFileDialog.PickSaveFile(
            filter: string.IsNullOrEmpty(filter) ? "Log (*.log)|*.log|Text (*.txt)|*.txt|All (*.*)|*.*" : filter,
            defaultFileName: fileName,
            owner: owner,
            defaultExt: string.IsNullOrEmpty(defaultExt) ? ".log" : defaultExt);
        // An empty or null path means the dialog returned no file. That returns false with no
        // toast.
        return !string.IsNullOrEmpty(path) && WriteEntries(entries, path!);
    }

    /// <summary>
    /// <paramref name="entries"/> 항목 하나당 <see cref="FormatExportLine"/> 한 줄(UTF-8)을
    /// 파일에 쓰고 성공·실패 토스트를 낸다.
    /// </summary>
    public static bool WriteEntries(IReadOnlyList<FlowLogEntry> entries, string path)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentException.ThrowIfNullOrEmpty(path);
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, and append false overwrites any
            // existing file.
            using var writer = new StreamWriter(path, false, new System.Text.UTF8Encoding(false));
            foreach (var entry in entries)
            {
                writer.WriteLine(FormatExportLine(entry));
            }

            // The success toast reports how many entries were written and where.
            FlowToastHost.Show(CachedFormat.Format(DorraTra.UI.Resources.Strings.LogExport_Saved, new object[] { entries.Count, path }), FlowToastType.Success);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            // 입출력·권한·경로 오류는 경고 로그와 실패 토스트로 처리한다.
            DiagLog.Warn(nameof(FlowLogPanel), $"로그 내보내기 실패({path}): {ex}");
            // Only the listed I/O, permission and path exception types are caught here; other
            // exceptions propagate to the caller. The error toast stays up for 5 seconds.
            FlowToastHost.Show(CachedFormat.Format(DorraTra.UI.Resources.Strings.LogExport_Failed, new object[] { FriendlyExceptionMessage.Describe(ex) }), FlowToastType.Error, durationSeconds: 5);
            return false;
        }
    }

    /// <summary>
    /// Shared by the template button and the dock button. Nothing happens when no handler is
    /// attached.
    /// </summary>
    private void OnClearClicked(object sender, RoutedEventArgs e) =>
        ClearRequested?.Invoke(this, EventArgs.Empty);

    #region 도크 계약 (IFlowDockContent)

    /// <summary>
    /// Holds the ShowHeader value from before docking, so detaching restores it instead of forcing
    /// the header on.
    /// </summary>
    private bool _headerBeforeDock = true;

    /// <summary>
    /// Built on the first attach and reused, so repeated docking gets the same button instances.
    /// </summary>
    private FlowButton[]? _dockActions;

    /// <summary>
    /// 도크에 붙을 때 헤더를 숨기고 접힘 칩 개수를 <see cref="VisibleCount"/>에 묶은 뒤,
    /// 제목줄 액션(내보내기·비우기 버튼, <see cref="DockActions"/>)을 돌려준다.
    /// </summary>
    public object AttachToDock(FlowDockPanel panel)
    {
        // Saved before hiding, because the dock title bar replaces the control's own header.
        _headerBeforeDock = ShowHeader;
        SetCurrentValue(ShowHeaderProperty, false);
        // 도크 접힘 칩 개수 = 필터·검색 적용된 가시 항목.
        panel.SetBinding(FlowCollapsibleSection.CountProperty, new Binding(nameof(VisibleCount)) { Source = this, Mode = BindingMode.OneWay });
        // The cached array is returned on every attach. DockActions exposes the same instances.
        return _dockActions ??= BuildDockActions();
    }

    /// <summary>도크 해제 — 헤더 표시를 되돌리고 개수 바인딩을 푼다.</summary>
    public void DetachFromDock(FlowDockPanel panel)
    {
        // Restores the saved header state. The count binding is cleared so the dock stops tracking
        // this panel.
        SetCurrentValue(ShowHeaderProperty, _headerBeforeDock);
        // 도크 전용 개수 바인딩 해제.
        BindingOperations.ClearBinding(panel, FlowCollapsibleSection.CountProperty);
    }

    /// <summary>도크 제목줄 액션 버튼 — <see cref="AttachToDock"/>에서 한 번 만들어 캐시한다.</summary>
    private FlowButton[] BuildDockActions()
    {
        // Visibility is bound to ShowExport and ShowClear, so hiding a button on the panel also
        // hides it in the dock.
        var export = MakeDockButton(FlowIcons.Download, DorraTra.UI.Resources.Strings.LogPanel_Export);
        export.Click += (s, e) => OnExportClicked(s, e);
        export.SetBinding(VisibilityProperty, new Binding(nameof(ShowExport)) { Source = this, Converter = BoolToVisibilityConverter.Instance });

        var clear = MakeDockButton(FlowIcons.Trash, DorraTra.UI.Resources.Strings.LogPanel_Clear);
        clear.Click += (s, e) => OnClearClicked(s, e);
        clear.SetBinding(VisibilityProperty, new Binding(nameof(ShowClear)) { Source = this, Converter = BoolToVisibilityConverter.Instance });

        return [export, clear];
    }

    private static FlowButton MakeDockButton(Geometry icon, string tip)
    {
        // The style comes from a resource reference, so it follows theme resource changes.
        var b = new FlowButton { Icon = icon, ToolTip = tip };
        b.SetResourceReference(StyleProperty, "FlowAreaIconButton");
        // The automation name is the tooltip text, which gives the icon-only button an accessible
        // name.
        AutomationProperties.SetName(b, tip);
        return b;
    }

    /// <summary>
    /// Null until AttachToDock has run once.
    /// </summary>
    internal IReadOnlyList<FlowButton>? DockActions => _dockActions;

    #endregion
}

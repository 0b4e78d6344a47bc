using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Flow 페이지네이션. 페이지 번호 버튼 줄과 좌우 이전/다음 화살표(시안: rs-pagination-dark). / Flow pagination.
/// A row of page-number buttons plus prev/next arrows (mock-up: rs-pagination-dark).
/// </summary>
public class FlowPagination : Control
{
    static FlowPagination()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowPagination),
            new FrameworkPropertyMetadata(typeof(FlowPagination)));
    }

    public FlowPagination()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// TR: Rebuild()가 고르는 페이지 스타일·구분 문양 전경은 테마 교체로 달라지므로, ThemeApplied를 구독하고
    /// 언로드 중 테마가 바뀌었으면 다시 조립한다. / EN: Page/separator styles and foreground chosen by Rebuild()
    /// change with a theme swap, so subscribe to ThemeApplied and rebuild if the theme changed while unloaded.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing before subscribing keeps a single handler when Loaded fires several times
        // without Unloaded in between. ThemeManager is static, so a lingering handler would keep
        // this control alive.
        ThemeManager.ThemeApplied -= OnThemeApplied;
        ThemeManager.ThemeApplied += OnThemeApplied;
        // Rebuilding happens only when the theme generation moved while unloaded. A control that
        // reloads under the same theme keeps its buttons.
        if (_themeGenAtUnload is int g && g != ThemeManager.ThemeGeneration) Rebuild();
        _themeGenAtUnload = null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ThemeManager.ThemeApplied -= OnThemeApplied;
        _themeGenAtUnload = ThemeManager.ThemeGeneration;
    }

    /// <summary>
    /// Styles are copied onto each generated button when it is built, so a theme change needs a
    /// full rebuild to take effect.
    /// </summary>
    private void OnThemeApplied(object? sender, AppTheme e) => Rebuild();

    /// <summary>언로드 당시의 테마 세대. / Theme generation at unload.</summary>
    private int? _themeGenAtUnload;

    /// <summary>
    /// Page binds two-way by default, so a page picked by a click flows back to the bound view
    /// model.
    /// </summary>
    public static readonly DependencyProperty PageProperty =
        DependencyProperty.Register(nameof(Page), typeof(int), typeof(FlowPagination),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPagesChanged));

    public static readonly DependencyProperty TotalPagesProperty =
        DependencyProperty.Register(nameof(TotalPages), typeof(int), typeof(FlowPagination),
            new PropertyMetadata(1, OnPagesChanged));

    public static readonly DependencyProperty SiblingCountProperty =
        DependencyProperty.Register(nameof(SiblingCount), typeof(int), typeof(FlowPagination),
            new PropertyMetadata(1, OnPagesChanged));

    private Button? _prev;
    private Button? _next;
    private ItemsControl? _items;

    /// <summary>현재 페이지(1부터). / Current page (starts at 1).</summary>
    public int Page
    {
        get => (int)GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    /// <summary>전체 페이지 수(1 미만은 1로 본다). / Total page count (values below 1 are treated as 1).</summary>
    public int TotalPages
    {
        get => (int)GetValue(TotalPagesProperty);
        set => SetValue(TotalPagesProperty, value);
    }

    /// <summary>현재 페이지 좌우에 표시할 인접 페이지 수. / Number of adjacent pages to show either side of the current page.</summary>
    public int SiblingCount
    {
        get => (int)GetValue(SiblingCountProperty);
        set => SetValue(SiblingCountProperty, value);
    }

    /// <summary>페이지 변경 시 발생. / Raised when the page changes.</summary>
    public event EventHandler<int>? PageChanged;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (_prev is not null) _prev.Click -= OnPrev;
        if (_next is not null) _next.Click -= OnNext;
        _prev = GetTemplateChild("PART_Prev") as Button;
        _next = GetTemplateChild("PART_Next") as Button;
        _items = GetTemplateChild("PART_Items") as ItemsControl;
        if (_prev is not null) _prev.Click += OnPrev;
        if (_next is not null) _next.Click += OnNext;
        // This is the first point where PART_Items exists. Earlier property changes returned early
        // from Rebuild.
        Rebuild();
    }

    private static void OnPagesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((FlowPagination)d).Rebuild();

    /// <summary>
    /// The guards skip Goto at the edges. PageChanged therefore never reports a page outside
    /// 1..TotalPages from the arrows.
    /// </summary>
    private void OnPrev(object sender, RoutedEventArgs e) { if (Page > 1) Goto(Page - 1); }
    private void OnNext(object sender, RoutedEventArgs e) { if (Page < TotalPages) Goto(Page + 1); }
    private void OnPageButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is int p) Goto(p);
    }

    private void Goto(int p)
    {
        // SetCurrentValue keeps any binding on Page intact, where SetValue would replace it with a
        // local value.
        SetCurrentValue(PageProperty, p);
        PageChanged?.Invoke(this, p);
    }

    /// <summary>현재 페이지·전체 페이지·형제 수로 번호 아이템 컬렉션을 재조성한다. / Rebuilds the numbered item collection from the current page, total page count, and sibling count.</summary>
    private void Rebuild()
    {
        // Property changes that arrive before the template is applied are dropped here.
        // OnApplyTemplate rebuilds afterwards.
        if (_items is null) return;
        _items.Items.Clear();
        // Out-of-range values are clamped only for display. The Page property itself is not
        // corrected, so a Page of 0 shows page 1 as active.
        int total = Math.Max(1, TotalPages);
        int cur = Math.Clamp(Page, 1, total);
        int sibling = Math.Max(0, SiblingCount);
        List<object> pages = ComputePages(cur, total, sibling);
        var pageStyle = TryFindResource("FlowPaginationPageStyle") as Style;
        // When no active style exists, the current page falls back to the normal page style and is
        // marked only through automation properties.
        var activeStyle = TryFindResource("FlowPaginationActivePageStyle") as Style ?? pageStyle;
        var sepBrush = TryFindResource("TextTertiaryBrush") as System.Windows.Media.Brush;

        foreach (object p in pages)
        {
            if (p is int n)
            {
                // The page number is stored in Tag and read back on click. The invariant culture
                // keeps the digits ASCII.
                var b = new Button { Content = n.ToString(CultureInfo.InvariantCulture), Tag = n };
                Style? sty = (n == cur) ? activeStyle : pageStyle;
                if (sty is not null) b.Style = sty;
                AutomationProperties.SetName(b, string.Format(CultureInfo.CurrentCulture,
                    n == cur ? Strings.Pagination_CurrentPage : Strings.Pagination_Page, n));
                if (n == cur) AutomationProperties.SetItemStatus(b, Strings.Pagination_CurrentStatus);
                b.Click += OnPageButtonClick;
                _items.Items.Add(b);
            }
            else
            {
                // TR: 구분 문양(줄임 표시). / EN: Elision separator mark (omission indicator).
                var gap = new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
                if (sepBrush is not null) gap.Foreground = sepBrush;
                _items.Items.Add(gap);
            }
        }
        if (_prev is not null) _prev.IsEnabled = cur > 1;
        if (_next is not null) _next.IsEnabled = cur < total;
    }

    /// <summary>
    /// 현재 페이지 주변 생략(…) 규칙으로 보여 줄 항목을 계산한다. ant design·MUI 페이징 표준:
    /// 첫 페이지·…·(현재±형제)…·마지막 페이지를 번호 목록으로 만든다(인접할 때는 이어서 연속 배치). / Computes which items to show with the ant design /
    /// MUI standard omission (…) rule: builds the number list as first page, …, (current ± siblings), …, last page
    /// (consecutive when adjacent).
    /// </summary>
    /// <param name="current">현재 페이지(1 기반). / Current page (1-based).</param>
    /// <param name="total">전체 페이지 수. / Total page count.</param>
    /// <param name="sibling">현재 페이지 좌우에 보여 줄 형제(인접) 페이지 수 — 예: 1이면 [1 … 5 6 7 … 10]. / Number of sibling (adjacent) pages to show either side of the current page — e.g. 1 yields [1 … 5 6 7 … 10].</param>
    /// <returns>페이지 번호(int)와 생략 위치 표식(string "…")이 섞인 순서대로의 목록. / Ordered list mixing page numbers (int) and omission markers (string "…").</returns>
    private static List<object> ComputePages(int current, int total, int sibling)
    {
        var list = new List<object>();
        const int lo = 1;
        int hi = total;
        // Worked example: current 6, total 10, sibling 1 gives left 5 and right 7, so the result
        // is [1, …, 5, 6, 7, …, 10].
        int left = Math.Max(current - sibling, lo);
        int right = Math.Min(current + sibling, hi);

        // A gap of exactly one page is never elided. With left 3, page 2 is dropped without a
        // marker, because only left of 3 or more adds "…".
        bool showLeftGap = left > lo + 1;   // TR: 첫 페이지와 범위 사이에 빠진 페이지가 있을 때만 생략 표시를 넣는다. / EN: Insert the omission marker only when pages are skipped between the first page and the range.
        bool showRightGap = right < hi - 1; // TR: 범위와 마지막 페이지 사이에 빠진 페이지가 있을 때만 생략 표시를 넣는다. / EN: Insert the omission marker only when pages are skipped between the range and the last page.

        list.Add(lo);
        if (showLeftGap) list.Add("…");
        // The loop excludes the first and last pages, which are added separately, so they never
        // appear twice. With total 1 the list is just [1].
        for (int i = Math.Max(lo + 1, left); i <= Math.Min(hi - 1, right); i++) list.Add(i);
        if (showRightGap) list.Add("…");
        if (hi > lo) list.Add(hi);
        return list;
    }
}

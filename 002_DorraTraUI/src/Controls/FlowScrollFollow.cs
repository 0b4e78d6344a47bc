using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfHost = System.Windows.Controls.Control;

namespace DorraTra.UI.Controls;

/// <summary>
/// 흐름 계열(Live 스트림·실행 로그) 공용 "자동 스크롤 후속".
///  - 사용자가 <b>위로 올리면</b> 후속 해제(8세션 5/8/9의 방해 감소),
///    끝까지 내리면(또는 끝에 도달한 직후의 스크롤) <b>재개</b>.
///  - PatternEditor의 _syncingScroll 재진입 가드 철학을 이식.
///    토큰을 직접 대입하는 Custom 템플릿도 뷰포트 변화가 끝을 밀어내면 끝에 "도달"하도록
///    허용 범위(DeltaY)를 둔다 — 그러면 이후 토큰 스트리밍에 자연스럽게 후속 재개.
///  - Ctrl+End(OnPreviewKeyDown의 End) → 재개 + 끝으로 이동.
/// </summary>
public sealed class FlowScrollFollow
{
    private readonly WpfHost _host;
    private ScrollViewer? _sv;
    private long _userIntentUntil;
    private bool _attached;
    private int _userDirection; // 최근 사용자 스크롤 방향: -1 위, 1 아래, 0 드래그/스크롤바
    private bool _isFollowing = true;

    private FlowScrollFollow(WpfHost host) => _host = host;

    /// <summary>첨부(멱등성은 호출 측 책임 — 동일 host에 2번 부르지 말 것).</summary>
    public static FlowScrollFollow Attach(WpfHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        FlowScrollFollow sf = new(host);
        sf.Hook();
        return sf;
    }

    /// <summary>현재 후속(추적) 상태. false면 사용자가 위로 올린 상태.</summary>
    public bool IsFollowing
    {
        get => _isFollowing;
        set
        {
            if (_isFollowing == value)
                return;

            _isFollowing = value;
            IsFollowingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>후속 상태 변경(재개/해제) — 후속 끊김 경고/"맨 아래로" 표시에 사용.</summary>
    public event EventHandler? IsFollowingChanged;

    /// <summary>찾은 ScrollViewer(첫 프레임에는 null일 수 있으므로 lazy 조회).</summary>
    public ScrollViewer? ScrollViewer => _sv ??= FindScrollViewer(_host);

    public void Detach()
    {
        if (!_attached)
            return;

        _attached = false;
        // Removal builds a new delegate over the same method, which matches the one added in Hook,
        // so the handler really is removed.
        _host.RemoveHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        _host.PreviewMouseWheel -= OnPreviewMouseWheel;
        _host.PreviewKeyDown -= OnPreviewKeyDown;
        _host.PreviewMouseDown -= OnPreviewMouseDown;
        _host.PreviewMouseMove -= OnPreviewMouseMove;
    }

    /// <summary>후속 상태일 때만 끝으로 스크롤(append 경로가 호출). 방해 안 함.</summary>
    public bool ScrollToEndIfFollowing()
    {
        if (!_isFollowing)
            return false;

        ForceScrollToEnd();
        return true;
    }

    /// <summary>강제 재개 + 끝으로(Ctrl+End / "맨 아래로" 버튼).</summary>
    public void JumpToEnd()
    {
        IsFollowing = true;
        ForceScrollToEnd();
    }

    private void ForceScrollToEnd()
    {
        try
        {
            // Text boxes scroll themselves, because their ScrollViewer may not be found yet. A
            // ListBox with no viewer falls back to bringing the last item into view, and an empty
            // list does nothing.
            if (_host is System.Windows.Controls.Primitives.TextBoxBase tb)
                tb.ScrollToEnd();
            else if (ScrollViewer is { } sv)
                sv.ScrollToEnd();
            else if (_host is ListBox lb && lb.Items.Count > 0)
                lb.ScrollIntoView(lb.Items[^1]);
        }
        catch (Exception ex)
        {
            // Scroll failures are logged and swallowed, so an append path that calls this never
            // throws.
            Core.Logging.DiagLog.Warn("FlowScrollFollow.ScrollToEnd", ex.Message ?? "");
        }
    }

    private void Hook()
    {
        if (_attached)
            return;

        _attached = true;
        // ScrollChanged bubbles from the inner ScrollViewer, so it is caught as a routed event on
        // the host.
        _host.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
        _host.PreviewMouseWheel += OnPreviewMouseWheel;
        _host.PreviewKeyDown += OnPreviewKeyDown;
        _host.PreviewMouseDown += OnPreviewMouseDown;
        _host.PreviewMouseMove += OnPreviewMouseMove;
    }

    private void MarkUserIntent(int direction = 0)
    {
        // The 600 ms window covers the delay between a wheel or key event and the ScrollChanged
        // event it causes.
        _userIntentUntil = Environment.TickCount64 + 600; // dispatch 지연·ScrollChanged 지연 흡수
        _userDirection = direction;
    }

    private void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        // Positive wheel delta means scrolling up. Following stops at once, without waiting for
        // ScrollChanged.
        MarkUserIntent(e.Delta > 0 ? -1 : 1);

        // 즉시 "위로 올림"으로 판정. 끝에 정착한 뒤 아래로 내리면(delta<0) 재개.
        if (e.Delta > 0)
            IsFollowing = false;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.PageUp or Key.Home)
        {
            MarkUserIntent(-1);
            return;
        }

        if (e.Key is Key.Down or Key.PageDown or Key.End)
            MarkUserIntent(1);
    }

    private void OnPreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject dep && IsInScrollBar(dep))
            MarkUserIntent();
    }

    private void OnPreviewMouseMove(object? sender, MouseEventArgs e)
    {
        // 스크롤바 드래그(좌클릭 누른 채 이동)만 의도로 본다 — 일반 버튼 hover 이동은 제외.
        if (e.LeftButton == MouseButtonState.Pressed
            && e.OriginalSource is DependencyObject dep
            && IsInScrollBar(dep))
        {
            MarkUserIntent();
        }
    }

    /// <summary>
    /// 재개/해제 판정(참조 래퍼 PatternEditor의 _syncingScroll 가드 철학).
    ///  - 아래로 내려 바닥 도달(또는 DeltaY 범위 안) → 재개(토큰 스트리밍 후)
    ///  - 위로 올림(DeltaY 범위 밖) → 후속 해제
    /// 해제는 사용자 의도 구간에만(assign 기반 도달 강제가 후속을 끊지 않도록).
    /// </summary>
    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.OriginalSource is not ScrollViewer sv)
            return;

        // 자기 자신 스크롤 이벤트만 처리(중첩 ScrollViewer 무시)
        if (sv != ScrollViewer)
        {
            // 첫 프레임 등으로 캐시가 다른 객체면 캐시를 다시 찾는다
            _sv = FindScrollViewer(_host);
            if (sv != _sv)
                return;
        }

        // Zero vertical change covers horizontal-only scrolls and pure resizes, which say nothing
        // about the user's direction.
        if (e.VerticalChange == 0)
            return; // 수평/리사이즈만 변한 이벤트는 의도 판정에서 제외

        bool recentIntent = Environment.TickCount64 < _userIntentUntil;
        bool viewportChanged = e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0;
        double atBottomPx = sv.CanContentScroll ? 1d : 2d; // 라인 단위/픽셀 단위 환경별 바닥 오차 허용
        // Tolerance of 1 unit when scrolling by items (offsets count lines) and 2 px when
        // scrolling by pixels, so rounding never keeps a pane that is effectively at the end from
        // counting as at the bottom.
        bool atBottom = sv.VerticalOffset >= sv.ScrollableHeight - atBottomPx;

        // 사용자 휠/키 이벤트 dispatch 전 retain/뷰포트 변화에 의한 실제 증가분을 제외해
        // "사용자가 올리고 있었는지"를 판정한다.
        double scrollableBeforeChange = sv.ScrollableHeight - e.ExtentHeightChange + e.ViewportHeightChange;
        bool userAdvanced = viewportChanged
            && recentIntent
            && _userDirection >= 0
            && sv.VerticalOffset >= scrollableBeforeChange - atBottomPx;

        if ((atBottom || userAdvanced) && e.VerticalChange > 0)
        {
            // Resumes only when no recent intent points upward, and when a viewport or extent
            // change is backed by recent user input, so content growth alone never re-enables
            // following.
            if (!_isFollowing
                && (!recentIntent || _userDirection >= 0)
                && (!viewportChanged || recentIntent))
            {
                IsFollowing = true;
                // The user reached the old end but new content has already pushed the bottom
                // further, so it jumps the rest of the way.
                if (!atBottom)
                    ForceScrollToEnd();
            }
        }
        else if (!atBottom && !viewportChanged && recentIntent)
        {
            IsFollowing = false;
        }
    }

    private static bool IsInScrollBar(DependencyObject? d)
    {
        while (d is not null)
        {
            if (d is System.Windows.Controls.Primitives.ScrollBar)
                return true;

            // Content elements such as Run are not Visuals, so the walk switches to the logical
            // parent to keep climbing toward a ScrollBar.
            d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : System.Windows.LogicalTreeHelper.GetParent(d);
        }

        return false;
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer found, including the root itself. It
    /// returns null before the visual tree exists.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv)
            return sv;

        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer childSv)
                return childSv;

            ScrollViewer? found = FindScrollViewer(child);
            if (found is not null)
                return found;
        }

        return null;
    }
}

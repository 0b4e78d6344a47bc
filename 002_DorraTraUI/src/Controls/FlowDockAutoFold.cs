/*
 * Folds the left and right dock panels of a FlowDockLayout when the layout is too narrow for the
 * center, and reopens only the panels it folded itself once width returns. Attach wires width
 * changes, panel toggles and a first pass after load into Fit. Fit gathers live sizes and passes
 * them to the pure ComputeFold. Apply then writes the result back and records which panels were
 * folded automatically.
 */
using DorraTra.Core.Logging;
using System.Windows;

namespace DorraTra.UI.Controls;

/// <summary>본문 폭으로 방향별 자동 접힘.</summary>
public sealed class FlowDockAutoFold
{
    /// <summary>
    /// Width counted for a closed panel that still shows its rail; a closed panel without a rail
    /// costs only one gap.
    /// </summary>
    public const double RailExtent = 48;
    private readonly FlowDockLayout _layout;
    private readonly FlowDockPanel? _left, _right;
    private readonly Func<double> _centerNeed;
    /// <summary>
    /// _autoLeft and _autoRight mark panels this class closed, so they stay wanted and can reopen;
    /// _busy stops Fit from re-entering while Apply toggles panels.
    /// </summary>
    private bool _autoLeft, _autoRight, _busy;

    public event Action? Changed;

    private FlowDockAutoFold(FlowDockLayout layout, FlowDockPanel? left, FlowDockPanel? right, Func<double> centerNeed)
    {
        _layout = layout; _left = left; _right = right; _centerNeed = centerNeed;
    }

    public static FlowDockAutoFold Attach(FlowDockLayout layout, FlowDockPanel? left = null,
        FlowDockPanel? right = null, Func<double>? centerNeed = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        left ??= layout.LeftPanel; right ??= layout.RightPanel;
        var f = new FlowDockAutoFold(layout, left, right, centerNeed ?? (() => layout.CenterMinWidth));

        // 폭이 변할 때만 — WidthChanged(높이 변경·자동숨김/재노출도 SizeChanged를 냄 — 수동 전환을 덮어씀)
        layout.SizeChanged += (_, e) => { if (e.WidthChanged) f.Fit(null); };

        if (left is not null)
            left.StateChanged += (_, _) => { f._autoLeft = false; f.Fit(left.IsOpen ? left : null); };
        if (right is not null)
            right.StateChanged += (_, _) => { f._autoRight = false; f.Fit(right.IsOpen ? right : null); };

        // Deferred to Loaded priority because ActualWidth is still 0 before layout, and Fit
        // ignores a zero width.
        layout.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => f.Fit(null));
        return f;
    }

    public (bool Left, bool Right) AutoFolded => (_autoLeft, _autoRight);

    /// <summary>순수 판정 테스트용 밑그림. 뭐가 있는지(Present)와 원하는지(Want)를 분리해 세 상태(열림·접힘·사라짐)를 베낀다.</summary>
    public readonly record struct FoldSide(bool Present, bool Want, double MinWidth, bool Rail);

    /// <summary>판정의 순수 부분.</summary>
    public static (bool Left, bool Right) ComputeFold(double available, double center, double gap,
        FoldSide left, FoldSide right, bool protectLeft = false, bool protectRight = false)
    {
        bool l = left.Present && left.Want, r = right.Present && right.Want;
        double Side(FoldSide s, bool open) => s.Present ? (open ? s.MinWidth + gap : s.Rail ? RailExtent : gap) : 0;
        // The 0.5 tolerance absorbs rounding. Example: available 800, center 400, gap 8, open left
        // 200, open right 250: 400+208+258+16=882 does not fit; folding right gives 632, so the
        // result is (true, false).
        bool Fits() => center + Side(left, l) + Side(right, r) + 2 * gap <= available + 0.5;

        if (!Fits() && r && !protectRight) r = false;   // 오른쪽 먼저
        if (!Fits() && l && !protectLeft) l = false;    // 그래도 모자라면 왼쪽
        // Protection only changes the order; a protected panel still folds when nothing else is
        // left.
        if (!Fits() && r) r = false;                    // 여기까지 왔으면 가져온 패널도 들어갈 자리가 없다
        if (!Fits() && l) l = false;
        return (l, r);
    }

    public void Fit(FlowDockPanel? protect)
    {
        if (_busy) return;
        double width = _layout.ActualWidth;
        if (width <= 0) return;
        try
        {
            double gap = _layout.TryFindResource("AreaCardGap") is double g ? g : 8.0;
            // Floating panels count as absent. An auto-folded panel still counts as wanted, so it
            // reopens when width allows.
            bool wantLeft = _left is { IsFloating: false } && (_left.IsOpen || _autoLeft);
            bool wantRight = _right is { IsFloating: false } && (_right.IsOpen || _autoRight);
            double center = Math.Max(_layout.CenterMinWidth, _centerNeed());

            var (keepLeft, keepRight) = ComputeFold(width, center, gap,
                new FoldSide(_left is { IsFloating: false }, wantLeft,
                    _left?.MinPanelWidth ?? 0, _left?.ShowRail ?? false),
                new FoldSide(_right is { IsFloating: false }, wantRight,
                    _right?.MinPanelWidth ?? 0, _right?.ShowRail ?? false),
                protect == _left, protect == _right);

            _busy = true;
            // Non-short-circuit | so both sides are applied even when the left side changed.
            if (Apply(_left, ref _autoLeft, wantLeft, keepLeft) | Apply(_right, ref _autoRight, wantRight, keepRight))
                DiagLog.Info(nameof(FlowDockAutoFold), $"폭 {width:0} — 왼쪽 {(keepLeft ? "펼침" : _autoLeft ? "자동 접힘" : "접힘")} · 오른쪽 {(keepRight ? "펼침" : _autoRight ? "자동 접힘" : "접힘")}");
        }
        catch (Exception ex) { DiagLog.Warn(nameof(FlowDockAutoFold), "맞추기 실패(그대로 둠): " + ex.Message); }
        finally { _busy = false; }
        // Raised after every pass that reaches the try, including a failed one.
        Changed?.Invoke();
    }

    /// <summary>폭이 접힘을 정당화하면 접고, 넓어지면 *자동으로 접은 것만* 되펼친다. 명시로 닫은 패널은 손대지 않는다.</summary>
    internal static bool Apply(FlowDockPanel? p, ref bool autoFlag, bool want, bool open)
    {
        if (p is null || !want) { autoFlag = false; return false; }
        // Marked automatic exactly when the panel is wanted but does not fit.
        autoFlag = !open;
        if (p.IsOpen == open) return false;
        // SetCurrentValue changes the value without replacing a binding on IsOpen.
        p.SetCurrentValue(FlowDockPanel.IsOpenProperty, open);
        return true;
    }
}

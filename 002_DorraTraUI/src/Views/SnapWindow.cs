using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;
using DorraTra.UI.Services;

namespace DorraTra.UI.Views
{
    /// <summary>
    /// 메인창에 달라붙어 따라다니는 동반창 공용 베이스. 스냅 좌표 계산·메인창 추적·
    /// 본창과 함께 닫힘은 여기서 하고, 파생 창은 자기 컨트롤만 그린다.
    ///
    /// Owner는 본창으로 걸고, 닫힘은 본창 Closed에 매달아 맞춘다.
    /// </summary>
    public class SnapWindow : FlowWindow
    {
        private Window? _parent;
        /// <summary>
        /// Once this is set, Closing stops cancelling and visibility changes stop triggering
        /// relayout.
        /// </summary>
        private bool _parentClosing;
        /// <summary>
        /// This guard blocks re-entry. Raising the parent can bring activation messages back to
        /// this window while the first raise is still running.
        /// </summary>
        private bool _bringingGroup;
        private SnapWindowGroup? _group;
        private EventHandler? _locationChangedHandler;
        private SizeChangedEventHandler? _sizeChangedHandler;
        private EventHandler? _stateChangedHandler;
        private string _snapSide = "Right";

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        protected SnapWindow()
        {
            ShowTitleBar = false;
            // The size follows the parent window; manual resizing would be undone by the next
            // SyncPosition.
            ResizeMode = ResizeMode.NoResize;    // 크기는 붙은 메인창을 따른다
            ShowInTaskbar = false;
            // The panel does not take focus from the main window when shown.
            ShowActivated = false;

            SetResourceReference(BackgroundProperty, "SurfaceSubtleBrush");

            // 곁창이 활성화되면 본창도 맨 위로 올려, 본창과 곁창이 함께 앞으로 나오게 한다.
            Activated += (_, _) =>
            {
                if (_bringingGroup || _parent is null) return;
                _bringingGroup = true;
                try
                {
                    IntPtr parentHwnd = new WindowInteropHelper(_parent).Handle;
                    // The parent is raised without activation (SWP_NOACTIVATE), so focus stays in
                    // the panel. A minimized parent is skipped so it is not shown again.
                    if (parentHwnd != IntPtr.Zero && _parent.WindowState != WindowState.Minimized)
                        SetWindowPos(parentHwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                }
                finally { _bringingGroup = false; }
            };

            // 곁창은 본창과 함께(ForceClose)만 닫힌다.
            Closing += (_, e) =>
            {
                // Every close that is not ForceClose, such as Alt+F4, is cancelled. A panel can
                // only go away together with its parent.
                if (!_parentClosing) e.Cancel = true;
            };
        }

        protected override bool ManagesOwnPlacement => true;   // 위치·크기는 붙은 메인창이 정한다

        /// <summary>
        /// Any value other than "Left" counts as the right side. The same holds in the switch in
        /// SyncPositionDip.
        /// </summary>
        internal bool IsLeftSide => string.Equals(_snapSide, "Left", StringComparison.OrdinalIgnoreCase);

        public void AttachTo(Window parent, string snapSide)
        {
            _parent = parent;
            _snapSide = snapSide;
            // Setting the owner keeps the panel above the parent in z-order and minimizes it with
            // the parent.
            Owner = parent;

            // The handlers are stored so ForceClose can unsubscribe these exact instances.
            _locationChangedHandler = (_, _) => SyncPosition();
            _sizeChangedHandler = (_, _) => SyncPosition();
            _stateChangedHandler = (_, _) => OnParentStateChanged();
            parent.LocationChanged += _locationChangedHandler;
            parent.SizeChanged += _sizeChangedHandler;
            parent.StateChanged += _stateChangedHandler;

            // This handler is never removed. It only fires once, when the parent closes.
            parent.Closed += (_, _) => ForceClose();

            // 본창이 숨겨지거나 다시 보이면 곁창도 따라 숨기고 되살린다.
            parent.IsVisibleChanged += OnParentVisibleChanged;

            // Panels on the same parent share one group. Their order in the group decides stacking
            // offsets, so the first panel attached sits closest to the parent.
            _group = SnapWindowGroup.For(parent);
            _group.Add(this);

            // 보이기/숨기기는 호출한 쪽에서 부른다 — 보임이 바뀔 때마다 묶음을 다시 맞춘다.
            IsVisibleChanged += OnOwnVisibleChanged;

            // AttachTo 시점엔 아직 안 보일 수 있으니, 표시 준비가 끝난 뒤에 자리를 맞춘다.
            Loaded += (_, _) => SyncPosition();
        }

        private void OnOwnVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // 본창을 따라 숨겨진 경우는 본창이 되살릴 때 맞추므로 여기서 손대지 않는다.
            if (_group is null || _parentClosing || IsHiddenWithParent) return;

            // 배치는 표시가 끝난 뒤(Loaded 우선순위)에 한다.
            var full = e.NewValue is true;
            // Deferred to Loaded priority so a panel that has just been shown already has a handle
            // and a width when the group measures it.
            Dispatcher.BeginInvoke(new Action(() => _group?.Relayout(full)), priority: System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// 본창을 따라 숨겨진 상태이고, 숨기기 전에 보이던 곁창이면 true다.
        /// </summary>
        public bool IsHiddenWithParent => _visibleWhenParentHid == true;

        private bool? _visibleWhenParentHid;

        /// <summary>
        /// 본창을 따라 숨긴다. 숨기기 전의 보임 상태를 기억해 두고, 본창이 되살아날 때
        /// 그때 보이던 곁창만 다시 편다.
        /// </summary>
        private void HideWithParent()
        {
            // ??= records the state only for the first hide. A minimize followed by a hide must
            // not record "hidden" over the real earlier state.
            _visibleWhenParentHid ??= IsVisible;
            Hide();
        }

        private void ShowWithParent()
        {
            // With nothing recorded, the panel counts as visible, so a restore with no earlier
            // hide still shows it.
            bool wasVisible = _visibleWhenParentHid ?? true;
            _visibleWhenParentHid = null;
            if (!wasVisible) return;   // 사용자가 숨겨 둔 곁창은 되살리지 않는다
            Show();
            SyncPosition();
            // Passing true also moves the parent if the restored panels would stick off screen.
            _group?.Relayout(true);
        }

        private void OnParentVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (_parent is null) return;
            if (_parent.IsVisible) ShowWithParent();
            else HideWithParent();
        }

        /// <summary>
        /// 본창이 닫히면 곁창도 닫는다. 본창 이벤트 구독도 풀어 강참조를 끊는다.
        /// </summary>
        public void ForceClose()
        {
            // This is set first so the Closing handler lets Close() through.
            _parentClosing = true;
            if (_parent is not null)
            {
                if (_locationChangedHandler is not null) _parent.LocationChanged -= _locationChangedHandler;
                if (_sizeChangedHandler is not null) _parent.SizeChanged -= _sizeChangedHandler;
                if (_stateChangedHandler is not null) _parent.StateChanged -= _stateChangedHandler;
                _parent.IsVisibleChanged -= OnParentVisibleChanged;
            }
            IsVisibleChanged -= OnOwnVisibleChanged;
            // Removing the panel from the group clears the parent's reserve provider once no
            // panels remain.
            _group?.Remove(this);
            _group = null;
            // Close can throw if the window is already closing or closed. The failure is logged
            // and does not spread into the parent's Closed handler.
            try { Close(); }
            catch (Exception ex) { DiagLog.Warn("SnapWindow", $"ForceClose 실패: {ex.Message}"); }
        }

        /// <summary>
        /// 본창 창 상태 변경을 곁창이 따라가게 한다. 본창이 최소화되면 곁창도 숨긴다.
        /// </summary>
        private void OnParentStateChanged()
        {
            if (_parent is null) return;
            // Minimizing hides the panel. Restoring from a minimize shows it again. Any other
            // state change, such as maximize, only relays out panels that are visible.
            if (_parent.WindowState == WindowState.Minimized) HideWithParent();
            else if (_visibleWhenParentHid is not null) ShowWithParent();
            else if (IsVisible)
            {
                // Parent movement is allowed only in the Normal state. A maximized parent gets its
                // bounds refreshed in Relayout instead.
                _group?.Relayout(_parent.WindowState == WindowState.Normal);
                SyncPosition();
            }
        }

        public void SyncPosition()
        {
            // A minimized parent reports a position off screen, so the panel is left where it is.
            if (_parent is null || _parent.WindowState == WindowState.Minimized) return;

            try
            {
                if (SyncPositionPhysical())
                    return;
            }
            catch (Exception ex) { DiagLog.Warn("SnapWindow", $"물리 좌표 배치 실패 — DIP 로 대신: {ex.Message}"); }   // 아래 폴백이 이어받지만, 물리 경로가 깨진 이유는 진단에 남겨 둔다.

            // 핸들을 못 얻은 경우 — 구버전(DIP) 계산으로 되돌아간다
            SyncPositionDip();
        }

        /// <summary>
        /// All values here are in physical pixels. This lets the panel sit next to the parent even
        /// when the two are on monitors with different DPI.
        /// </summary>
        private bool SyncPositionPhysical()
        {
            if (_parent is null || _group is null) return false;

            // 본창의 실제 창 위치를 물리 픽셀로 직접 읽는다.
            IntPtr pHwnd = new WindowInteropHelper(_parent).Handle;
            if (pHwnd == IntPtr.Zero || !SnapWindowGroup.GetWindowRect(pHwnd, out var parentRectPhys))
                return false;

            // EnsureHandle creates the panel's handle if it does not exist yet, so placement can
            // work before the first Show.
            IntPtr pSelf = new WindowInteropHelper(this).EnsureHandle();
            if (pSelf == IntPtr.Zero)
                return false;

            var parentRect = new Rect(parentRectPhys.Left, parentRectPhys.Top,
                                      parentRectPhys.Right - parentRectPhys.Left,
                                      parentRectPhys.Bottom - parentRectPhys.Top);
            Rect workPhys = MonitorGeometry.GetWorkAreaPhysical(pHwnd);
            // Gap worked example: at 150% DPI the scale is 1.5, so the 10 DIP gap becomes 15
            // pixels.
            double scaleD = _group.ParentScale();
            double widthPx = _group.PanelWidthPx(this);
            var p = WindowFit.ComputeSnapPanelRect(parentRect, workPhys, widthPx,
                IsLeftSide, SnapWindowGroup.GapDip * scaleD, _group.OffsetFor(this));

            var target = p.Preferred;

            // Clamped is used only when the panel fits neither beside the parent nor on any
            // monitor. A spot beside the parent on a neighbouring monitor is kept.
            if (!p.FitsBeside && !SnapWindowGroup.IsInsideSomeWorkArea(p.Preferred))
            {
                // 옆에 맞는 자리가 없으면 작업 영역 안으로 당긴 자리를 쓴다
                target = p.Clamped;
            }
            else if (!workPhys.IsEmpty)
            {
                // Within one gap of a work-area edge, the panel snaps to that edge. Example at
                // scale 1.5: a left edge 12 pixels inside snaps, because 12 < 15.
                double eps = SnapWindowGroup.GapDip * scaleD;
                if (Math.Abs(target.Left - workPhys.Left) < eps) target.X = workPhys.Left;
                if (Math.Abs(target.Right - workPhys.Right) < eps) target.X = workPhys.Right - target.Width;
                if (Math.Abs(target.Top - workPhys.Top) < eps) target.Y = workPhys.Top;
            }

            double selfScale = SnapWindowGroup.DpiScale(pSelf);
            // Height is set in the panel's own DIPs, from its own DPI. Example: 1200 px at scale
            // 1.5 gives 800. This keeps WPF layout from resizing the window after SetWindowPos.
            // The value is at least 1.
            Height = Math.Max(1, target.Height / selfScale);

            // The flags leave z-order and activation untouched, so placing the panel never pulls
            // it above other windows or takes focus.
            SnapWindowGroup.SetWindowPos(pSelf, IntPtr.Zero, (int)Math.Round(target.X), (int)Math.Round(target.Y), (int)Math.Round(target.Width), (int)Math.Round(target.Height),
                SnapWindowGroup.SwpNoZOrder | SnapWindowGroup.SwpNoActivate | SnapWindowGroup.SwpNoOwnerZOrder);
            return true;
        }

        /// <summary>GetWindowRect/핸들을 쓸 수 없을 때 — 예전의 DIP 계산.</summary>
        private void SyncPositionDip()
        {
            if (_parent is null) return;

            // 곁창 높이는 본창 높이에 맞춘다
            Height = _parent.ActualHeight;

            double targetLeft;
            double targetTop;

            switch (_snapSide)
            {
                case "Left":
                    targetLeft = _parent.Left - Width - SnapWindowGroup.GapDip;
                    targetTop = _parent.Top;
                    break;
                default:   // "Right"
                    targetLeft = _parent.Left + _parent.Width + SnapWindowGroup.GapDip;
                    targetTop = _parent.Top;
                    break;
            }

            // 붙기(edge snap) — 작업 영역 가장자리 근처면 가장자리에 붙인다.
            var workArea = SystemParameters.WorkArea;

            if (Math.Abs(targetLeft - workArea.Left) < SnapWindowGroup.GapDip)
                targetLeft = workArea.Left;
            if (Math.Abs(targetTop - workArea.Top) < SnapWindowGroup.GapDip)
                targetTop = workArea.Top;
            if (Math.Abs(targetLeft + Width - workArea.Right) < SnapWindowGroup.GapDip)
                targetLeft = workArea.Right - Width;
            if (Math.Abs(targetTop + Height - workArea.Bottom) < SnapWindowGroup.GapDip)
                targetTop = workArea.Bottom - Height;

            Left = targetLeft;
            Top = targetTop;
        }

        protected static System.Windows.Media.Brush FindBrush(string key)
            => Application.Current?.TryFindResource(key) as System.Windows.Media.Brush
               ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>
    /// 한 본창에 붙은 곁창 여럿의 배치를 한곳에서 관리한다.
    /// </summary>
    internal sealed class SnapWindowGroup
    {
        /// <summary>스냅 간격(DIP).</summary>
        internal const double GapDip = 10.0;
        /// <summary>
        /// These are SetWindowPos flag bits from the Win32 API.
        /// </summary>
        internal const uint SwpNoSize = 0x0001;
        internal const uint SwpNoZOrder = 0x0004;
        internal const uint SwpNoActivate = 0x0010;
        internal const uint SwpNoOwnerZOrder = 0x0200;

        [StructLayout(LayoutKind.Sequential)]
        internal struct Rect32 { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hwnd, out Rect32 rect);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr hwnd);

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, SnapWindowGroup> Groups = new();
        private readonly Window _parent;
        private readonly System.Collections.Generic.List<SnapWindow> _panels = new();
        private bool _relayouting;

        private SnapWindowGroup(Window parent)
        {
            _parent = parent;

            // 본창이 최대화될 때 곁창 자리를 비워 두도록 예약 폭을 알려 준다.
            if (parent is FlowWindow fw)
                fw.MaximizeReserveProvider = ComputeReserve;
        }

        /// <summary>
        /// One group is kept per parent in a weak table, so the group lives only as long as the
        /// parent window does.
        /// </summary>
        internal static SnapWindowGroup For(Window parent) => Groups.GetValue(parent, p => new SnapWindowGroup(p));

        internal void Add(SnapWindow panel)
        {
            if (!_panels.Contains(panel)) _panels.Add(panel);
        }

        internal void Remove(SnapWindow panel)
        {
            _panels.Remove(panel);
            // The provider is cleared only if it still points at this group, so a provider that
            // was set elsewhere is not dropped.
            if (_panels.Count == 0 && _parent is FlowWindow fw && ReferenceEquals(fw.MaximizeReserveProvider?.Target, this))
                fw.MaximizeReserveProvider = null;
        }

        /// <summary>보이거나, 본창을 따라 잠시 숨겨진 곁창이면 자리를 차지하는 것으로 본다.</summary>
        private static bool IsShowing(SnapWindow p) => p.IsVisible || p.IsHiddenWithParent;

        /// <summary>본창의 DPI 배율. 핸들이 없으면 1.</summary>
        internal double ParentScale() => DpiScale(new WindowInteropHelper(_parent).Handle);

        internal static double DpiScale(IntPtr hwnd)
        {
            // 96 DPI is the scale of 1. If the handle is missing or the call fails, 1 is returned
            // and the values are treated as DIPs.
            try { uint d = hwnd == IntPtr.Zero ? 0 : GetDpiForWindow(hwnd); return d > 0 ? d / 96.0 : 1.0; }
            catch (EntryPointNotFoundException) { return 1.0; }   // Windows 10 1607 미만
        }

        /// <summary>곁창의 실제 창 폭(물리 픽셀).</summary>
        internal double PanelWidthPx(SnapWindow p)
        {
            IntPtr h = new WindowInteropHelper(p).Handle;
            if (h != IntPtr.Zero && GetWindowRect(h, out var r) && r.Right - r.Left > 0)
                return r.Right - r.Left;

            // An unset (NaN) Width falls back to ActualWidth. The result is at least 1, so it
            // never uses a zero width.
            double dip = !double.IsNaN(p.Width) && p.Width > 0 ? p.Width : p.ActualWidth;
            return Math.Max(1, dip) * ParentScale();   // 아직 핸들이 없다
        }

        /// <summary>이 창보다 먼저 붙은 같은 쪽 창들의 폭 합.</summary>
        internal double OffsetFor(SnapWindow panel)
        {
            double gap = GapDip * ParentScale();
            double offset = 0;
            // Only panels earlier in the list and on the same side add to the offset. Each one
            // adds its width plus one gap, for example (300 + 15) + (200 + 15) = 530 px.
            foreach (var other in _panels)
            {
                if (ReferenceEquals(other, panel)) break;
                if (other.IsLeftSide == panel.IsLeftSide && IsShowing(other))
                    offset += PanelWidthPx(other) + gap;
            }
            return offset;
        }

        /// <summary>곁에 붙은 창 전체의 자리(왼쪽 폭 합, 오른쪽 폭 합) — FlowWindow.MaximizeReserveProvider가 쓴다.</summary>
        internal (double left, double right) ComputeReserve()
        {
            double gap = GapDip * ParentScale();
            double left = 0, right = 0;
            foreach (var p in _panels)
            {
                if (!IsShowing(p)) continue;
                double width = PanelWidthPx(p) + gap;
                if (p.IsLeftSide) left += width;
                else right += width;
            }
            return (left, right);
        }

        /// <summary>
        /// 붙은 창 전체를 다시 맞춘다. full이면 곁창이 화면 밖으로 나갈 때 본창을 안으로 옮긴다.
        /// 본창이 최대화돼 있으면 최대화 영역을 다시 계산한다.
        /// </summary>
        internal void Relayout(bool full)
        {
            // Syncing positions can change the parent's location, which would call back into
            // Relayout. The flag stops that recursion.
            if (_relayouting) return;
            if (!_parent.IsVisible || _parent.WindowState == WindowState.Minimized) return;

            _relayouting = true;
            try
            {
                if (_parent.WindowState == WindowState.Maximized)
                {
                    if (_parent is FlowWindow fw) fw.RefreshMaximizedBounds();
                }
                else if (full) NudgeParentIntoView();

                // The list is copied because SyncPosition can end in ForceClose, which removes
                // panels while the loop is running.
                foreach (var p in _panels.ToArray())
                {
                    if (!p.IsVisible) continue;
                    p.SyncPosition();
                }
            }
            catch (Exception ex) { DiagLog.Warn("SnapWindow", $"곁창 묶음 배치 실패: {ex.Message}"); }
            finally { _relayouting = false; }
        }

        /// <summary>
        /// 곁창이 작업 영역 밖으로 나가면 본창을 안으로 옮긴다.
        /// 이 이동이 본창 LocationChanged → SyncPosition으로 곁창 자리까지 다시 맞춘다.
        /// </summary>
        private void NudgeParentIntoView()
        {
            IntPtr h = new WindowInteropHelper(_parent).Handle;
            if (h == IntPtr.Zero || !GetWindowRect(h, out var pr)) return;

            var parentRect = new Rect(pr.Left, pr.Top, pr.Right - pr.Left, pr.Bottom - pr.Top);
            Rect work = MonitorGeometry.GetWorkAreaPhysical(h);
            if (work.IsEmpty) return;

            double gap = GapDip * ParentScale();
            double leftAhead = 0, rightAhead = 0;
            bool fits = true;
            foreach (var p in _panels)
            {
                if (!p.IsVisible) continue;
                double width = PanelWidthPx(p);
                var pl = WindowFit.ComputeSnapPanelRect(parentRect, work, width, p.IsLeftSide, gap, OffsetFor(p));
                // The parent moves only if some panel fits neither beside it nor on another
                // monitor.
                if (!pl.FitsBeside && !IsInsideSomeWorkArea(pl.Preferred)) fits = false;
                if (p.IsLeftSide) leftAhead += width + gap;
                else rightAhead += width + gap;
            }
            if (fits) return;

            double shift = WindowFit.ComputeGroupShift(parentRect, work, leftAhead, rightAhead);
            // A shift of 0 means no move can fix it. The call returns without calling
            // SetWindowPos.
            if (shift == 0) return;
            // Only the horizontal position changes. The resulting LocationChanged moves the panels
            // after it.
            SetWindowPos(h, IntPtr.Zero, (int)(pr.Left + shift), pr.Top, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpNoOwnerZOrder);
            DiagLog.Info("SnapWindow", $"곁창이 화면 밖이라 본창을 {shift:0}px 옮겼습니다.");
        }

        /// <summary>가장 가까운 모니터의 작업 영역 안에 온전히 들어가는가.</summary>
        internal static bool IsInsideSomeWorkArea(Rect physical)
        {
            if (!MonitorGeometry.TryGetNearestWorkArea(physical, out var w)) return false;
            // A tolerance of half a pixel absorbs rounding from DPI scaling, so an edge that
            // touches exactly still counts as inside.
            return physical.Left >= w.Left - 0.5 && physical.Top >= w.Top - 0.5
                && physical.Right <= w.Right + 0.5 && physical.Bottom <= w.Bottom + 0.5;
        }
    }
}

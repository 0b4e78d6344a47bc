/*
 * Finds monitors, their work areas, bounds and DPI scale through Win32 calls, and converts
 * rectangles between physical pixels and DIPs. It also moves windows that fell off every monitor
 * back into view, and converts saved workspace coordinates (relative to a work area) to screen
 * coordinates and back. Native-backed methods resolve a monitor handle first (MonitorFor or
 * MonitorFromRect), then read MONITORINFO or GetDpiForMonitor. They log failures and fall back to
 * defaults: the system work area, a scale of 1, Rect.Empty, or false. Overloads that take lists of
 * monitor rectangles repeat the same overlap, reachability and rescue rules without any native
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using DorraTra.Core.Logging;
using DorraTra.UI.Interop;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace DorraTra.UI.Services;

public static class MonitorGeometry
{
    /// <summary>
    /// On systems that lack this export, the call throws EntryPointNotFoundException, which
    /// SystemDpiScale catches.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
    private static extern uint GetDpiForSystem();

    /// <summary>OS 시스템 DPI 배율. 조회할 수 없으면 1.</summary>
    public static double SystemDpiScale()
    {
        try
        {
            uint dpi = GetDpiForSystem();
            // 96 DPI is 100% scaling, so 144 gives 1.5; a result of 0 falls back to 1.
            return dpi > 0 ? dpi / 96.0 : 1.0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "GetDpiForSystem 없음 — 배율 1: " + ex.Message);
            return 1.0;
        }
    }

    /// <summary>px 사각형이 어떤 모니터에든 걸리는지.</summary>
    public static bool IsOnAnyMonitor(WpfRect physicalRect)
    {
        // Degenerate or NaN-positioned rectangles never count as on a monitor.
        if (physicalRect.IsEmpty || physicalRect.Width <= 0 || physicalRect.Height <= 0)
            return false;
        if (double.IsNaN(physicalRect.X) || double.IsNaN(physicalRect.Y))
            return false;
        NativeWindowing.RECT probe = ToRECT(physicalRect);
        try
        {
            // With MONITOR_DEFAULTTONULL the call returns a zero handle only when the rectangle
            // meets no monitor at all.
            return NativeWindowing.MonitorFromRect(ref probe, NativeWindowing.MONITOR_DEFAULTTONULL)
                   != IntPtr.Zero;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "MonitorFromRect 실패: " + ex.Message);
            return true;   // 가드 실패는 복원 쪽 부담 — 위치를 지키는 쪽으로 판정
        }
    }

    /// <summary>창이 걸린 모니터의 작업 영역을 DIP로 돌려준다(작업표시줄 제외). 조회에 실패하면 시스템 작업 영역.</summary>
    public static Rect GetWorkArea(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A window without a handle yet passes zero, and MonitorFor then picks the primary
        // monitor.
        nint hmon = MonitorFor(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        if (!TryGetWorkAreaPhysical(hmon, out var px))
            return SystemParameters.WorkArea;
        // Divides by the monitor's own scale; a work area of 2880x1800 px at 1.5 comes out as
        // 1920x1200 DIP.
        return Scale(px, 1.0 / GetMonitorScale(hmon));
    }

    /// <summary>anchor 창이 걸린 모니터(없으면 주 모니터)의 작업 영역을 <paramref name="positioned"/>의 DPI 기준 DIP로 돌려준다.</summary>
    public static Rect GetWorkAreaFor(Window? anchor, System.Windows.Media.Visual positioned)
        => GetWorkAreaFor(
            anchor is null ? IntPtr.Zero
                           : new System.Windows.Interop.WindowInteropHelper(anchor).Handle,
            positioned);

    /// <summary>창이 걸린 모니터의 작업 영역을 그 창의 DPI 기준 DIP로 돌려준다.</summary>
    public static Rect GetWorkAreaFor(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The window serves both as the anchor that picks the monitor and as the visual whose DPI
        // converts the result.
        return GetWorkAreaFor(window, window);
    }

    /// <summary>hwnd가 걸린 모니터의 작업 영역을 <paramref name="positioned"/>의 DPI로 DIP로 돌려준다.</summary>
    public static Rect GetWorkAreaFor(nint anchorHwnd, System.Windows.Media.Visual positioned)
    {
        ArgumentNullException.ThrowIfNull(positioned);
        nint hmon = MonitorFor(anchorHwnd);
        if (!TryGetWorkAreaPhysical(hmon, out var px))
            return SystemParameters.WorkArea;
        double scale;
        try
        {
            // Uses the DPI that WPF reports for the positioned visual rather than the monitor's,
            // so the result is in that visual's DIP units.
            scale = System.Windows.Media.VisualTreeHelper.GetDpi(positioned).DpiScaleX;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "GetDpi 실패: " + ex.Message);
            scale = GetMonitorScale(hmon);
        }
        // A zero or NaN scale would divide by zero or poison the result, so it falls back to 1.
        if (scale <= 0 || double.IsNaN(scale)) scale = 1.0;
        return Scale(px, 1.0 / scale);
    }

    /// <summary>hwnd가 걸린 모니터의 작업 영역을 물리 픽셀로 돌려준다. 모니터 없으면 Rect.Empty.</summary>
    public static Rect GetWorkAreaPhysical(nint hwnd)
        => TryGetWorkAreaPhysical(MonitorFor(hwnd), out var px) ? px : Rect.Empty;

    /// <summary>물리 사각형의 타이틀바 프로브가 어떤 모니터에든 걸리는지.</summary>
    public static bool IsReachable(WpfRect physicalRect)
    {
        // Only the title-bar strip is tested. A window whose body is visible but whose top edge is
        // off every monitor counts as unreachable.
        if (physicalRect.IsEmpty || physicalRect.Width <= 0 || physicalRect.Height <= 0)
            return false;
        return IsOnAnyMonitor(TitleProbe(physicalRect));
    }

    /// <summary>물리 사각형이 어느 모니터에도 닿지 않으면, 가장 가까운 모니터(없으면 주 모니터)의 작업 영역 중앙에 넣은 물리 사각형. 닿아 있으면 null.</summary>
    public static WpfRect? ComputeRescue(WpfRect physicalRect)
    {
        if (physicalRect.IsEmpty || physicalRect.Width <= 0 || physicalRect.Height <= 0)
            return null;
        // A rectangle whose title strip is reachable needs no rescue.
        if (IsReachable(physicalRect)) return null;
        // Tries the monitor nearest the rectangle first, then the primary monitor. With neither
        // available there is nothing to rescue into.
        if (!TryGetNearestWorkArea(physicalRect, out var work)
            && !TryGetWorkAreaPhysical(MonitorFor(IntPtr.Zero), out work))
            return null;
        // The size is clamped to the work area and then centred. For example, 3000x1000 in a
        // 1920x1040 work area at the origin becomes 1920x1000 at (0, 20).
        double width = System.Math.Min(physicalRect.Width, work.Width);
        double height = System.Math.Min(physicalRect.Height, work.Height);
        return new Rect(
            System.Math.Round(work.Left + (work.Width - width) / 2),
            System.Math.Round(work.Top + (work.Height - height) / 2),
            width,
            height);
    }

    /// <summary>물리 사각형에 가장 가까운 모니터의 작업 영역. workPx가 물리 픽셀.</summary>
    internal static bool TryGetNearestWorkArea(WpfRect physicalRect, out WpfRect workPx)
    {
        workPx = Rect.Empty;
        try
        {
            NativeWindowing.RECT probe = ToRECT(physicalRect);
            // MONITOR_DEFAULTTONEAREST returns a monitor even for rectangles far off screen.
            nint hmon = NativeWindowing.MonitorFromRect(
                ref probe, NativeWindowing.MONITOR_DEFAULTTONEAREST);
            return TryGetWorkAreaPhysical(hmon, out workPx);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "가까운 모니터 조회 실패: " + ex.Message);
            return false;
        }
    }

    /// <summary>해당 hmon의 작업 영역을 물리 픽셀로 읽는다. 실패 시 false.</summary>
    internal static bool TryGetWorkAreaPhysical(nint hmon, out WpfRect px)
    {
        px = Rect.Empty;
        if (hmon == IntPtr.Zero) return false;
        try
        {
            // GetMonitorInfo requires cbSize to be set to the struct size before the call.
            var info = new NativeWindowing.MONITORINFO
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeWindowing.MONITORINFO>()
            };
            if (!NativeWindowing.GetMonitorInfo(hmon, ref info)) return false;
            // rcWork is the monitor area minus the taskbar, in virtual-screen pixels.
            px = new Rect(info.rcWork.Left, info.rcWork.Top,
                          info.rcWork.Width, info.rcWork.Height);
            // A zero-sized work area is reported as a failure, and px keeps the degenerate
            // rectangle.
            return px.Width > 0 && px.Height > 0;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "GetMonitorInfo 실패: " + ex.Message);
            return false;
        }
    }

    /// <summary>물리 픽셀 좌표에 가장 가까운 모니터의 DPI 배율(dip = px / scale). API가 없으면 시스템값.</summary>
    public static double ScaleForPhysical(Rect physicalRect)
    {
        try
        {
            NativeWindowing.RECT probe = ToRECT(physicalRect);
            nint hmon = NativeWindowing.MonitorFromRect(
                ref probe, NativeWindowing.MONITOR_DEFAULTTONEAREST);
            // Uses the nearest monitor's scale; only a missing native entry point falls back to
            // the system DPI.
            return GetMonitorScale(hmon);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return SystemDpiScale();
        }
    }

    /// <summary>모니터 실효 DPI 배율(100% = 1.0). x축 기준.</summary>
    internal static double GetMonitorScale(nint hmon)
    {
        if (hmon == IntPtr.Zero) return 1.0;
        try
        {
            // DPI type 0 requests the effective DPI, and a return of 0 (S_OK) means the value is
            // valid. Only the x value is used.
            if (NativeWindowing.GetDpiForMonitor(hmon, 0, out uint dpix, out _) == 0 && dpix > 0)
                return dpix / 96.0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        return 1.0;
    }

    /// <summary>
    /// RECT stores edges, not sizes, so each edge is rounded separately. For example, Left 10.4 and
    /// Width 100.2 give Left 10 and Right 111. Math.Round sends halves to the even integer.
    /// </summary>
    internal static NativeWindowing.RECT ToRECT(WpfRect r)
        => new((int)System.Math.Round(r.Left), (int)System.Math.Round(r.Top),
               (int)System.Math.Round(r.Right), (int)System.Math.Round(r.Bottom));

    /// <summary>
    /// Scales the position as well as the size, so the result is in the target unit space.
    /// </summary>
    private static Rect Scale(Rect r, double f)
        => new(r.X * f, r.Y * f, r.Width * f, r.Height * f);

    /// <summary>창(hwnd)이 걸린 모니터의 전체 영역(물리 픽셀). 모니터 핸들 없으면 Rect.Empty.</summary>
    public static WpfRect GetMonitorBoundsPhysical(nint hwnd)
    {
        // Unlike the work area, rcMonitor includes the taskbar.
        nint hmon = MonitorFor(hwnd);
        if (hmon == IntPtr.Zero) return Rect.Empty;
        try
        {
            var info = new NativeWindowing.MONITORINFO
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeWindowing.MONITORINFO>()
            };
            if (!NativeWindowing.GetMonitorInfo(hmon, ref info)) return Rect.Empty;
            return new Rect(info.rcMonitor.Left, info.rcMonitor.Top,
                            info.rcMonitor.Width, info.rcMonitor.Height);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "GetMonitorInfo(전체) 실패: " + ex.Message);
            return Rect.Empty;
        }
    }

    /// <summary>창이 걸린 모니터의 전체 영역을 DIP로 돌려준다(작업표시줄 포함).</summary>
    public static WpfRect GetMonitorBounds(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        var px = GetMonitorBoundsPhysical(new System.Windows.Interop.WindowInteropHelper(window).Handle);
        if (px.IsEmpty)
            return new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
        double scale;
        try
        {
            // Uses the window's own DPI. On failure it uses 1.0, not the monitor scale used by
            // GetWorkAreaFor.
            scale = System.Windows.Media.VisualTreeHelper.GetDpi(window).DpiScaleX;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "GetDpi 실패: " + ex.Message);
            scale = 1.0;
        }
        if (scale <= 0 || double.IsNaN(scale)) scale = 1.0;
        return Scale(px, 1.0 / scale);
    }

    /// <summary>rect(화면 좌표, 물리 픽셀)의 가로·세로가 모니터와 실제로 겹치는지. Empty/width·height 0 = false.</summary>
    public static bool IsOnAnyMonitor(WpfRect rect, IEnumerable<WpfRect> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (!IsUsableRect(rect)) return false;
        foreach (var m in monitors)
        {
            if (!IsUsableRect(m)) continue;
            // Strict comparisons mean edges that only touch do not overlap; a rect whose Right
            // equals a monitor's Left of 1920 is not on it.
            if (rect.Left < m.Right && rect.Right > m.Left &&
                rect.Top < m.Bottom && rect.Bottom > m.Top)
                return true;
        }
        return false;
    }

    /// <summary>rect의 타이틀바 프로브(좌우를 들인 상단 최대 32px 띠)가 모니터에 닿는지.</summary>
    public static bool IsReachable(WpfRect rect, IEnumerable<WpfRect> monitors)
        => IsUsableRect(rect) && IsOnAnyMonitor(TitleProbe(rect), monitors);

    /// <summary>rect가 어떤 작업 영역에도 안 걸리면 가장 가까운 작업 영역 중앙으로 옮긴 사각형 반환. 걸려 있으면 null.</summary>
    public static WpfRect? ComputeRescue(WpfRect rect, IReadOnlyList<WpfRect> workAreas)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        if (!IsUsableRect(rect)) return null;
        if (IsReachable(rect, workAreas)) return null;
        // No usable work area in the list means no rescue.
        if (PickWorkAreaFor(rect, workAreas) is not { } best) return null;
        // Clamps and centres the same way as the physical ComputeRescue overload.
        double width = System.Math.Min(rect.Width, best.Width);
        double height = System.Math.Min(rect.Height, best.Height);
        return new Rect(
            System.Math.Round(best.Left + (best.Width - width) / 2),
            System.Math.Round(best.Top + (best.Height - height) / 2),
            width,
            height);
    }

    /// <summary>rect 중심에서 가장 가까운(제곱거리) 작업 영역. 동점은 목록 앞선 항목이 이김.</summary>
    public static WpfRect? PickWorkAreaFor(WpfRect rect, IReadOnlyList<WpfRect> workAreas)
    {
        ArgumentNullException.ThrowIfNull(workAreas);
        WpfRect? best = null;
        double bestDist = double.MaxValue;
        // An unusable rect has no real centre, so its X and Y serve as the reference point.
        WpfPoint center = IsUsableRect(rect)
            ? new WpfPoint(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2)
            : new WpfPoint(rect.X, rect.Y);
        foreach (var wa in workAreas)
        {
            if (!IsUsableRect(wa)) continue;
            // Gives the horizontal gap from the point to the area, or 0 when the point lies within
            // its span. A centre at x 2500 against an area spanning 0 to 1920 gives 580, or
            // 336,400 squared.
            double dx = System.Math.Max(System.Math.Max(wa.Left - center.X, 0), center.X - wa.Right);
            double dy = System.Math.Max(System.Math.Max(wa.Top - center.Y, 0), center.Y - wa.Bottom);
            double dist = dx * dx + dy * dy;
            if (dist < bestDist)   // 엄격 <: 동점이면 앞선 항목 유지
            {
                bestDist = dist;
                best = wa;
            }
        }
        return best;
    }

    /// <summary>타이틀바 프로브: 좌우를 최대 16px(폭의 1/4까지) 들이고, 위에서 최대 32px 높이.</summary>
    private static WpfRect TitleProbe(WpfRect r)
    {
        // A 40 px wide rect gets an inset of 10 and a 20 px probe; a 200 px wide one gets an inset
        // of 16 and a 168 px probe.
        double inset = System.Math.Min(16, r.Width / 4);
        return new WpfRect(
            r.Left + inset,
            r.Top,
            System.Math.Max(1, r.Width - inset * 2),
            System.Math.Max(1, System.Math.Min(32, r.Height)));
    }

    private static bool IsUsableRect(WpfRect r)
    {
        if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) return false;
        // NaN positions and infinite sizes would make every overlap and distance comparison
        // meaningless, so they are excluded.
        return !double.IsNaN(r.X) && !double.IsNaN(r.Y) &&
               !double.IsInfinity(r.Width) && !double.IsInfinity(r.Height);
    }

    /// <summary>저장된 작업공간 좌표(px)를 그 좌표에 가까운 모니터의 작업 영역 오프셋만큼 옮겨 화면 좌표로.</summary>
    internal static WpfRect WorkspaceToScreen(WpfRect workspaceRect)
    {
        // The offset is the work area origin minus the monitor origin. With a 48 px taskbar on the
        // left, a saved X of 100 becomes a screen X of 148.
        if (!TryGetWorkspaceOffset(workspaceRect, out double dx, out double dy))
            return workspaceRect;
        return OffsetBy(workspaceRect, dx, dy);
    }

    /// <summary>화면 좌표(px, virtual-screen) Rect를 저장용 작업공간 좌표로.</summary>
    internal static WpfRect ScreenToWorkspace(WpfRect screenRect)
    {
        // This is the inverse of WorkspaceToScreen. A round trip restores the rect when both
        // lookups land on the same monitor.
        if (!TryGetWorkspaceOffset(screenRect, out double dx, out double dy))
            return screenRect;
        return OffsetBy(screenRect, -dx, -dy);
    }

    /// <summary>순수 변환(모니터 조회 없음): toScreen이면 (work - monitor)만큼 더하고, 아니면 뺀다.</summary>
    internal static WpfRect ApplyWorkspaceOffset(WpfRect r, WpfRect work, WpfRect monitor, bool toScreen)
    {
        // This does the same arithmetic as TryGetWorkspaceOffset, but on rectangles supplied by
        // the caller.
        double dx = work.Left - monitor.Left;
        double dy = work.Top - monitor.Top;
        return toScreen ? OffsetBy(r, dx, dy) : OffsetBy(r, -dx, -dy);
    }

    private static WpfRect OffsetBy(WpfRect r, double dx, double dy)
        => (dx == 0 && dy == 0) ? r : new WpfRect(r.X + dx, r.Y + dy, r.Width, r.Height);

    /// <summary>rect에 가장 가까운 모니터의 작업 영역 오프셋(dx, dy, px). 조회 실패면 false.</summary>
    private static bool TryGetWorkspaceOffset(WpfRect rect, out double dx, out double dy)
    {
        dx = dy = 0;
        // Empty and NaN rects are rejected before ToRECT would round and cast them to int.
        if (rect.IsEmpty || double.IsNaN(rect.X) || double.IsNaN(rect.Y)) return false;
        try
        {
            var probe = ToRECT(rect);
            nint hmon = NativeWindowing.MonitorFromRect(ref probe, NativeWindowing.MONITOR_DEFAULTTONEAREST);
            if (hmon == IntPtr.Zero) return false;
            var info = new NativeWindowing.MONITORINFO
            {
                cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeWindowing.MONITORINFO>()
            };
            if (!NativeWindowing.GetMonitorInfo(hmon, ref info)) return false;
            dx = info.rcWork.Left - info.rcMonitor.Left;   // 왼쪽 작업표시줄 폭
            dy = info.rcWork.Top - info.rcMonitor.Top;     // 위쪽 작업표시줄 높이
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "작업 공간 오프셋 조회 실패: " + ex.Message);
            return false;
        }
    }

    internal static nint MonitorFor(nint hwnd)
    {
        try
        {
            // A real window maps to the monitor it overlaps most, or the nearest one.
            if (hwnd != IntPtr.Zero)
                return NativeWindowing.MonitorFromWindow(hwnd,
                    NativeWindowing.MONITOR_DEFAULTTONEAREST);
            // With no window, point (0,0) and MONITOR_DEFAULTTOPRIMARY select the primary monitor.
            var pt = default(NativeWindowing.POINT);
            return NativeWindowing.MonitorFromPoint(pt,
                NativeWindowing.MONITOR_DEFAULTTOPRIMARY);
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(MonitorGeometry), "MonitorFromWindow 실패: " + ex.Message);
            // Callers treat a zero handle as no monitor and take their own fallback.
            return IntPtr.Zero;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace DorraTra.UI.Services;

/// <summary>
/// Geometry helpers that keep windows inside the work area of their monitor: fitting, pulling inside, capping the
/// size, snapping to edges and to neighbouring windows, and placing snap panels beside a parent window.
/// </summary>
public static class WindowFit
{
    /// <summary>
    /// Shrinks <paramref name="windowPx"/> to fit <paramref name="workPx"/> and moves it inside. Null when either rect
    /// is unusable or the window already fits.
    /// </summary>
    public static Rect? FitInside(Rect windowPx, Rect workPx)
    {
        if (!IsUsable(windowPx) || !IsUsable(workPx)) return null;

        // The half-pixel tolerance keeps a window that is over by only a rounding error, such as
        // 1920.4 against 1920, from being resized.
        bool tooWide = windowPx.Width > workPx.Width + 0.5;
        bool tooTall = windowPx.Height > workPx.Height + 0.5;
        if (!tooWide && !tooTall) return null;

        double width = Math.Min(windowPx.Width, workPx.Width);
        double height = Math.Min(windowPx.Height, workPx.Height);
        // If the window is wider than the area, Clamp returns the lower bound, so the left or top
        // edge stays visible. Here the width was already shrunk, so the range is normally valid.
        double x = Clamp(windowPx.X, workPx.Left, workPx.Right - width);
        double y = Clamp(windowPx.Y, workPx.Top, workPx.Bottom - height);
        return new Rect(Math.Round(x), Math.Round(y), Math.Round(width), Math.Round(height));
    }

    /// <summary>
    /// Moves <paramref name="windowPx"/> inside <paramref name="workPx"/> without resizing it. Null when either rect
    /// is unusable or the window is already inside.
    /// </summary>
    public static Rect? PullInside(Rect windowPx, Rect workPx)
    {
        if (!IsUsable(windowPx) || !IsUsable(workPx)) return null;

        double x = Clamp(windowPx.X, workPx.Left, workPx.Right - windowPx.Width);
        double y = Clamp(windowPx.Y, workPx.Top, workPx.Bottom - windowPx.Height);
        // A move of under half a pixel on both axes counts as already inside.
        if (Math.Abs(x - windowPx.X) < 0.5 && Math.Abs(y - windowPx.Y) < 0.5) return null;

        // Only the position is rounded; the size is returned exactly as given.
        return new Rect(Math.Round(x), Math.Round(y), windowPx.Width, windowPx.Height);
    }

    /// <summary>
    /// The maximized bounds inside <paramref name="workPx"/> with space reserved on the left and right. A reserve is
    /// dropped (right first, then left) when it would leave less than <paramref name="minWidth"/>.
    /// </summary>
    public static Rect ComputeMaximizedBounds(Rect workPx, double reserveLeft, double reserveRight, double minWidth)
    {
        // An unusable work area is returned unchanged, with no reserves applied.
        if (!IsUsable(workPx)) return workPx;

        double left = Math.Max(0, Sanitize(reserveLeft));
        double right = Math.Max(0, Sanitize(reserveRight));
        double min = Math.Max(1, Sanitize(minWidth));

        // The order matters: the right reserve is dropped before the left one. Example: width
        // 1000, left 300, right 300, min 500 gives 400, so right becomes 0, then 700 is enough and
        // left stays.
        if (workPx.Width - left - right < min) right = 0;
        if (workPx.Width - left - right < min) left = 0;

        return new Rect(workPx.Left + left, workPx.Top, workPx.Width - left - right, workPx.Height);
    }

    /// <summary>
    /// Places a panel of <paramref name="panelWidth"/> beside <paramref name="parentPx"/>, returning both the preferred
    /// rect and the rect clamped into <paramref name="workPx"/>.
    /// </summary>
    public static SnapPlacement ComputeSnapPanelRect(Rect parentPx, Rect workPx, double panelWidth, bool leftSide,
                                                     double gap, double offset = 0)
    {
        double width = Math.Max(1, Sanitize(panelWidth));
        double spacing = Math.Max(0, Sanitize(gap));
        double shift = Math.Max(0, Sanitize(offset));

        // On the left side, the panel's right edge sits gap plus offset away from the parent.
        // Example: parent left 500, gap 8, offset 0, width 300 gives x = 192.
        double x = leftSide ? parentPx.Left - spacing - shift - width : parentPx.Right + spacing + shift;
        Rect preferred = new Rect(x, parentPx.Top, width, Math.Max(1, parentPx.Height));
        // With no usable work area, both rects are the same, so FitsBeside reports true.
        if (!IsUsable(workPx)) return new SnapPlacement(preferred, preferred);

        // Only the height is reduced to fit. The width always stays the requested panel width,
        // even if the work area is narrower.
        double height = Math.Min(preferred.Height, workPx.Height);
        double clampedX = Clamp(preferred.X, workPx.Left, workPx.Right - width);
        double clampedY = Clamp(preferred.Y, workPx.Top, workPx.Bottom - height);
        Rect clamped = new Rect(clampedX, clampedY, width, height);
        return new SnapPlacement(preferred, clamped);
    }

    /// <summary>
    /// Horizontal shift of <paramref name="parentPx"/> so that it, together with the space needed on its left and
    /// right, fits in <paramref name="workPx"/>. When the group is wider than the work area it is centred. Zero when
    /// no shift of at least one pixel is needed.
    /// </summary>
    public static double ComputeGroupShift(Rect parentPx, Rect workPx, double leftNeed, double rightNeed)
    {
        if (!IsUsable(parentPx) || !IsUsable(workPx)) return 0;

        double left = Math.Max(0, Sanitize(leftNeed));
        double right = Math.Max(0, Sanitize(rightNeed));
        double total = left + parentPx.Width + right;

        double newLeft;
        if (total <= workPx.Width + 0.5)
        {
            double groupLeft = parentPx.Left - left;
            double groupRight = parentPx.Right + right;
            if (groupLeft < workPx.Left) newLeft = parentPx.Left + (workPx.Left - groupLeft);
            else if (groupRight > workPx.Right) newLeft = parentPx.Left - (groupRight - workPx.Right);
            else return 0;
        }
        else
        {
            // Centres the whole group and then offsets by the left need. Example: work 0..1000,
            // parent 600 wide, needs 300 and 300 give total 1200 and newLeft = 0 - 100 + 300 =
            // 200, so the group spans -100..1300.
            newLeft = workPx.Left + (workPx.Width - total) / 2 + left;
            // A parent at least as wide as the work area is pinned to its left edge, because the
            // clamp range would be empty.
            newLeft = parentPx.Width >= workPx.Width
                ? workPx.Left
                : Clamp(newLeft, workPx.Left, workPx.Right - parentPx.Width);
        }

        double shiftBy = Math.Round(newLeft - parentPx.Left);
        // A shift under one pixel is reported as exactly 0, so callers can test for zero instead
        // of comparing floats.
        return Math.Abs(shiftBy) < 1 ? 0 : shiftBy;
    }

    /// <summary>
    /// The largest size allowed inside <paramref name="work"/>: <paramref name="fraction"/> of it, less
    /// <paramref name="margin"/>. Infinite when the area is unusable.
    /// </summary>
    /// <param name="fraction">
    /// Use at most this fraction of <paramref name="work"/> (0 &lt; fraction ≤ 1). Values outside that range (including
    /// NaN) mean "the whole area".
    /// </param>
    public static Size CapSize(Rect work, double fraction = 1, double margin = 0)
    {
        if (!IsUsable(work)) return new Size(double.PositiveInfinity, double.PositiveInfinity);

        // Any fraction outside (0, 1], or NaN, falls back to the whole area.
        double share = double.IsNaN(fraction) || fraction <= 0 || fraction > 1 ? 1 : fraction;
        double keep = Math.Max(0, Sanitize(margin));
        // Flooring keeps the cap at whole pixels, and the minimum of 1 keeps it positive even when
        // the margin exceeds the area.
        return new Size(Math.Max(1, Math.Floor(work.Width * share - keep)),
                        Math.Max(1, Math.Floor(work.Height * share - keep)));
    }

    /// <summary>
    /// Caps <paramref name="window"/>'s <see cref="FrameworkElement.MaxWidth"/> / <see cref="FrameworkElement.MaxHeight"/>
    /// to the work area of its monitor, and keeps the cap current as the window moves between monitors or changes DPI.
    /// Dispose the result to stop.
    /// </summary>
    /// <param name="fraction">
    /// Use at most this fraction of the work area (0 &lt; fraction ≤ 1). Values outside that range (including
    /// NaN) mean "the whole area".
    /// </param>
    /// <param name="margin">Keep this much space clear of each cap edge.</param>
    /// <param name="capWidth">False leaves <see cref="FrameworkElement.MaxWidth"/> alone — for windows that grow horizontally.</param>
    /// <param name="capHeight">False leaves <see cref="FrameworkElement.MaxHeight"/> alone.</param>
    public static IDisposable CapToWorkArea(Window window, double fraction = 1 + 0.0, double margin = 0,
                                            bool capWidth = true, bool capHeight = true)
    {
        ArgumentNullException.ThrowIfNull(window);

        void Refresh()
        {
            try
            {
                // Without a handle the window's own monitor can't be resolved yet, so the owner is
                // used for the first cap.
                Rect work = new WindowInteropHelper(window).Handle != IntPtr.Zero
                    ? MonitorGeometry.GetWorkAreaFor(window)
                    : MonitorGeometry.GetWorkAreaFor(window.Owner, window);
                Size cap = CapSize(work, fraction, margin);
                // An infinite cap, which comes from an unusable work area, leaves the current
                // MaxWidth or MaxHeight untouched.
                if (capWidth && !double.IsInfinity(cap.Width)) window.MaxWidth = cap.Width;
                if (capHeight && !double.IsInfinity(cap.Height)) window.MaxHeight = cap.Height;
            }
            // Sizing is chrome — never worth faulting a window open. A failure here just leaves the previous cap.
            catch (Exception ex) { Core.Logging.DiagLog.Warn("WindowFit.CapToWorkArea", ex.Message ?? ""); }
        }

        // Before the handle exists the owner's work area is used; once the window is initialized and whenever its
        // DPI changes, the cap is refreshed from the window's own monitor.
        EventHandler onSource       = delegate { Refresh(); };
        DpiChangedEventHandler onDpi = delegate { Refresh(); };

        // Runs once right away so the cap is in place before the window is first shown or
        // measured.
        Refresh();
        window.SourceInitialized += onSource;
        window.DpiChanged        += onDpi;

        // The cap can only change when the work area does. LocationChanged also fires on a same-monitor move,
        // so skip moves that don't change the work area.
        Rect last = Rect.Empty;
        EventHandler onMove = delegate
        {
            try
            {
                // Moves made before the handle exists are ignored; SourceInitialized covers that
                // period.
                if (new WindowInteropHelper(window).Handle == IntPtr.Zero) return;

                Rect work = MonitorGeometry.GetWorkAreaFor(window);
                if (work == last) return;
                last = work;
                Refresh();
            }
            catch (Exception ex) { Core.Logging.DiagLog.Warn("WindowFit.CapToWorkArea", ex.Message ?? ""); }
        };
        window.LocationChanged += onMove;

        // Handlers are removed only through this object. If it is never disposed, the window keeps
        // the closures.
        return new Unhook(() =>
        {
            window.SourceInitialized -= onSource;
            window.DpiChanged        -= onDpi;
            window.LocationChanged   -= onMove;
        });
    }

    /// <summary>
    /// Moves <paramref name="window"/> flush to any work-area edge it is within <paramref name="threshold"/> of.
    /// </summary>
    public static Rect SnapToEdges(Rect window, Rect work, double threshold = 20)
    {
        if (!IsUsable(window) || !IsUsable(work)) return window;

        double snap = Math.Max(0, Sanitize(threshold));
        double x = window.X;
        double y = window.Y;

        // Snaps both windows already past an edge and windows within the threshold inside it. The
        // right and bottom checks run last, so they win when both fire.
        if (x < work.Left + snap) x = work.Left;
        if (y < work.Top + snap) y = work.Top;
        if (x + window.Width > work.Right - snap) x = work.Right - window.Width;
        if (y + window.Height > work.Bottom - snap) y = work.Bottom - window.Height;

        return new Rect(x, y, window.Width, window.Height);
    }

    /// <summary>Snaps a shown window to the edges of its monitor's work area.</summary>
    public static void SnapToEdges(Window window, double threshold = 20)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (new WindowInteropHelper(window).Handle == IntPtr.Zero) return;

        Rect work = MonitorGeometry.GetWorkAreaFor(window);
        double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0) return;

        Rect snapped = SnapToEdges(new Rect(window.Left, window.Top, width, height), work, threshold);
        // Writes happen only on a real change, so a snap that moves nothing does not touch Left or
        // Top.
        if (Math.Abs(snapped.X - window.Left) > 0.1) window.Left = snapped.X;
        if (Math.Abs(snapped.Y - window.Top) > 0.1) window.Top = snapped.Y;
    }

    /// <summary>
    /// Snaps <paramref name="window"/> to the work-area edges and to the edges of <paramref name="others"/> that lie
    /// within <paramref name="threshold"/>.
    /// </summary>
    public static Rect SnapNear(Rect window, Rect work, IEnumerable<Rect>? others = null, double threshold = 20)
    {
        if (!IsUsable(window)) return window;

        double snap = Math.Max(0, Sanitize(threshold));
        double width = window.Width;
        double height = window.Height;
        double x = window.X;
        double y = window.Y;

        if (IsUsable(work))
        {
            // Unlike the edge-only overload, this uses absolute distance, so it snaps only near an
            // edge and does not pull back a window that is far outside.
            if (Math.Abs(x - work.Left) < snap) x = work.Left;
            if (Math.Abs(y - work.Top) < snap) y = work.Top;
            if (Math.Abs(x + width - work.Right) < snap) x = work.Right - width;
            if (Math.Abs(y + height - work.Bottom) < snap) y = work.Bottom - height;
        }

        if (others != null)
        {
            foreach (Rect other in others)
            {
                if (!IsUsable(other)) continue;

                // Edges are re-read for each neighbour, so a later neighbour sees, and can
                // override, the snap made for an earlier one.
                double left = x;
                double top = y;
                double right = x + width;
                double bottom = y + height;

                // Side by side: join the facing vertical edges.
                if (top < other.Bottom && bottom > other.Top)
                {
                    if (Math.Abs(right - other.Left) < snap) x = other.Left - width;
                    else if (Math.Abs(left - other.Right) < snap) x = other.Right;
                }

                // Stacked: join the facing horizontal edges.
                if (left < other.Right && right > other.Left)
                {
                    if (Math.Abs(bottom - other.Top) < snap) y = other.Top - height;
                    else if (Math.Abs(top - other.Bottom) < snap) y = other.Bottom;
                }

                // Aligns tops and lefts within half the threshold. This runs after the edge joins
                // and can override them.
                if (Math.Abs(top - other.Top) < snap / 2) y = other.Top;
                if (Math.Abs(left - other.Left) < snap / 2) x = other.Left;
            }
        }

        return new Rect(x, y, width, height);
    }

    /// <summary>Snaps a shown window to its work area and to the other visible windows.</summary>
    public static void SnapNear(Window window, IEnumerable<Window>? others = null, double threshold = 20)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (new WindowInteropHelper(window).Handle == IntPtr.Zero) return;

        // Prefers the set Width or Height over the Actual size, unlike SnapToEdges, which prefers
        // the Actual size.
        double width = !double.IsNaN(window.Width) && window.Width > 0 ? window.Width : window.ActualWidth;
        double height = !double.IsNaN(window.Height) && window.Height > 0 ? window.Height : window.ActualHeight;
        if (double.IsNaN(width) || double.IsNaN(height) || width <= 0 || height <= 0) return;

        Rect work = MonitorGeometry.GetWorkAreaFor(window);
        // Excludes the window itself and hidden windows. Sizes use the set Width or Height, with
        // Actual values as the fallback.
        List<Rect>? neighbours = others?
            .Where(o => o != window && o.IsVisible)
            .Select(o => new Rect(
                o.Left,
                o.Top,
                !double.IsNaN(o.Width) && o.Width > 0 ? o.Width : o.ActualWidth,
                !double.IsNaN(o.Height) && o.Height > 0 ? o.Height : o.ActualHeight))
            .ToList();

        Rect snapped = SnapNear(new Rect(window.Left, window.Top, width, height), work, neighbours, threshold);
        if (Math.Abs(snapped.X - window.Left) > 0.1) window.Left = snapped.X;
        if (Math.Abs(snapped.Y - window.Top) > 0.1) window.Top = snapped.Y;
    }

    /// <summary>
    /// Rejects empty rects, zero or negative sizes, NaN positions and infinite sizes. An infinite
    /// position is not rejected.
    /// </summary>
    private static bool IsUsable(Rect r) =>
        !r.IsEmpty && r.Width > 0 && r.Height > 0 &&
        !double.IsNaN(r.X) && !double.IsNaN(r.Y) &&
        !double.IsInfinity(r.Width) && !double.IsInfinity(r.Height);

    /// <summary>
    /// Maps NaN and infinities to 0, so bad reserve, gap or margin values act as "none".
    /// </summary>
    private static double Sanitize(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : v;

    private static double Clamp(double v, double min, double max) =>
        max < min ? min : Math.Min(Math.Max(v, min), max);

    /// <summary>A snap panel's preferred rect and the rect it gets once clamped into the work area.</summary>
    public readonly record struct SnapPlacement(Rect Preferred, Rect Clamped)
    {
        /// <summary>True when the panel fits beside its parent without being clamped.</summary>
        public bool FitsBeside => Preferred == Clamped;
    }

    private sealed class Unhook : IDisposable
    {
        private Action? _undo;

        public Unhook(Action undo) => _undo = undo;

        /// <summary>
        /// Exchange clears the action before it runs, so repeated or concurrent Dispose calls
        /// unhook only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _undo, null)?.Invoke();
    }
}

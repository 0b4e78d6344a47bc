/*
 * Keeps the panes of a WPF Grid within the space the grid is given, shrinking resizable tracks
 * toward their minimums when their combined size overflows. Setting ClampColumns or ClampRows on a
 * Grid hooks its size, load, layout and thumb-drag events once, and each of those events calls
 * Apply, which runs ApplyAxis for each enabled axis. ApplyAxis turns every definition into a
 * PaneTrack, FitPixelTracks computes the new sizes, and the results are written back with
 * SetCurrentValue. Private attached properties remember the size a user chose and the size last
 * written, so a track shrunk for lack of room grows back when room returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Behaviors;

public static class FlowPaneSizing
{
    /// <summary>
    /// Absolute tracks narrower than this with no minimum are treated as fixed gutters and never
    /// resized.
    /// </summary>
    internal const double GutterMax = 16;

    /// <summary>
    /// Turning this on for a Grid hooks the handlers through OnClampChanged; turning it off leaves
    /// them attached, but Apply then skips the column axis.
    /// </summary>
    public static readonly DependencyProperty ClampColumnsProperty =
        DependencyProperty.RegisterAttached(
            name: "ClampColumns",
            propertyType: typeof(bool),
            ownerType: typeof(FlowPaneSizing),
            defaultMetadata: new PropertyMetadata(defaultValue: false, propertyChangedCallback: OnClampChanged));

    /// <summary>
    /// The `is true` test yields false for an unset value as well.
    /// </summary>
    public static bool GetClampColumns(DependencyObject d) =>
        d.GetValue(ClampColumnsProperty) is true;

    public static void SetClampColumns(DependencyObject d, bool value) =>
        d.SetValue(ClampColumnsProperty, value);

    public static readonly DependencyProperty ClampRowsProperty =
        DependencyProperty.RegisterAttached(
            name: "ClampRows",
            propertyType: typeof(bool),
            ownerType: typeof(FlowPaneSizing),
            defaultMetadata: new PropertyMetadata(defaultValue: false, propertyChangedCallback: OnClampChanged));

    public static bool GetClampRows(DependencyObject d) =>
        d.GetValue(ClampRowsProperty) is true;

    public static void SetClampRows(DependencyObject d, bool value) =>
        d.SetValue(ClampRowsProperty, value);

    /// <summary>
    /// Marks an element inside an Auto track whose explicit Width or Height may be rewritten;
    /// FindShrinkable accepts it only when that dimension is set rather than NaN.
    /// </summary>
    public static readonly DependencyProperty ShrinkableProperty =
        DependencyProperty.RegisterAttached(
            name: "Shrinkable",
            propertyType: typeof(bool),
            ownerType: typeof(FlowPaneSizing),
            defaultMetadata: new PropertyMetadata(defaultValue: false));

    public static bool GetShrinkable(DependencyObject d) =>
        d.GetValue(ShrinkableProperty) is true;

    public static void SetShrinkable(DependencyObject d, bool value) =>
        d.SetValue(ShrinkableProperty, value);

    /// <summary>
    /// Size last chosen by the user or markup, stored on a definition or a holder element; NaN
    /// means nothing is recorded yet.
    /// </summary>
    private static readonly DependencyProperty PreferredProperty =
        DependencyProperty.RegisterAttached(
            name: "Preferred",
            propertyType: typeof(double),
            ownerType: typeof(FlowPaneSizing),
            defaultMetadata: new PropertyMetadata(defaultValue: double.NaN));

    /// <summary>
    /// Size this class last wrote or found; a current size more than 0.5 away from it is taken as
    /// an outside change and becomes the new preference.
    /// </summary>
    private static readonly DependencyProperty LastAppliedProperty =
        DependencyProperty.RegisterAttached(
            name: "LastApplied",
            propertyType: typeof(double),
            ownerType: typeof(FlowPaneSizing),
            defaultMetadata: new PropertyMetadata(defaultValue: double.NaN));

    /// <summary>
    /// Set on the first enable so the handlers are attached only once per grid, even when both axes
    /// are turned on.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached(
            name: "Hooked",
            propertyType: typeof(bool),
            ownerType: typeof(FlowPaneSizing),
            defaultMetadata: new PropertyMetadata(defaultValue: false));

    /// <summary>
    /// Available extent recorded by the last ApplyAxis run, which OnLayoutUpdated compares against
    /// to skip redundant passes.
    /// </summary>
    private static readonly DependencyProperty LastSlotProperty =
        DependencyProperty.RegisterAttached(
            name: "LastSlot",
            propertyType: typeof(double),
            ownerType: typeof(FlowPaneSizing),
            defaultMetadata: new PropertyMetadata(defaultValue: double.NaN));

    internal enum PaneTrackKind
    {
        Pixel,
        Fixed
    }

    /// <summary>
    /// Fixed tracks have Min, Max and Preferred all equal and are never shrunk; Pixel tracks may
    /// shrink from Preferred down to Min.
    /// </summary>
    internal readonly record struct PaneTrack(
        PaneTrackKind Kind, double Preferred, double Min, double Max)
    {
        public static PaneTrack Pixel(double preferred, double min, double max) =>
            new(PaneTrackKind.Pixel, preferred, min, max);

        public static PaneTrack Fixed(double size) =>
            new(PaneTrackKind.Fixed, size, size, size);
    }

    /// <summary>
    /// Looks only at grid children placed exactly at this index with a span of 1, searching their
    /// logical trees depth-first to a depth of 10, and returns the first Shrinkable element that is
    /// visible up to the grid and has an explicit size on the axis.
    /// </summary>
    private static FrameworkElement? FindShrinkable(Grid grid, int index, bool columns)
    {
        FrameworkElement? Search(object node, int depth)
        {
            if (depth > 10 || node is not DependencyObject dep) return null;
            if (dep is FrameworkElement fe && GetShrinkable(fe)
                                           && ShownUpTo(fe, grid)
                                           && !double.IsNaN(columns
                                               ? fe.Width : fe.Height))
                return fe;
            foreach (var child in LogicalTreeHelper.GetChildren(dep))
            {
                if (Search(child!, depth + 1) is { } match) return match;
            }
            return null;
        }

        foreach (UIElement child in grid.Children)
        {
            int start = columns ? Grid.GetColumn(child) : Grid.GetRow(child);
            int span  = columns ? Grid.GetColumnSpan(child) : Grid.GetRowSpan(child);
            if (start != index || span != 1) continue;
            if (Search(child, 0) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Walks up from the element, preferring the visual parent and falling back to the logical one,
    /// and fails on any Hidden or Collapsed UIElement on the way; reaching a null parent without
    /// meeting the grid also returns true.
    /// </summary>
    private static bool ShownUpTo(FrameworkElement fe, Grid grid)
    {
        DependencyObject? current = fe;
        while (current != null && !ReferenceEquals(current, grid))
        {
            if (current is UIElement el && el.Visibility != Visibility.Visible) return false;
            current = current is Visual
                ? (VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
                : LogicalTreeHelper.GetParent(current);
        }
        return true;
    }

    /// <summary>
    /// Exceptions are logged as warnings so a failure inside a layout or drag event is not thrown
    /// out of the handler.
    /// </summary>
    public static void Apply(Grid? grid)
    {
        if (grid is null) return;
        try
        {
            if (GetClampColumns(grid)) ApplyAxis(grid, columns: true);
            if (GetClampRows(grid)) ApplyAxis(grid, columns: false);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("FlowPaneSizing", $"곁패널 폭 맞추기 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: a slot 800 wide with margins of 10 on each side gives 780, and a MaxWidth of 700
    /// caps that to 700. A non-positive, NaN or infinite slot extent falls back to ActualWidth or
    /// ActualHeight.
    /// </summary>
    internal static double AvailableOf(Grid grid, bool columns)
    {
        Rect slot = LayoutInformation.GetLayoutSlot(grid);
        double available = columns
            ? slot.Width - grid.Margin.Left - grid.Margin.Right
            : slot.Height - grid.Margin.Top - grid.Margin.Bottom;
        if (!(available > 0) || double.IsInfinity(available)) available = columns ? grid.ActualWidth : grid.ActualHeight;
        double cap = columns ? grid.MaxWidth : grid.MaxHeight;
        return Math.Min(available, cap > 0 ? cap : available);
    }

    /// <summary>
    /// Each Pixel track starts at Preferred clamped to its range; on overflow every Pixel track
    /// gives up the same fraction k of its room above Min. Example: available 500, one Fixed 8,
    /// Pixel A 300 with min 100, Pixel B 300 with min 200: overflow is 108, room 300, k 0.36,
    /// giving A 228 and B 264, a total of 500.
    /// </summary>
    internal static double[] FitPixelTracks(double available, IReadOnlyList<PaneTrack> tracks)
    {
        var sizes = new double[tracks.Count];
        double fixedSum = 0, pixelSum = 0, shrinkRange = 0;

        for (int i = 0; i < tracks.Count; i++)
        {
            var t = tracks[i];
            if (t.Kind == PaneTrackKind.Fixed)
            {
                sizes[i] = Safe(t.Preferred);
                fixedSum += sizes[i];
                continue;
            }
            double min = Safe(t.Min);
            // A NaN or non-positive Max means no upper bound.
            double max = double.IsNaN(t.Max) || t.Max <= 0 ? double.PositiveInfinity : t.Max;
            // When Min exceeds Max, Min wins.
            double s = Math.Max(min, Math.Min(Safe(t.Preferred), max));
            sizes[i] = s;
            pixelSum += s;
            shrinkRange += s - min;
        }

        double overflow = pixelSum + fixedSum - Safe(available);
        // Overflow of half a pixel or less counts as fitting; with no room to shrink, the sizes
        // are returned unshrunk even if they overflow.
        if (overflow <= 0.5 || shrinkRange <= 0) return sizes;

        // Capping k at 1 stops tracks at Min; any overflow beyond the total room remains.
        double k = Math.Min(1.0, overflow / shrinkRange);
        for (int i = 0; i < tracks.Count; i++)
        {
            if (tracks[i].Kind != PaneTrackKind.Pixel) continue;
            double min = Safe(tracks[i].Min);
            double target = sizes[i] - (sizes[i] - min) * k;
            // Flooring rounds each track down to whole pixels, so rounding never pushes the sum
            // above the target, while Max keeps the track at or above Min.
            sizes[i] = Math.Max(min, Math.Floor(target));
        }

        return sizes;
    }

    /// <summary>
    /// NaN, infinite and negative values all count as 0.
    /// </summary>
    private static double Safe(double v) =>
        double.IsNaN(v) || double.IsInfinity(v) || v < 0 ? 0 : v;

    private static void OnClampChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The handlers below capture this grid, so each grid gets its own closures.
        if (d is not Grid grid || e.NewValue is not true || grid.GetValue(HookedProperty) is true) return;
        grid.SetValue(HookedProperty, true);

        // LayoutUpdated fires on every layout pass, so Apply runs only when the extent has moved
        // by more than half a pixel; the columns axis is read when clamped, matching what
        // ApplyAxis stores.
        void OnLayoutUpdated(object? _, EventArgs __)
        {
            double av = AvailableOf(grid, GetClampColumns(grid));
            double prev = (double)grid.GetValue(LastSlotProperty);
            if (double.IsNaN(prev) || Math.Abs(av - prev) > 0.5) Apply(grid);
        }

        grid.SizeChanged += (_, __) => Apply(grid);
        grid.Loaded += (_, __) => Apply(grid);
        grid.LayoutUpdated += OnLayoutUpdated;
        // handledEventsToo lets the re-fit run even when another handler has already marked the
        // drag completion as handled.
        grid.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, __) => Apply(grid)), handledEventsToo: true);
    }

    private static void ApplyAxis(Grid grid, bool columns)
    {
        double available = AvailableOf(grid, columns);
        // When columns are clamped, only the column pass writes LastSlot, so the row pass cannot
        // overwrite the value OnLayoutUpdated compares against.
        if (columns || !GetClampColumns(grid))
            grid.SetValue(LastSlotProperty, available);
        // Before the first layout there is no positive extent, so nothing is resized.
        if (!(available > 0)) return;

        var definitions = new List<DefinitionBase>();
        if (columns) definitions.AddRange(grid.ColumnDefinitions);
        else definitions.AddRange(grid.RowDefinitions);
        if (definitions.Count == 0) return;

        var tracks = new PaneTrack[definitions.Count];
        Dictionary<int, (FrameworkElement el, double chrome)>? pixelHolders = null;

        for (int i = 0; i < definitions.Count; i++)
        {
            var def     = definitions[i];
            var len     = columns ? ((ColumnDefinition)def).Width : ((RowDefinition)def).Height;
            var minLen  = columns ? ((ColumnDefinition)def).MinWidth  : ((RowDefinition)def).MinHeight;
            var maxLen  = columns ? ((ColumnDefinition)def).MaxWidth  : ((RowDefinition)def).MaxHeight;
            var curLen  = columns ? ((ColumnDefinition)def).ActualWidth : ((RowDefinition)def).ActualHeight;

            if (len.IsAbsolute && len.Value < GutterMax && minLen <= 0)
            {
                tracks[i] = PaneTrack.Fixed(len.Value);
                continue;
            }

            // A width that differs from the last written size came from a splitter drag or markup
            // and becomes the preference; otherwise the earlier preference is kept. Example:
            // preferred 300, shrunk to 228 with LastApplied 228; when the window grows, 228
            // matches and the track grows back toward 300.
            if (len.IsAbsolute)
            {
                double settled = len.Value;
                double wish = (double)def.GetValue(PreferredProperty);
                double last = (double)def.GetValue(LastAppliedProperty);
                if (double.IsNaN(wish) || double.IsNaN(last) || Math.Abs(settled - last) > 0.5)
                {
                    wish = settled;
                    def.SetValue(PreferredProperty, wish);
                }
                tracks[i] = PaneTrack.Pixel(wish, minLen, maxLen);
                continue;
            }

            // For an Auto track, the holder's own Width or Height is rewritten instead. Chrome is
            // the part of the track the element does not fill, so a track of 260 around an element
            // of 240 gives a chrome of 20, a preferred size of 260 and a minimum of the holder
            // minimum plus 20.
            if (len.IsAuto
                && FindShrinkable(grid, i, columns) is { } holder)
            {
                double size = columns ? holder.Width : holder.Height;
                double wish = (double)holder.GetValue(PreferredProperty);
                double last = (double)holder.GetValue(LastAppliedProperty);
                if (double.IsNaN(wish) || double.IsNaN(last) || Math.Abs(size - last) > 0.5)
                {
                    wish = size;
                    holder.SetValue(PreferredProperty, wish);
                }
                double current = columns ? holder.ActualWidth : holder.ActualHeight;
                double chrome = Math.Max(0, curLen - current);
                double holderMin = columns ? holder.MinWidth : holder.MinHeight;
                tracks[i] = PaneTrack.Pixel(wish + chrome, holderMin + chrome, double.PositiveInfinity);
                (pixelHolders ??= new())[i] = (holder, chrome);
                continue;
            }

            // Other Auto tracks keep their current size, and star tracks count only their minimum
            // toward the total.
            tracks[i] = len.IsAuto
                ? PaneTrack.Fixed(curLen)
                : PaneTrack.Fixed(minLen);
        }

        double[] sizes = FitPixelTracks(available, tracks);

        for (int i = 0; i < tracks.Length; i++)
        {
            if (tracks[i].Kind != PaneTrackKind.Pixel) continue;

            // Holders receive the fitted size minus their chrome, clamped at zero.
            if (pixelHolders is not null && pixelHolders.TryGetValue(i, out var holder))
            {
                double elementCur = columns ? holder.el.Width : holder.el.Height;
                double trackSize = Math.Max(0, sizes[i] - holder.chrome);
                if (Math.Abs(elementCur - trackSize) > 0.5)
                {
                    if (columns) holder.el.SetCurrentValue(FrameworkElement.WidthProperty, trackSize);
                    else holder.el.SetCurrentValue(FrameworkElement.HeightProperty, trackSize);
                }
                // Records the size just written, or the unchanged current size when no write was
                // needed.
                holder.el.SetValue(LastAppliedProperty,
                    Math.Abs(elementCur - trackSize) > 0.5 ? trackSize : elementCur);
            }
            else
            {
                var def = definitions[i];
                double current = columns ? ((ColumnDefinition)def).Width.Value : ((RowDefinition)def).Height.Value;
                double target = sizes[i];
                if (Math.Abs(current - target) > 0.5)
                {
                    // SetCurrentValue changes the effective value without replacing the property's
                    // value source, so bindings on the definition stay in place.
                    if (columns) def.SetCurrentValue(ColumnDefinition.WidthProperty, new GridLength(target));
                    else def.SetCurrentValue(RowDefinition.HeightProperty, new GridLength(target));
                }
                def.SetValue(LastAppliedProperty,
                    Math.Abs(current - target) > 0.5 ? target : current);
            }
        }
    }
}

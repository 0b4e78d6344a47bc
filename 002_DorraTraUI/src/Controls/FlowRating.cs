/*
 * Draws a row of Maximum star cells in PART_Root and shows Value by switching layers on and off
 * inside each cell. Each cell stacks an inactive star, an active star clipped to its left half,
 * and a full active star. Rebuild recreates every cell when the count, size, geometry, brushes or
 * theme change; RefreshFills only toggles visibility when Value changes. Mouse clicks and keys set
 * Value unless IsReadOnly is set. The theme subscription lives only while the control is loaded,
 * and a stored generation number catches theme changes missed while it was unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// FlowRating — a read-only/interactive N-star rating. Stars are clip-composited so
/// half-star precision stays sharp at any zoom. IsReadOnly=true renders only the value
/// (input is ignored). AllowHalf off = whole stars.
/// </summary>
public class FlowRating : Control
{
    /// <summary>
    /// Holds ThemeManager.ThemeGeneration from the last unload and is null while loaded. On the
    /// very first load it is null, so no extra rebuild happens.
    /// </summary>
    private int? _themeGenAtUnload;

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(FlowRating),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnVisualPropertyChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(FlowRating),
            new PropertyMetadata(5, OnMaximumChanged));

    /// <summary>
    /// IsReadOnly and AllowHalf have no callbacks because they are read only when input arrives.
    /// AllowHalf does not affect drawing: a Value of 2.5 still shows a half star.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(FlowRating),
            new PropertyMetadata(false));

    public static readonly DependencyProperty AllowHalfProperty =
        DependencyProperty.Register(nameof(AllowHalf), typeof(bool), typeof(FlowRating),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(FlowRating),
            new PropertyMetadata(20.0, OnAppearanceChanged));

    public static readonly DependencyProperty IconGeometryProperty =
        DependencyProperty.Register(nameof(IconGeometry), typeof(Geometry), typeof(FlowRating),
            new PropertyMetadata(null, OnAppearanceChanged));

    public static readonly DependencyProperty ActiveBrushProperty =
        DependencyProperty.Register(nameof(ActiveBrush), typeof(Brush), typeof(FlowRating),
            new PropertyMetadata(null, OnAppearanceChanged));

    public static readonly DependencyProperty InactiveBrushProperty =
        DependencyProperty.Register(nameof(InactiveBrush), typeof(Brush), typeof(FlowRating),
            new PropertyMetadata(null, OnAppearanceChanged));

    private StackPanel? _root;
    /// <summary>
    /// Parallel lists in which index i holds the layers of star i + 1. They are cleared and
    /// refilled together with the cells.
    /// </summary>
    private readonly List<Path> _full = new();
    private readonly List<Path> _half = new();

    static FlowRating()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRating),
            new FrameworkPropertyMetadata(typeof(FlowRating)));
    }

    public FlowRating()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unloaded removes the handler, so re-attach on Loaded. Rebuild if the theme
        // changed while the control was unloaded.
        ThemeManager.ThemeApplied -= OnThemeApplied;
        ThemeManager.ThemeApplied += OnThemeApplied;
        if (_themeGenAtUnload is { } gen && gen != ThemeManager.ThemeGeneration) Rebuild();
        _themeGenAtUnload = null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ThemeManager.ThemeApplied -= OnThemeApplied;
        _themeGenAtUnload = ThemeManager.ThemeGeneration;
    }

    private void OnThemeApplied(object? sender, AppTheme e) => Rebuild();

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public int Maximum { get => (int)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }
    public bool AllowHalf { get => (bool)GetValue(AllowHalfProperty); set => SetValue(AllowHalfProperty, value); }
    public double IconSize { get => (double)GetValue(IconSizeProperty); set => SetValue(IconSizeProperty, value); }
    public Geometry? IconGeometry { get => (Geometry?)GetValue(IconGeometryProperty); set => SetValue(IconGeometryProperty, value); }
    public Brush? ActiveBrush { get => (Brush?)GetValue(ActiveBrushProperty); set => SetValue(ActiveBrushProperty, value); }
    public Brush? InactiveBrush { get => (Brush?)GetValue(InactiveBrushProperty); set => SetValue(InactiveBrushProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _root = GetTemplateChild("PART_Root") as StackPanel;
        Rebuild();
    }

    private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FlowRating)d).Rebuild();

    private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FlowRating)d).RefreshFills();

    private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FlowRating)d).Rebuild();

    private static void ApplyFill(Path path, Brush? explicitBrush, string themeKey)
    {
        // Explicit brush: plain assignment; otherwise a theme resource reference that follows theme swaps.
        if (explicitBrush is not null) path.Fill = explicitBrush;
        else path.SetResourceReference(Shape.FillProperty, themeKey);
    }

    /// <summary>
    /// Does nothing until the template supplies PART_Root. A Maximum of zero or less leaves the row
    /// empty. Children added later draw on top in a Grid, so the full layer covers the half layer,
    /// which covers the inactive star. Every cell after the first gets a 2 px left gap.
    /// </summary>
    private void Rebuild()
    {
        if (_root is null) return;
        _root.Children.Clear();
        _full.Clear();
        _half.Clear();

        for (var i = 0; i < Maximum; i++)
        {
            var cell = new Grid
            {
                Width = IconSize,
                Height = IconSize,
                Margin = new Thickness(i == 0 ? 0 : 2, 0, 0, 0)
            };

            var inactive = new Path
            {
                Data = IconGeometry,
                Stretch = Stretch.Uniform,
                Width = IconSize,
                Height = IconSize
            };

            var halfActive = new Path
            {
                Data = IconGeometry,
                Stretch = Stretch.Uniform,
                Width = IconSize,
                Height = IconSize,
                Clip = new RectangleGeometry(new Rect(0, 0, IconSize / 2, IconSize)),
                Visibility = Visibility.Collapsed
            };

            var fullActive = new Path
            {
                Data = IconGeometry,
                Stretch = Stretch.Uniform,
                Width = IconSize,
                Height = IconSize,
                Visibility = Visibility.Collapsed
            };

            ApplyFill(inactive, InactiveBrush, "BorderDefaultBrush");
            ApplyFill(halfActive, ActiveBrush, "StatusWarningBrush");
            ApplyFill(fullActive, ActiveBrush, "StatusWarningBrush");

            cell.Children.Add(inactive);
            cell.Children.Add(halfActive);
            cell.Children.Add(fullActive);
            _root.Children.Add(cell);

            _full.Add(fullActive);
            _half.Add(halfActive);
        }

        RefreshFills();
    }

    /// <summary>
    /// Star n is full when Value ≥ n and half when n − 0.5 ≤ Value &lt; n. For Value 3.7, stars 1–3
    /// are full, star 4 is half and star 5 is empty; for Value 3.4, star 4 stays empty.
    /// </summary>
    private void RefreshFills()
    {
        for (var i = 0; i < _full.Count; i++)
        {
            var starIndex = i + 1;
            var fullThreshold = starIndex;
            var halfThreshold = starIndex - 0.5;

            _full[i].Visibility = Value >= fullThreshold ? Visibility.Visible : Visibility.Collapsed;
            _half[i].Visibility = Value >= halfThreshold && Value < fullThreshold
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (IsReadOnly || _root is null) return;

        // Takes focus so that later arrow keys reach OnKeyDown.
        Focus();
        var pos = e.GetPosition(_root);
        var newValue = HitTest(pos);
        // A result of -1 means the root has no width yet, and the click is ignored.
        if (newValue >= 0)
            Value = newValue;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (IsReadOnly) return;

        // SetCurrentValue changes Value without replacing a binding on it. With AllowHalf, Value
        // 4.5 and Maximum 5, Right gives 5, and pressing it again stays at 5.
        var step = AllowHalf ? 0.5 : 1.0;
        switch (e.Key)
        {
            case Key.Right or Key.Up:
                SetCurrentValue(ValueProperty, Math.Min(Maximum, Value + step));
                e.Handled = true;
                break;
            case Key.Left or Key.Down:
                SetCurrentValue(ValueProperty, Math.Max(0, Value - step));
                e.Handled = true;
                break;
            case Key.Home:
                SetCurrentValue(ValueProperty, 0.0);
                e.Handled = true;
                break;
            case Key.End:
                SetCurrentValue(ValueProperty, (double)Maximum);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Splits the root's width evenly by Maximum, gaps included, and clamps the index to real
    /// stars. With a 110 px root and 5 stars, each cell is 22 px; x = 50 falls in index 2 at 6 px,
    /// giving 2.5 with AllowHalf and 3 without.
    /// </summary>
    private double HitTest(Point p)
    {
        if (_root is null || _root.ActualWidth <= 0) return -1;
        var cellWidth = _root.ActualWidth / Maximum;
        var starIndex = (int)(p.X / cellWidth);
        if (starIndex < 0) starIndex = 0;
        if (starIndex >= Maximum) starIndex = Maximum - 1;

        if (AllowHalf)
        {
            var posInCell = p.X - starIndex * cellWidth;
            return starIndex + (posInCell < cellWidth / 2 ? 0.5 : 1.0);
        }

        return starIndex + 1;
    }
}

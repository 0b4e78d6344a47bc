/*
 * Lays out a master pane and an optional detail pane in a three-column Grid: a star-sized master,
 * an auto-sized splitter column, and a pixel-sized detail column. The detail opens whenever
 * Selection is non-null or IsCreating is true. Escape or CloseDetail clears both inputs to close
 * it. Each open reads the detail width from the static WidthStore under StateKey and falls back to
 * DetailWidth. A splitter drag writes the new width back to the store. MeasureOverride narrows the
 * detail column for the moment when space is short, but it leaves the remembered width alone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorraTra.Core.Logging;
using DorraTra.UI.Services;
namespace DorraTra.UI.Controls;

/// <summary>
/// 플로우의 마스터-디테일 shared component.
/// 두 개의 pane만 조립한다: 고정 폭 master + row 선택/작성 시작 시 열리는 detail.
/// 상설 빈 detail rail은 만들지 않는다.
/// </summary>
public class FlowMasterDetail : Grid
{
    public static readonly RoutedCommand CloseDetailCommand =
        new("CloseDetailCommand", typeof(FlowMasterDetail));

    /// <summary>
    /// Setting Master replaces the child of the master Border. A value that is not a UIElement
    /// leaves the host empty.
    /// </summary>
    public static readonly DependencyProperty MasterProperty = DependencyProperty.Register(
        nameof(Master), typeof(object), typeof(FlowMasterDetail),
        new PropertyMetadata(null, (d, e) =>
            ((FlowMasterDetail)d)._masterHost.Child = e.NewValue as UIElement));

    public static readonly DependencyProperty DetailProperty = DependencyProperty.Register(
        nameof(Detail), typeof(object), typeof(FlowMasterDetail),
        new PropertyMetadata(null, (d, e) =>
            ((FlowMasterDetail)d)._detailHost.Child = e.NewValue as UIElement));

    /// <summary>
    /// Bound two-way by default, so clearing it in CloseDetail also clears the bound source.
    /// </summary>
    public static readonly DependencyProperty SelectionProperty = DependencyProperty.Register(
        nameof(Selection), typeof(object), typeof(FlowMasterDetail),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnOpenInputChanged));

    public static readonly DependencyProperty IsCreatingProperty = DependencyProperty.Register(
        nameof(IsCreating), typeof(bool), typeof(FlowMasterDetail),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnOpenInputChanged));

    private static readonly DependencyPropertyKey IsDetailOpenKey = DependencyProperty.RegisterReadOnly(
        nameof(IsDetailOpen), typeof(bool), typeof(FlowMasterDetail), new PropertyMetadata(false));

    public static readonly DependencyProperty IsDetailOpenProperty = IsDetailOpenKey.DependencyProperty;

    /// <summary>
    /// Shared by every instance. When it is null, widths are neither restored nor saved, and
    /// DetailWidth is used.
    /// </summary>
    public static IFlowPaneWidthStore? WidthStore { get; set; }

    public static readonly DependencyProperty StateKeyProperty = DependencyProperty.Register(
        nameof(StateKey), typeof(string), typeof(FlowMasterDetail),
        new PropertyMetadata(null, (d, _) => ((FlowMasterDetail)d).UpdateLayoutState()));

    /// <summary>
    /// The default width and the fallback used when no usable stored width exists. Changing it
    /// re-runs the layout update.
    /// </summary>
    public static readonly DependencyProperty DetailWidthProperty = DependencyProperty.Register(
        nameof(DetailWidth), typeof(double), typeof(FlowMasterDetail),
        new PropertyMetadata(DefaultDetailWidth, (d, _) => ((FlowMasterDetail)d).UpdateLayoutState()));

    public const double DefaultDetailWidth = 420;
    public const double MinDetailWidth = 260;
    public const double MinMasterWidth = 260;

    private readonly ColumnDefinition _masterCol = new()
    {
        Width = new GridLength(1, GridUnitType.Star),
        MinWidth = MinMasterWidth
    };

    private readonly ColumnDefinition _gapCol = new() { Width = GridLength.Auto };
    private readonly ColumnDefinition _detailCol = new() { Width = new GridLength(0) };
    private readonly GridSplitter _splitter;
    private readonly Border _masterHost = new();
    private readonly Border _detailHost = new();
    /// <summary>
    /// The width the detail should have when there is room. It is kept apart from the column width,
    /// which MeasureOverride can shrink for a while.
    /// </summary>
    private double _wantedWidth = DefaultDetailWidth;

    public FlowMasterDetail()
    {
        // Hands this instance to FlowLayoutReset, which can call the internal ResetWidth method.
        FlowLayoutReset.TrackMasterDetail(this);
        ColumnDefinitions.Add(_masterCol);
        ColumnDefinitions.Add(_gapCol);
        ColumnDefinitions.Add(_detailCol);
        _splitter = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = GridResizeDirection.Columns,
            Background = Brushes.Transparent,
            Focusable = false,
            Cursor = Cursors.SizeWE
        };
        // The splitter width comes from the AreaCardGap resource. While that resource is
        // unresolved the width is NaN, which is why MeasureOverride falls back to 8.
        _splitter.SetResourceReference(WidthProperty, "AreaCardGap");
        _splitter.DragCompleted += OnSplitterDragCompleted;
        _splitter.MouseEnter += (_, _) => _splitter.SetResourceReference(BackgroundProperty, "BorderDefaultBrush");
        _splitter.MouseLeave += (_, _) => _splitter.Background = Brushes.Transparent;

        SetColumn(_masterHost, 0);
        SetColumn(_splitter, 1);
        SetColumn(_detailHost, 2);

        Children.Add(_masterHost);
        Children.Add(_splitter);
        Children.Add(_detailHost);
        CommandBindings.Add(new CommandBinding(CloseDetailCommand, (_, e) =>
        {
            CloseDetail();
            e.Handled = true;
        }));
        // Escape with no modifiers runs the close command while keyboard focus is inside this
        // control.
        InputBindings.Add(new KeyBinding(CloseDetailCommand, Key.Escape, ModifierKeys.None));
        // Puts the control into its starting state. Both inputs are unset, so the detail column
        // starts at zero width and collapsed.
        UpdateLayoutState();
    }

    public object? SplitterToolTip
    {
        get => _splitter.ToolTip;
        set => _splitter.ToolTip = value;
    }

    public object? Master
    {
        get => GetValue(MasterProperty);
        set => SetValue(MasterProperty, value);
    }

    public object? Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    public object? Selection
    {
        get => GetValue(SelectionProperty);
        set => SetValue(SelectionProperty, value);
    }

    public bool IsCreating
    {
        get => (bool)GetValue(IsCreatingProperty);
        set => SetValue(IsCreatingProperty, value);
    }

    public bool IsDetailOpen => (bool)GetValue(IsDetailOpenProperty);

    public string? StateKey
    {
        get => (string?)GetValue(StateKeyProperty);
        set => SetValue(StateKeyProperty, value);
    }

    public double DetailWidth
    {
        get => (double)GetValue(DetailWidthProperty);
        set => SetValue(DetailWidthProperty, value);
    }

    private static void OnOpenInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((FlowMasterDetail)d).UpdateLayoutState();

    /// <summary>Escape와 fallback close는 같은 IsCreating/Selection 두 입력만 낮춘다.</summary>
    public void CloseDetail()
    {
        // SetCurrentValue keeps existing bindings in place, so the false and null values flow back
        // to the bound source. Each write re-runs UpdateLayoutState, and the pane closes only once
        // both inputs are cleared.
        SetCurrentValue(IsCreatingProperty, false);
        SetCurrentValue(SelectionProperty, null);
    }

    private void UpdateLayoutState()
    {
        // Every change to Selection, IsCreating, StateKey or DetailWidth ends here. While the pane
        // is open, each call re-reads the stored width and resets the column to that width.
        var open = Selection != null || IsCreating;
        SetValue(IsDetailOpenKey, open);
        if (open)
        {
            _detailCol.MinWidth = MinDetailWidth;
            _wantedWidth = StoredWidth();
            _detailCol.Width = new GridLength(_wantedWidth);
            _gapCol.Width = GridLength.Auto;
            _detailHost.Visibility = Visibility.Visible;
            _splitter.Visibility = Visibility.Visible;
            // Forces a measure pass so that MeasureOverride can fit the new width to the space
            // available.
            InvalidateMeasure();
            return;
        }

        // MinWidth must drop to zero as well, or the column would keep 260 pixels while closed.
        _detailCol.MinWidth = 0;
        _detailCol.Width = new GridLength(0);
        _detailHost.Visibility = Visibility.Collapsed;
        _splitter.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// master가 충분히 넓은 상태에서 기억한 폭을 보낸다. 줄어들면 기억한 폭을 덮지 않고
    /// 화면 안에 들어가는 폭만 잠시 보여 준다.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // Skipped while the splitter is being dragged, so the fitting does not fight the user's
        // drag.
        if (IsDetailOpen && double.IsFinite(constraint.Width) && !_splitter.IsDragging)
        {
            var splitter = _splitter.Width;
            var splitterWidth = double.IsFinite(splitter) ? splitter : 8;
            // The fitted width is the wanted width clamped between MinDetailWidth and the space
            // left after the master minimum and the splitter. For example, with a wanted width of
            // 420 and a splitter of 8: a constraint of 900 leaves 632, so the width is 420. A
            // constraint of 600 leaves 332, so it is 332. A constraint of 400 leaves 132, which is
            // raised to 260.
            var fitted = Math.Max(MinDetailWidth,
                Math.Min(_wantedWidth, constraint.Width - MinMasterWidth - splitterWidth));
            // Differences of half a pixel or less are ignored, as are non-pixel widths.
            // _wantedWidth is not changed here, so widening the window brings back the wider
            // width.
            if (Math.Abs(_detailCol.Width.Value - fitted) > 0.5 && _detailCol.Width.IsAbsolute)
                _detailCol.Width = new GridLength(fitted);
        }
        return base.MeasureOverride(constraint);
    }

    internal void ResetWidth()
    {
        // If the pane is open, the following UpdateLayoutState call replaces this value with
        // StoredWidth, which returns a stored width when one exists.
        _wantedWidth = DetailWidth;
        _masterCol.Width = new GridLength(1, GridUnitType.Star);
        UpdateLayoutState();
    }

    private double StoredWidth()
    {
        try
        {
            var key = StateKey;
            // A stored width is used only if the key is non-empty, a store is set, and the value
            // is finite and at least MinDetailWidth. Any other case falls back to DetailWidth.
            if (!string.IsNullOrEmpty(key) && WidthStore?.GetWidth(key) is { } w &&
                double.IsFinite(w) && w >= MinDetailWidth)
                return w;
        }
        catch (Exception ex)
        {
            // A failure in the store is logged and not thrown, and the fallback width is used.
            DiagLog.Warn(nameof(FlowMasterDetail), "기억한 폭 읽기 실패: " + ex.Message);
        }
        return DetailWidth;
    }

    private void OnSplitterDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        var key = StateKey;
        if (!IsDetailOpen) return;
        var width = _detailCol.ActualWidth;
        // A drag that leaves the detail narrower than MinDetailWidth, or at a non-finite width, is
        // neither kept nor saved.
        if (!double.IsFinite(width) || width < MinDetailWidth) return;

        // 창이 다시 넓어질 때 master가 줄지 않도록 master는 남은 폭을 받게 유지한다.
        _masterCol.Width = new GridLength(1, GridUnitType.Star);
        // The actual width is fixed as a pixel width and also becomes the new wanted width, so
        // later measure passes fit against it.
        _detailCol.Width = new GridLength(width);
        _wantedWidth = width;
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            // The width is rounded to a whole pixel before it is saved. An empty StateKey skips
            // saving, though the width stays applied to this instance.
            WidthStore?.SetWidth(key, Math.Round(width));
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowMasterDetail), "폭 저장 실패: " + ex.Message);
        }
    }
}

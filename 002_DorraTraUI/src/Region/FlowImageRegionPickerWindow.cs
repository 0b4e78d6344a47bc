/*
 * Shows a bitmap at its natural size in a scrolling canvas and lets the user either click one
 * pixel or drag a rectangle over it, reporting the result in image pixels. Canvas mouse handlers
 * drive everything. A press captures the mouse and records `_dragStart`. Moves update the
 * crosshair, the coordinate readout, the colour swatch or the drag rectangle. `Commit` is called
 * on the press in point mode and on the release in range mode. `Commit` normalizes through
 * `FlowRegionMath.CommitRange`, fills the `Result*` properties, sets `IsConfirmed` and closes,
 * while Escape closes with `IsConfirmed` left false.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Region;

/// <summary>
/// 이미지 위에서 <b>점 또는 영역</b>을 고르는 범용 창. 표시 좌표/확정 좌표 기준은
/// <see cref="FlowImagePickOptions"/>로 정한다.
/// </summary>
public class FlowImageRegionPickerWindow : FlowWindow
{
    private readonly BitmapSource _image;
    private readonly FlowImagePickMode _mode;
    private readonly FlowImagePickOptions _options;
    /// <summary>
    /// Cached because the canvas, crosshair lines and every clamp use these sizes, so canvas
    /// positions are treated directly as image pixel coordinates.
    /// </summary>
    private readonly int _pixelWidth, _pixelHeight;
    /// <summary>
    /// These controls are assigned in `BuildUI`, which the constructor calls, hence the `null!`
    /// initializers.
    /// </summary>
    private Canvas _canvas = null!;
    private Border _selRect = null!;
    private TextBlock _coordTb = null!;
    private Border _swatch = null!;

    /// <summary>
    /// Set on every accepted press in both modes and cleared on release. `_dragStart` is in canvas
    /// coordinates.
    /// </summary>
    private bool _isDragging;
    private Point _dragStart;

    /// <summary>확정됐으면 true.</summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>선택 — 이미지 픽셀 기준. 점이면 1×1.</summary>
    public int ResultX { get; private set; }
    /// <summary>
    /// Remain 0 until `Commit` succeeds. An `Initial` rectangle is only drawn, never copied here.
    /// </summary>
    public int ResultY { get; private set; }
    public int ResultW { get; private set; }
    public int ResultH { get; private set; }

    /// <summary>점 모드에서 확정한 픽셀의 색. 읽지 못했으면 null.</summary>
    public Color? PickedColor { get; private set; }

    /// <summary>이미지 좌표계의 확정 사각형.</summary>
    public Int32Rect ResultRect => new(ResultX, ResultY, ResultW, ResultH);

    /// <summary>화면 좌표계로 환산한 확정 사각형.</summary>
    public Int32Rect ScreenRect
        => FlowRegionMath.ToBasis(ResultRect, FlowCoordinateBasis.Screen,
                                  _options.OffsetX, _options.OffsetY);

    public FlowImageRegionPickerWindow(BitmapSource image, FlowImagePickMode mode,
                                       FlowImagePickOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        _image = image;
        _mode = mode;
        _options = options ?? new FlowImagePickOptions();
        _pixelWidth = image.PixelWidth;
        _pixelHeight = image.PixelHeight;

        string baseTitle = string.IsNullOrWhiteSpace(_options.Title)
            ? mode == FlowImagePickMode.Point ? RegionStrings.PickPointTitle : RegionStrings.PickRangeTitle
            : _options.Title!;
        Title = $"{baseTitle}  —  {_pixelWidth} × {_pixelHeight}";
        ResizeMode = ResizeMode.CanResize;
        Topmost = true;
        ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "SurfaceBackgroundBrush");

        // 이미지에 맞춘 창 — 작업 영역의 95%를 넘지 않고, 최소 크기 아래로 줄지 않는다
        var wa = SystemParameters.WorkArea;
        MinWidth = 380; MinHeight = 220;
        // The image size plus chrome, capped at 95% of the work area and floored at the minimums.
        // A 1920×1080 image on a 1920×1040 work area gives min(1940, 1824)=1824 by min(1190,
        // 988)=988. A 100×50 image gives 380×220.
        Width = Math.Max(MinWidth, Math.Min(_pixelWidth + 20, wa.Width * 0.95));
        Height = Math.Max(MinHeight, Math.Min(_pixelHeight + 110, wa.Height * 0.95));
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centres the window on the work area by hand, since the startup location is set to
        // `Manual`.
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;

        BuildUI();
        // The tunnelling `PreviewKeyDown` sees Escape before any child control can handle it.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();   // 취소 — 확정 없이 닫는다
            }
        };
    }

    /// <summary>
    /// GDI+ 비트맵 → 얼린 WPF 비트맵. 기능 코드가 <c>System.Windows.Media</c>를 직접
    /// 다루지 않게 하는 경계 헬퍼.
    /// </summary>
    public static BitmapSource FromGdiBitmap(System.Drawing.Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        using var ms = new MemoryStream();
        // Round-trips through PNG in memory so WPF decodes its own copy instead of referencing the
        // GDI+ bitmap.
        bitmap.Save(ms, ImageFormat.Png);
        ms.Seek(0, SeekOrigin.Begin);
        // OnLoad로 바로 디코드하므로 스트림은 여기서 닫아도 된다
        var img = new BitmapImage();
        img.BeginInit();
        img.StreamSource = ms;
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.EndInit();
        // Freezing makes the result immutable and usable from threads other than the one that
        // created it.
        img.Freeze();
        return img;
    }

    private void BuildUI()
    {
        var grid = new Grid();
        // Row 0 sizes to the top bar, and row 1 takes the remaining height for the scroll viewer.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());

        // 상단 바 — 안내 | 픽셀 색 견본 | 좌표
        var bar = new Grid();
        bar.SetResourceReference(MarginProperty, "PadBoxMD");
        // The hint column takes the leftover width and trims with an ellipsis, while the swatch
        // and coordinates keep their natural width.
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        string hint = string.IsNullOrWhiteSpace(_options.Hint)
            ? (_mode == FlowImagePickMode.Point ? RegionStrings.PickPointHint : RegionStrings.PickRangeHint)
            : _options.Hint!;
        var hintTb = new TextBlock
        {
            Text = hint,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = hint,
            Margin = new Thickness(0, 0, 8, 0),
        };
        hintTb.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        bar.Children.Add(hintTb);

        // Stays collapsed until the first successful pixel read in point mode.
        _swatch = new Border
        {
            Width = 14, Height = 14, BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _swatch.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        Grid.SetColumn(_swatch, 1);
        bar.Children.Add(_swatch);

        _coordTb = new TextBlock
        {
            Text = "—",
            VerticalAlignment = VerticalAlignment.Center,
        };
        _coordTb.SetResourceReference(TextBlock.FontFamilyProperty, "FontFamilyMono");
        _coordTb.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        _coordTb.ToolTip = _options.DisplayBasis == FlowCoordinateBasis.Screen
            ? RegionStrings.BasisScreen : RegionStrings.BasisImage;
        Grid.SetColumn(_coordTb, 2);
        bar.Children.Add(_coordTb);
        grid.Children.Add(bar);

        // 이미지 캔버스 — 자연 크기 고정, 창보다 크면 스크롤
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);

        // The transparent (non-null) background makes the canvas hit-testable over its whole area,
        // so mouse events arrive even where no child is drawn.
        _canvas = new Canvas
        {
            Width = _pixelWidth, Height = _pixelHeight,
            Cursor = Cursors.Cross,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _canvas.Children.Add(new Image { Source = _image, Width = _pixelWidth, Height = _pixelHeight, Stretch = Stretch.None });

        // 강조색에서 안내선·선택 사각형 색을 뽑는다(없으면 시스템 강조색)
        var accentColor = (TryFindResource("AccentBrush") as SolidColorBrush)?.Color ?? SystemColors.HighlightColor;
        // Alpha 120 of 255 keeps the guide lines translucent over the image.
        var guideBrush = Freeze(new SolidColorBrush(Color.FromArgb(120, accentColor.R, accentColor.G, accentColor.B)));

        // The guide lines and selection rectangle are not hit-testable, so pointer input goes to
        // the canvas behind them.
        var crossH = new Line
        {
            Stroke = guideBrush, StrokeThickness = 1, IsHitTestVisible = false, X1 = 0, X2 = _pixelWidth, Visibility = Visibility.Collapsed,
        };
        var crossV = new Line
        {
            Stroke = guideBrush, StrokeThickness = 1, IsHitTestVisible = false, Y1 = 0, Y2 = _pixelHeight, Visibility = Visibility.Collapsed,
        };
        _canvas.Children.Add(crossH);
        _canvas.Children.Add(crossV);

        _selRect = new Border
        {
            BorderBrush = Freeze(new SolidColorBrush(Color.FromArgb(230, accentColor.R, accentColor.G, accentColor.B))), BorderThickness = new Thickness(2),
            Background = Freeze(new SolidColorBrush(Color.FromArgb(45, accentColor.R, accentColor.G, accentColor.B))),
            IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        _canvas.Children.Add(_selRect);

        // An initial rectangle is shown only when both sizes are positive, and its readout follows
        // the display basis.
        if (_options.Initial is { Width: > 0, Height: > 0 } ini)
        {
            PlaceSel(ini.X, ini.Y, ini.Width, ini.Height);
            _coordTb.Text = RangeText(ini.X, ini.Y, ini.Width, ini.Height);
        }

        _canvas.MouseMove += (_, e) =>
        {
            var p = e.GetPosition(_canvas);
            if (_options.ShowCrosshair)
            {
                crossH.Y1 = crossH.Y2 = p.Y;
                crossV.X1 = crossV.X2 = p.X;
                crossV.Visibility = crossH.Visibility = Visibility.Visible;
            }

            // 영역 드래그 중에는 선택 사각형만 갱신
            if (_isDragging && _mode == FlowImagePickMode.Range)
            {
                DragTo(p);
                return;
            }

            // 표시 기준 좌표, 색은 원본 픽셀에서 읽는다
            var (cx, cy) = FlowRegionMath.DisplayPoint(p, _pixelWidth, _pixelHeight, _options.DisplayBasis,
                                                       _options.OffsetX, _options.OffsetY);
            _coordTb.Text = $"X: {cx}  Y: {cy}";

            // The raw position is passed and `ReadPixel` clamps it. Leaving the canvas hides only
            // the crosshair, so the swatch keeps the last colour.
            if (_mode == FlowImagePickMode.Point && ReadPixel((int)p.X, (int)p.Y) is { } c)
            {
                _swatch.Background = Freeze(new SolidColorBrush(c));
                _swatch.Visibility = Visibility.Visible;
            }
        };
        _canvas.MouseLeave += (_, _) =>
        {
            crossH.Visibility = crossV.Visibility = Visibility.Collapsed;
        };
        _canvas.MouseLeftButtonDown += Canvas_MouseDown;
        _canvas.MouseLeftButtonUp += Canvas_MouseUp;

        scroll.Content = _canvas;
        Content = grid;
    }

    /// <summary>
    /// Returns the same instance so a brush can be frozen inline inside an initializer.
    /// </summary>
    private static SolidColorBrush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The offsets shift only the position. Width and height are the same in both bases.
    /// </summary>
    private string RangeText(int x, int y, int w, int h)
    {
        var (rx, ry) = _options.DisplayBasis == FlowCoordinateBasis.Screen
            ? (x + _options.OffsetX, y + _options.OffsetY) : (x, y);
        return $"X:{rx}  Y:{ry}  W:{w}  H:{h}";
    }

    private void PlaceSel(double x, double y, double w, double h)
    {
        Canvas.SetLeft(_selRect, x);
        Canvas.SetTop(_selRect, y);
        _selRect.Width = w;
        _selRect.Height = h;
        _selRect.Visibility = Visibility.Visible;
    }

    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The second press of a double-click is ignored, so it neither restarts a drag nor commits
        // again.
        if (e.ClickCount > 1) return;
        // Capture makes the release arrive even outside the canvas, where `CommitRange` then
        // clamps the point.
        _canvas.CaptureMouse();
        _dragStart = e.GetPosition(_canvas);
        _isDragging = true;

        // 점 모드는 클릭 즉시 확정, 영역 모드는 드래그 시작만 기록
        if (_mode == FlowImagePickMode.Point)
        {
            // Passing the same point twice yields a 1×1 rectangle, because `CommitRange` forces
            // each size to at least 1.
            Commit(_dragStart, _dragStart);
        }
        else
        {
            PlaceSel(_dragStart.X, _dragStart.Y, 0, 0);
        }
    }

    private void DragTo(Point cur)
    {
        // Normalizes whatever direction the drag takes. Start (50, 80) and current (20, 100) give
        // x=20, y=80, w=30, h=20.
        double x = Math.Min(_dragStart.X, cur.X), y = Math.Min(_dragStart.Y, cur.Y);
        double w = Math.Abs(cur.X - _dragStart.X), h = Math.Abs(cur.Y - _dragStart.Y);
        PlaceSel(x, y, w, h);
        // Only the position in the text is clamped. Width and height come straight from the drag,
        // so they can extend past the image edge.
        _coordTb.Text = RangeText((int)Math.Clamp(x, 0, _pixelWidth - 1), (int)Math.Clamp(y, 0, _pixelHeight - 1),
                                  (int)w, (int)h);
    }

    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ignores a release that had no accepted press, such as the tail of a double-click.
        if (!_isDragging) return;
        _isDragging = false;
        _canvas.ReleaseMouseCapture();
        // Point mode has already committed on the press.
        if (_mode == FlowImagePickMode.Range)
            Commit(_dragStart, e.GetPosition(_canvas));
    }

    private void Commit(Point p1, Point p2)
    {
        // The minimum size applies only in range mode. On a 100×100 image, a drag from (10.6,
        // 20.2) to (150, 5) gives x=10, y=5, x2=100, y2=20, which is 90×15. With `MinRangeSize` 20
        // that returns null.
        if (FlowRegionMath.CommitRange(
                p1, p2, _pixelWidth, _pixelHeight,
                _mode == FlowImagePickMode.Range ? _options.MinRangeSize : 0) is not { } r)
        {
            // 영역 모드 최소 크기 미달 — 오선택 방지
            _selRect.Visibility = Visibility.Collapsed;
            // The window stays open so the user can drag again.
            return;
        }

        ResultX = r.X;
        ResultY = r.Y;
        ResultW = r.Width;
        ResultH = r.Height;
        if (_mode == FlowImagePickMode.Point)
            PickedColor = ReadPixel(r.X, r.Y);
        // `IsConfirmed` is set before `Close`, so callers can trust the `Result` properties
        // whenever it is true after the window closes.
        IsConfirmed = true;
        Close();
    }

    private Color? ReadPixel(int x, int y)
    {
        // A zero-sized image has no pixel to read, and the clamps below would otherwise get an
        // upper bound of -1.
        if (_pixelWidth <= 0 || _pixelHeight <= 0) return null;
        x = Math.Clamp(x, 0, _pixelWidth - 1);
        y = Math.Clamp(y, 0, _pixelHeight - 1);
        try
        {
            // Bgra32가 아니면 변환해서 한 픽셀(4바이트)을 읽는다
            var src = _image.Format == PixelFormats.Bgra32 ? _image
                : new FormatConvertedBitmap(_image, PixelFormats.Bgra32, null, 0);
            // Bgra32 stores one pixel as bytes B, G, R, A, so `buf[3]` is alpha and `buf[0]` is
            // blue. The stride is 4 because the copied row is a single pixel.
            var buf = new byte[4];
            src.CopyPixels(new Int32Rect(x, y, 1, 1), buf, 4, 0);
            return Color.FromArgb(buf[3], buf[2], buf[1], buf[0]);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException)
        {
            DiagLog.Warn("Region", $"색 읽기 실패({x},{y}): {ex.Message}");
            return null;
        }
    }
}

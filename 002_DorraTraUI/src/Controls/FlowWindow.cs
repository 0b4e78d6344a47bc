using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using DorraTra.UI.Interop;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// 흐름 스킨의 기본 창. 네이티브 제목줄 대신 자체 제목줄(제목, <see cref="TitleBarRight"/> 자리, 최소화·최대화·닫기)을
/// 그리고, 작업 영역 맞춤·자리 기억·다크 제목줄·유령 팝업 정리·첫 포커스를 붙인다.
/// / The skin's base window: draws its own title bar instead of the native one and wires work-area fitting,
/// placement memory, the dark title bar, ghost-popup cleanup and initial focus.
/// </summary>
/// <remarks>
/// 제목줄과 본문은 코드로 만든 템플릿에 놓인다. <see cref="Window.Content"/>는 평소처럼 본문이다.
/// 최대화 영역은 WM_GETMINMAXINFO 에서 작업 영역과 <see cref="MaximizeReserveProvider"/>의 좌우 예약 폭으로 정한다.
/// </remarks>
public class FlowWindow : Window
{
    public static readonly DependencyProperty ShowTitleBarProperty =
        DependencyProperty.Register(nameof(ShowTitleBar), typeof(bool), typeof(FlowWindow),
            new PropertyMetadata(true, OnChromeChanged));

    public static readonly DependencyProperty ShowTitleProperty =
        DependencyProperty.Register(nameof(ShowTitle), typeof(bool), typeof(FlowWindow),
            new PropertyMetadata(true, OnChromeChanged));

    public static readonly DependencyProperty ShowMinimizeButtonProperty =
        DependencyProperty.Register(nameof(ShowMinimizeButton), typeof(bool), typeof(FlowWindow),
            new PropertyMetadata(true, OnChromeChanged));

    public static readonly DependencyProperty ShowMaximizeButtonProperty =
        DependencyProperty.Register(nameof(ShowMaximizeButton), typeof(bool), typeof(FlowWindow),
            new PropertyMetadata(true, OnChromeChanged));

    public static readonly DependencyProperty ShowCloseButtonProperty =
        DependencyProperty.Register(nameof(ShowCloseButton), typeof(bool), typeof(FlowWindow),
            new PropertyMetadata(true, OnChromeChanged));

    /// <summary>제목줄 오른쪽(캡션 단추 앞) 자리. UIElement·패널·그 밖의 내용 모두 받는다.</summary>
    public static readonly DependencyProperty TitleBarRightProperty =
        DependencyProperty.Register(nameof(TitleBarRight), typeof(object), typeof(FlowWindow),
            new PropertyMetadata(null));

    /// <summary>창의 영역 색. <see cref="FlowArea.Hue"/>로 내려가 제목줄과 본문의 영역 브러시를 정한다.</summary>
    public static readonly DependencyProperty HueProperty =
        DependencyProperty.Register(nameof(Hue), typeof(FlowAreaHue), typeof(FlowWindow),
            new PropertyMetadata(FlowAreaHue.None, OnHueChanged));

    private const double TitleBarHeight = 32;
    /// <summary>최대화할 때 예약 폭을 빼고도 남겨야 하는 본창 최소 폭(DIP).</summary>
    private const double MinMaximizedWidth = 480;

    private static readonly ControlTemplate FrameTemplate = BuildTemplate();

    private readonly Grid _titleBar = new() { Height = TitleBarHeight };
    private readonly TextBlock _title = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0, 12, 0),
        TextTrimming = TextTrimming.CharacterEllipsis,
        FontWeight = FontWeights.SemiBold,
    };
    private readonly FlowButton _minimize;
    private readonly FlowButton _maximize;
    private readonly FlowButton _close;

    public FlowWindow()
    {
        Template = FrameTemplate;
        BorderThickness = new Thickness(1);
        SetResourceReference(BackgroundProperty, "AppBackgroundBrush");
        SetResourceReference(BorderBrushProperty, "BorderSubtleBrush");
        SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        // 네이티브 비클라이언트 영역을 걷어내고 가장자리 크기 조절만 남긴다. 끌기는 제목줄이 SafeDragMove로 한다.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        _title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });
        _minimize = CaptionButton(FlowIcons.WindowMinimize, FlowStrings.Minimize, () => WindowState = WindowState.Minimized);
        _maximize = CaptionButton(FlowIcons.WindowMaximize, FlowStrings.Maximize, ToggleMaximize);
        _close = CaptionButton(FlowIcons.WindowClose, FlowStrings.Close, Close);

        var right = new ContentPresenter { VerticalAlignment = VerticalAlignment.Stretch };
        right.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(TitleBarRight)) { Source = this });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(right);
        buttons.Children.Add(_minimize);
        buttons.Children.Add(_maximize);
        buttons.Children.Add(_close);
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(buttons, 1);
        _titleBar.Children.Add(_title);
        _titleBar.Children.Add(buttons);
        _titleBar.SetResourceReference(Panel.BackgroundProperty, "SurfaceSubtleBrush");
        _titleBar.MouseLeftButtonDown += OnTitleBarMouseDown;

        StateChanged += (_, _) => UpdateChrome();
        UpdateChrome();

        WindowDarkTitleBar.Attach(this);
        GhostPopupGuard.Attach(this);
        FlowInitialFocus.Install(this);
        SchedulePullInside(this, () => !ManagesOwnPlacement && WindowStartupLocation != WindowStartupLocation.Manual);
    }

    public bool ShowTitleBar
    {
        get => (bool)GetValue(ShowTitleBarProperty);
        set => SetValue(ShowTitleBarProperty, value);
    }

    public bool ShowTitle
    {
        get => (bool)GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public bool ShowMinimizeButton
    {
        get => (bool)GetValue(ShowMinimizeButtonProperty);
        set => SetValue(ShowMinimizeButtonProperty, value);
    }

    public bool ShowMaximizeButton
    {
        get => (bool)GetValue(ShowMaximizeButtonProperty);
        set => SetValue(ShowMaximizeButtonProperty, value);
    }

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    public object? TitleBarRight
    {
        get => GetValue(TitleBarRightProperty);
        set => SetValue(TitleBarRightProperty, value);
    }

    public FlowAreaHue Hue
    {
        get => (FlowAreaHue)GetValue(HueProperty);
        set => SetValue(HueProperty, value);
    }

    /// <summary>
    /// 대화상자로 쓰이는 창. Esc 로 닫히고 자리를 기억하지 않는다. 창 핸들이 생기기 전에 정해야 한다.
    /// </summary>
    public bool IsDialog { get; set; }

    /// <summary>
    /// 최대화할 때 좌우에 비워 둘 폭(물리 픽셀) — 곁창 묶음이 준다. 바뀌면 <see cref="RefreshMaximizedBounds"/>.
    /// </summary>
    public Func<(double left, double right)>? MaximizeReserveProvider { get; set; }

    /// <summary>
    /// 위치·크기를 스스로 정하는 창(곁창 등)은 true — 자리 기억과 작업 영역 끌어들이기를 건너뛴다.
    /// </summary>
    protected virtual bool ManagesOwnPlacement => false;

    /// <summary>최대화 상태면 최대화 영역(예약 폭 포함)을 다시 계산해 적용한다.</summary>
    public void RefreshMaximizedBounds()
    {
        if (WindowState != WindowState.Maximized) return;
        nint h = new WindowInteropHelper(this).Handle;
        if (h == IntPtr.Zero || !TryGetMaximizedBounds(h, out Rect bounds, out _)) return;
        NativeWindowing.SetWindowPos(h, IntPtr.Zero, (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height,
            NativeWindowing.SWP_NOZORDER | NativeWindowing.SWP_NOACTIVATE);
    }

    /// <summary>창이 작업 영역을 넘으면 줄이고 안쪽으로 옮긴다.</summary>
    public void FitToWorkArea() => FitToWorkAreaCore(this, true);

    /// <summary>
    /// 창을 작업 영역 안으로 옮긴다. <paramref name="allowResize"/>면 작업 영역보다 큰 창은 먼저 줄인다.
    /// 아직 보이지 않는 창은 소유 창의 모니터를 기준으로 한다.
    /// </summary>
    public static void FitToWorkAreaCore(Window window, bool allowResize)
    {
        ArgumentNullException.ThrowIfNull(window);
        if (window.WindowState != WindowState.Normal) return;
        nint h = new WindowInteropHelper(window).Handle;
        if (h == IntPtr.Zero || !NativeWindowing.GetWindowRect(h, out var rc)) return;
        nint anchor = !window.IsVisible && window.Owner is { } owner ? new WindowInteropHelper(owner).Handle : h;
        Rect work = MonitorGeometry.GetWorkAreaPhysical(anchor == IntPtr.Zero ? h : anchor);
        var current = new Rect(rc.Left, rc.Top, rc.Width, rc.Height);
        Rect? target = allowResize
            ? WindowFit.FitInside(current, work) ?? WindowFit.PullInside(current, work)
            : WindowFit.PullInside(current, work);
        if (target is not Rect t) return;
        bool sameSize = Math.Abs(t.Width - current.Width) < 0.5 && Math.Abs(t.Height - current.Height) < 0.5;
        NativeWindowing.SetWindowPos(h, IntPtr.Zero, (int)t.X, (int)t.Y, (int)t.Width, (int)t.Height,
            NativeWindowing.SWP_NOZORDER | NativeWindowing.SWP_NOACTIVATE | (sameSize ? NativeWindowing.SWP_NOSIZE : 0u));
    }

    /// <summary>
    /// 첫 렌더 뒤(크기가 내용에 맞춰진 뒤) <paramref name="when"/>이 참이면 창을 작업 영역 안으로 끌어들인다.
    /// </summary>
    public static void SchedulePullInside(Window window, Func<bool> when)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(when);
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            window.ContentRendered -= handler;
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (when()) FitToWorkAreaCore(window, false);
            }), DispatcherPriority.Loaded);
        };
        window.ContentRendered += handler;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(WndProc);
        if (IsDialog) FlowEscapeClose.Install(this);
        else if (!ManagesOwnPlacement && Owner is null) WindowPlacement.Attach(this, GetType().FullName!);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_TitleBar") is ContentPresenter bar) bar.Content = _titleBar;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // 최대화 자리를 작업 영역(예약 폭 제외)으로 정한다. 나머지 필드(최소·최대 추적 크기)는 WPF가 채운다.
        if (msg == NativeWindowing.WM_GETMINMAXINFO && TryGetMaximizedBounds(hwnd, out Rect bounds, out Rect monitor))
        {
            var info = Marshal.PtrToStructure<NativeWindowing.MINMAXINFO>(lParam);
            info.ptMaxPosition = new NativeWindowing.POINT { X = (int)(bounds.X - monitor.X), Y = (int)(bounds.Y - monitor.Y) };
            info.ptMaxSize = new NativeWindowing.POINT { X = (int)bounds.Width, Y = (int)bounds.Height };
            Marshal.StructureToPtr(info, lParam, false);
        }
        return IntPtr.Zero;
    }

    private bool TryGetMaximizedBounds(nint hwnd, out Rect bounds, out Rect monitor)
    {
        bounds = Rect.Empty;
        monitor = MonitorGeometry.GetMonitorBoundsPhysical(hwnd);
        Rect work = MonitorGeometry.GetWorkAreaPhysical(hwnd);
        if (monitor.IsEmpty || work.IsEmpty) return false;
        (double left, double right) reserve = (0, 0);
        try { reserve = MaximizeReserveProvider?.Invoke() ?? (0, 0); }
        catch (Exception ex) { Core.Logging.DiagLog.Warn(nameof(FlowWindow), "최대화 예약 폭 계산 실패: " + ex.Message); }
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        double minWidth = Math.Max(MinWidth, MinMaximizedWidth) * (scale > 0 ? scale : 1);
        bounds = WindowFit.ComputeMaximizedBounds(work, reserve.left, reserve.right, minWidth);
        return true;
    }

    private void ToggleMaximize()
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private bool CanMaximize => ShowMaximizeButton && ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip;

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // 캡션 단추의 누름은 단추가 먼저 처리(Handled)하므로 여기엔 제목줄 빈 곳의 누름만 온다.
        // 두 번 누르면 최대화 전환, 한 번은 끌어 옮기기.
        if (e.ClickCount == 2)
        {
            if (CanMaximize) ToggleMaximize();
        }
        else
        {
            FlowWindowHelpers.SafeDragMove(this);
        }
        e.Handled = true;
    }

    private static void OnChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((FlowWindow)d).UpdateChrome();

    private static void OnHueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var w = (FlowWindow)d;
        var hue = (FlowAreaHue)e.NewValue;
        FlowArea.SetHue(w, hue);
        // 영역 색이 있으면 제목줄이 그 옅은 색을 쓰고, 없으면 기본 면 색으로 돌아간다.
        if (hue == FlowAreaHue.None) w._titleBar.SetResourceReference(Panel.BackgroundProperty, "SurfaceSubtleBrush");
        else w._titleBar.SetBinding(Panel.BackgroundProperty, new Binding { Path = new PropertyPath(FlowArea.TintBrushProperty), Source = w });
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ResizeModeProperty && _maximize is not null) UpdateChrome();
    }

    private void UpdateChrome()
    {
        _titleBar.Visibility = ShowTitleBar ? Visibility.Visible : Visibility.Collapsed;
        _title.Visibility = ShowTitle ? Visibility.Visible : Visibility.Hidden;
        // NoResize 창엔 최소화·최대화가 없고, CanMinimize 창엔 최대화가 없다 — 네이티브 창과 같은 규칙.
        _minimize.Visibility = ShowMinimizeButton && ResizeMode != ResizeMode.NoResize ? Visibility.Visible : Visibility.Collapsed;
        _maximize.Visibility = CanMaximize ? Visibility.Visible : Visibility.Collapsed;
        _close.Visibility = ShowCloseButton ? Visibility.Visible : Visibility.Collapsed;
        bool maximized = WindowState == WindowState.Maximized;
        _maximize.Icon = maximized ? FlowIcons.WindowRestore : FlowIcons.WindowMaximize;
        SetTip(_maximize, maximized ? FlowStrings.Restore : FlowStrings.Maximize);
    }

    private static FlowButton CaptionButton(Geometry icon, string tip, Action click)
    {
        var button = new FlowButton
        {
            Icon = icon,
            IconSize = 10,
            Variant = FlowButtonVariant.Ghost,
            Width = 44,
            Height = TitleBarHeight,
            IsTabStop = false,
            Focusable = false,
            CornerRadius = new CornerRadius(0),
        };
        SetTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    private static void SetTip(FrameworkElement element, string tip)
    {
        element.ToolTip = tip;
        AutomationProperties.SetName(element, tip);
    }

    /// <summary>테두리 › [제목줄 자리 | 본문]. 제목줄 자체는 창마다 코드로 만들어 PART_TitleBar에 넣는다.</summary>
    private static ControlTemplate BuildTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        var bar = new FrameworkElementFactory(typeof(ContentPresenter), "PART_TitleBar");
        bar.SetValue(DockPanel.DockProperty, Dock.Top);
        var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(PaddingProperty));
        adorner.AppendChild(content);
        dock.AppendChild(bar);
        dock.AppendChild(adorner);
        border.AppendChild(dock);
        var template = new ControlTemplate(typeof(FlowWindow)) { VisualTree = border };
        template.Seal();
        return template;
    }
}

using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;

namespace DorraTra.UI.Controls;

/// <summary>
/// 오버레이/값 조절 창의 기본 Window이다. 윈도우 스타일·투명 배경을 스스로 규정하며, <see cref="ShowChrome"/>로
/// 바탕 렌더링 여부를 고른다.
/// / The default Window for overlay/value-adjust windows. It defines its own window style and transparent
/// background, and <see cref="ShowChrome"/> chooses whether the backdrop is rendered.
/// </summary>
/// <remarks>
/// TR: AllowsTransparency는 생성자에서 고정한다. 헤더 드래그는 PART_Header에서 DragMove로 처리하고,
/// <see cref="AllowResize"/>가 켜지면 리사이즈용 WindowChrome을 붙인다. / EN: AllowsTransparency is fixed in the
/// constructor. Header dragging is handled via DragMove on PART_Header, and turning on <see cref="AllowResize"/>
/// attaches a resize WindowChrome.
/// </remarks>
public class FlowOverlayWindow : Window
{
    /// <summary>창 본체(라운드 패널) 배경 바탕 렌더링을 켤지 여부. / Whether to paint the window body's (rounded panel) background.</summary>
    public static readonly DependencyProperty ShowChromeProperty =
        DependencyProperty.Register(nameof(ShowChrome), typeof(bool), typeof(FlowOverlayWindow),
            new PropertyMetadata(true));

    /// <summary>바탕 렌더링이 켜졌을 때 창 본체(라운드 패널) 모서리 반경. / Corner radius of the window body (rounded panel) when the backdrop is painted.</summary>
    public static readonly DependencyProperty ChromeCornerRadiusProperty =
        DependencyProperty.Register(nameof(ChromeCornerRadius), typeof(CornerRadius), typeof(FlowOverlayWindow),
            new PropertyMetadata(new CornerRadius(4)));

    /// <summary>
    /// 창 크기를 사용자가 조절할 수 있는지 여부.
    /// / Whether the window can be user-resized.
    /// </summary>
    public static readonly DependencyProperty AllowResizeProperty =
        DependencyProperty.Register(nameof(AllowResize), typeof(bool), typeof(FlowOverlayWindow),
            new PropertyMetadata(false, OnAllowResizeChanged));

    /// <summary>창 본체 안 PART_Header 영역을 잡고 DragMove로 창을 옮기는 드래그 핸들을 보일지. / Show the drag handle that moves the window via DragMove in the PART_Header area inside the window body.</summary>
    public static readonly DependencyProperty ShowHeaderProperty =
        DependencyProperty.Register(nameof(ShowHeader), typeof(bool), typeof(FlowOverlayWindow),
            new PropertyMetadata(false));

    /// <summary>리사이즈 핸들의 WindowChrome 바깥 띠 두께. / WindowChrome outer border thickness of the resize handle.</summary>
    internal const double ResizeBorder = 20;

    /// <summary>
    /// The static constructor points the default style key at this type, so the control picks up
    /// its theme style instead of the plain Window style.
    /// </summary>
    static FlowOverlayWindow()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowOverlayWindow),
            new FrameworkPropertyMetadata(typeof(FlowOverlayWindow)));
    }

    /// <summary>대화 상자처럼 쓰일 때 창을 모니터 작업 영역 안쪽으로 끌어들일지. / Whether to pull the window back into the monitor work area when it is used like a dialog.</summary>
    public bool AutoFitToWorkArea { get; set; } = true;

    public FlowOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        // AllowsTransparency can only be set before the window is first shown, so it is fixed
        // here. It also requires WindowStyle.None, which is why that line comes first.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // These hooks are registered in the constructor so they are in place before
        // SourceInitialized and Loaded fire.
        FlowInitialFocus.Install(this);
        FlowWindow.SchedulePullInside(this, () => IsDialogLike);
        // Fitting happens once the native handle exists. Before that the window's bounds cannot be
        // compared against a monitor work area.
        SourceInitialized += (_, _) =>
        {
            // Without an owner, only the scheduled pull-inside above applies.
            if (IsDialogLike && Owner is not null) FlowWindow.FitToWorkAreaCore(this, false);
        };
    }

    /// <summary>작업 영역 맞춤을 적용할지 정하는 조건. / Predicate deciding whether work-area fitting applies.</summary>
    private bool IsDialogLike => AutoFitToWorkArea && (ShowChrome || WindowStartupLocation != WindowStartupLocation.Manual);

    /// <summary>창 본체(라운드 패널) 배경 바탕 렌더링을 켤지 여부. / Whether to paint the window body's (rounded panel) background.</summary>
    public bool ShowChrome
    {
        get => (bool)GetValue(ShowChromeProperty);
        set => SetValue(ShowChromeProperty, value);
    }

    /// <summary>바탕 렌더링이 켜졌을 때 창 본체(라운드 패널) 모서리 반경. / Corner radius of the window body (rounded panel) when the backdrop is painted.</summary>
    public CornerRadius ChromeCornerRadius
    {
        get => (CornerRadius)GetValue(ChromeCornerRadiusProperty);
        set => SetValue(ChromeCornerRadiusProperty, value);
    }

    /// <summary>사용자 리사이즈 허용 여부. 변경하면 WindowChrome 구성을 바꾼다. / Whether user resizing is allowed. Changes swap the WindowChrome configuration.</summary>
    public bool AllowResize
    {
        get => (bool)GetValue(AllowResizeProperty);
        set => SetValue(AllowResizeProperty, value);
    }

    /// <summary>헤더 드래그 핸들 표시 여부. / Whether the header drag handle is shown.</summary>
    public bool ShowHeader
    {
        get => (bool)GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The template can be applied more than once. Detaching from the old header first stops a
        // stale element from keeping a handler.
        if (_header is not null) _header.MouseLeftButtonDown -= OnHeaderMouseDown;
        _header = GetTemplateChild("PART_Header") as UIElement;
        if (_header is not null) _header.MouseLeftButtonDown += OnHeaderMouseDown;
    }

    private UIElement? _header;

    /// <summary>헤더 드래그로 창을 옮긴다. / Drags the window by its header.</summary>
    private void OnHeaderMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so a release that was already seen is
        // ignored here.
        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed) return;
        try { DragMove(); }
        // TR: 드래그 타이밍 예외(이미 버튼이 놓임 등)는 로그만 남긴다. / EN: Drag timing exceptions (button already released, etc.) are only logged.
        catch (InvalidOperationException ex) { DorraTra.Core.Logging.DiagLog.Warn("FlowOverlayWindow", "DragMove 건너뜀: " + ex.Message); }
        // The event is marked handled so that elements under the header do not also act on this
        // press.
        e.Handled = true;
    }

    private static void OnAllowResizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var w = (FlowOverlayWindow)d;
        if ((bool)e.NewValue)
        {
            // CaptionHeight 0 leaves dragging to PART_Header alone. The 20-unit resize border is
            // an invisible hit area around the transparent window.
            WindowChrome.SetWindowChrome(w, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = new Thickness(ResizeBorder),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });
            w.ResizeMode = ResizeMode.CanResize;
        }
        else
        {
            // ClearValue, rather than setting null, returns the window to whatever WindowChrome
            // its style supplies.
            w.ClearValue(WindowChrome.WindowChromeProperty);
            w.ResizeMode = ResizeMode.NoResize;
        }
    }
}

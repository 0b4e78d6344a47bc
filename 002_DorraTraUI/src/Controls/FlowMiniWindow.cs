using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls;

/// <summary>
/// <see cref="FlowOverlayWindow"/> 를 베이스로 한 "간이" 팝업 창.
/// 타이틀바 드래그 이동, 닫기 버튼, 최상단 고정 핀(⌖) 토글, 우하단 리사이즈 그립을 템플릿 파트로 제공한다.
/// </summary>
/// <remarks>
/// 리사이즈는 WPF 내장 <c>ResizeMode</c> 대신(생성자에서 <c>NoResize</c> 로 끈다) 템플릿의
/// <c>PART_ResizeGrip</c> 을 누를 때 <c>user32.dll</c> <c>SendMessage</c> 로
/// <c>WM_SYSCOMMAND</c>(<c>SC_SIZE</c> + 우하단)를 보내 시작한다.
/// </remarks>
public class FlowMiniWindow : FlowOverlayWindow
{
	#region 의존성 속성

	/// <summary>타이틀바에 표시할 창 제목</summary>
	public static readonly new DependencyProperty TitleProperty =
		DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowMiniWindow),
			new PropertyMetadata(string.Empty));

	/// <summary>우하단 리사이즈 그립 사용 여부.</summary>
	public static readonly DependencyProperty IsResizableProperty =
		DependencyProperty.Register(nameof(IsResizable), typeof(bool), typeof(FlowMiniWindow),
			new PropertyMetadata(true));

	/// <summary>
	/// 최상단 고정(핀) 여부.
	/// <c>true</c> 면 창이 항상 최상단에 유지되고(<see cref="OnIsPinnedChanged"/> 가 <c>Window.Topmost</c> 에
	/// 반영), template 의 핀 버튼(⌖)으로 토글한다.
	/// </summary>
	public static readonly DependencyProperty IsPinnedProperty =
		DependencyProperty.Register(nameof(IsPinned), typeof(bool), typeof(FlowMiniWindow),
			new PropertyMetadata(false, OnIsPinnedChanged));

	/// <summary>창 강조색</summary>
	public static readonly DependencyProperty AccentProperty =
		DependencyProperty.Register(nameof(Accent), typeof(System.Windows.Media.Brush), typeof(FlowMiniWindow),
			new PropertyMetadata(null));

	/// <summary>닫기 버튼 표시 여부</summary>
	public static readonly DependencyProperty ShowCloseButtonProperty =
		DependencyProperty.Register(nameof(ShowCloseButton), typeof(bool), typeof(FlowMiniWindow),
			new PropertyMetadata(true));

	/// <summary>최상단 고정 핀(⌖) 버튼 표시 여부</summary>
	public static readonly DependencyProperty ShowPinButtonProperty =
		DependencyProperty.Register(nameof(ShowPinButton), typeof(bool), typeof(FlowMiniWindow),
			new PropertyMetadata(true));

	static FlowMiniWindow()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowMiniWindow),
			new FrameworkPropertyMetadata(typeof(FlowMiniWindow)));
	}

	public FlowMiniWindow()
	{
		// 기본 크롬은 숨기고, 리사이즈는 PART_ResizeGrip 드래그로만 한다.
		ShowChrome = false;
		// The window has no native resize border, so PART_ResizeGrip is the only way to resize;
		// IsResizable only gates that grip.
		ResizeMode = ResizeMode.NoResize;
	}

	public new string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public bool IsResizable
	{
		get => (bool)GetValue(IsResizableProperty);
		set => SetValue(IsResizableProperty, value);
	}

	public bool IsPinned
	{
		get => (bool)GetValue(IsPinnedProperty);
		set => SetValue(IsPinnedProperty, value);
	}

	public System.Windows.Media.Brush? Accent
	{
		get => (System.Windows.Media.Brush?)GetValue(AccentProperty);
		set => SetValue(AccentProperty, value);
	}

	public bool ShowCloseButton
	{
		get => (bool)GetValue(ShowCloseButtonProperty);
		set => SetValue(ShowCloseButtonProperty, value);
	}

	public bool ShowPinButton
	{
		get => (bool)GetValue(ShowPinButtonProperty);
		set => SetValue(ShowPinButtonProperty, value);
	}

	#endregion

	#region 템플릿 파트

	private System.Windows.FrameworkElement? _titleBar;
	private ButtonBase? _closeButton;
	private ButtonBase? _pinButton;
	private System.Windows.FrameworkElement? _resizeGrip;

	/// <summary>리사이즈 그립에서 시스템 리사이즈를 시작하기 위한 <c>SendMessage</c></summary>
	[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto,
		EntryPoint = "SendMessage")]
	private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

	[System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
	private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

	/// <inheritdoc />
	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();

		// template 가 바뀌면 OnApplyTemplate 이 다시 호출되므로, 이전 template 파트에 걸었던
		// 핸들러를 먼저 제거한 뒤 새 파트에 다시 건다.
		if (_titleBar != null)
			_titleBar.MouseLeftButtonDown -= OnTitleBarMouseDown;
		if (_closeButton != null)
			_closeButton.Click -= OnCloseButtonClick;
		if (_pinButton != null)
			_pinButton.Click -= OnPinButtonClick;
		if (_resizeGrip != null)
			_resizeGrip.PreviewMouseLeftButtonDown -= OnResizeGripPressed;

		// Each part is optional: a template without a part simply loses that feature.
		_titleBar = GetTemplateChild("PART_TitleBar") as System.Windows.FrameworkElement;
		if (_titleBar != null)
			_titleBar.MouseLeftButtonDown += OnTitleBarMouseDown;

		_closeButton = GetTemplateChild("PART_CloseButton") as ButtonBase;
		if (_closeButton != null)
			_closeButton.Click += OnCloseButtonClick;

		_pinButton = GetTemplateChild("PART_PinButton") as ButtonBase;
		if (_pinButton != null)
			_pinButton.Click += OnPinButtonClick;

		_resizeGrip = GetTemplateChild("PART_ResizeGrip") as System.Windows.FrameworkElement;
		if (_resizeGrip != null)
			_resizeGrip.PreviewMouseLeftButtonDown += OnResizeGripPressed;
	}

	#endregion

	#region 타이틀바·닫기·핀·리사이즈 그립

	/// <summary>
	/// 타이틀바 좌클릭. 단일 클릭은 <see cref="FlowWindowHelpers.SafeDragMove"/> 로 창을 옮기고,
	/// 더블클릭은 드래그하지 않는다.
	/// </summary>
	private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
	{
		// ClickCount of 2 or more is ignored so a double-click neither drags nor maximizes the
		// window.
		if (e.ClickCount >= 2) return; // 더블클릭은 드래그하지 않는다

		FlowWindowHelpers.SafeDragMove(this);
	}

	private void OnCloseButtonClick(object sender, RoutedEventArgs e)
	{
		// 핀(IsPinned)은 닫기를 막지 않는다 — 최상단 고정은 단순한 Topmost 상태다.
		Close();
	}

	/// <summary>
	/// 최상단 고정 핀(⌖) 버튼 클릭 — <see cref="IsPinned"/> 값을 뒤집어 창이 항상 최상단에 유지되게
	/// 하거나 해제한다.
	/// </summary>
	private void OnPinButtonClick(object sender, RoutedEventArgs e)
	{
		IsPinned = !IsPinned;
	}

	private static void OnIsPinnedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// Topmost follows IsPinned in both directions, so setting IsPinned from code or a binding
		// pins the window exactly like the button does.
		if (d is FlowMiniWindow window)
			window.Topmost = (bool)e.NewValue;
	}

	/// <summary>
	/// 우하단 리사이즈 그립(template 의 <c>PART_ResizeGrip</c>). 리사이즈를 쓸 수 없는 상태면 무시하고,
	/// 아니면 <c>WM_SYSCOMMAND</c> 로 우하단 기준 시스템 리사이즈를 시작한다.
	/// </summary>
	private void OnResizeGripPressed(object sender, MouseButtonEventArgs e)
	{
		if (!IsResizable) return;

		// The handle is zero until the window has been shown, so presses before then do nothing.
		var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
		if (hwnd == IntPtr.Zero) return;

		const int wmSysCommand = 0x112;
		// 0xF000 is SC_SIZE and the low bits 8 pick the bottom-right edge, so 0xF000 | 8 = 0xF008.
		const int scSizeBottomRight = 0xF008;       // SC_SIZE | WMSZ_BOTTOMRIGHT

		// SendMessage blocks while the system sizing loop runs and returns once the mouse is
		// released.
		// The system only runs the sizing loop for a WS_THICKFRAME window, so the style is added
		// for the duration of the loop and restored afterwards.
		const int gwlStyle = -16;
		const int wsThickFrame = 0x00040000;
		int style = GetWindowLong(hwnd, gwlStyle);
		SetWindowLong(hwnd, gwlStyle, style | wsThickFrame);
		try
		{
			SendMessage(hwnd, wmSysCommand, new IntPtr(scSizeBottomRight), IntPtr.Zero);
		}
		finally
		{
			SetWindowLong(hwnd, gwlStyle, style);
		}
		// Marking the preview press handled keeps the grip's own mouse handlers from also seeing
		// the press.
		e.Handled = true;
	}

	#endregion
}

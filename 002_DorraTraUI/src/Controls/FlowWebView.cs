using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DorraTra.Core.Logging;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// WebView2 control with the <c>Source</c> notifications exposed as declared dependency
/// properties, so it can participate in bindings and styles.
/// WebView2의 <c>Source</c>를 선언된 의존 속성으로 노출한 단일 컨트롤 — 바인딩·스타일 참여 가능.
/// </summary>
public class FlowWebView : Control, IDisposable
{
    static FlowWebView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowWebView),
            new FrameworkPropertyMetadata(typeof(FlowWebView)));
    }

    public FlowWebView()
    {
        Loaded += OnLoaded;
    }

    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(Uri), typeof(FlowWebView),
            new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(FlowWebView),
            new PropertyMetadata(false));

    public static readonly DependencyProperty LastErrorProperty =
        DependencyProperty.Register(nameof(LastError), typeof(string), typeof(FlowWebView),
            new PropertyMetadata(string.Empty));

    /// <summary>오류 배너에 표시되는 제목. 사용처 성격에 맞게 바인딩 가능. / Title displayed on the error banner.</summary>
    public static readonly DependencyProperty ErrorTitleProperty =
        DependencyProperty.Register(nameof(ErrorTitle), typeof(string), typeof(FlowWebView),
            new PropertyMetadata(Strings.CouldnTLoadThePage));

    /// <summary>
    /// WebView2의 사용자 데이터 폴더. 지정하지 않으면 엔진의 기본 폴더를 사용합니다.
    /// WebView2 user data folder; falls back to the engine default when unset.
    /// </summary>
    public static readonly DependencyProperty UserDataFolderProperty =
        DependencyProperty.Register(nameof(UserDataFolder), typeof(string), typeof(FlowWebView),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IsDevToolsEnabledProperty =
        DependencyProperty.Register(nameof(IsDevToolsEnabled), typeof(bool), typeof(FlowWebView),
            new PropertyMetadata(false));

    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        private set => SetValue(IsLoadingProperty, value);
    }

    /// <summary>비어 있지 않으면 오류 오버레이가 표시됩니다. / When non-empty an error overlay is shown.</summary>
    public string LastError
    {
        get => (string)GetValue(LastErrorProperty);
        private set => SetValue(LastErrorProperty, value);
    }

    /// <summary>오류 배너의 제목. / Title of the error banner.</summary>
    public string ErrorTitle
    {
        get => (string)GetValue(ErrorTitleProperty);
        set => SetValue(ErrorTitleProperty, value);
    }

    /// <summary>
    /// WebView2의 사용자 데이터 폴더(세션·쿠키·캐시). WebView2 초기화 전에 Source와 함께
    /// 설정하세요. 지정하지 않으면 엔진의 기본 폴더를 사용합니다.
    /// WebView2 user data folder (session, cookies, cache). Set alongside Source before the
    /// control is initialized. Left unset, the engine default folder is used.
    /// </summary>
    public string? UserDataFolder
    {
        get => (string?)GetValue(UserDataFolderProperty);
        set => SetValue(UserDataFolderProperty, value);
    }

    /// <summary>개발자 도구(F12) 허용 여부. / Whether developer tools (F12) are allowed.</summary>
    public bool IsDevToolsEnabled
    {
        get => (bool)GetValue(IsDevToolsEnabledProperty);
        set => SetValue(IsDevToolsEnabledProperty, value);
    }

    // ---------------------------
    // Host window subscription.
    // WebView2는 HwndHost라 Window가 닫힐 때 해제되지 않으면 네이티브가 남습니다.
    // 호출자가 Dispose를 빼먹은 경우에도 WebView2가 누수되지 않도록
    // 컨트롤의 Loaded에서 호스트 Window.Closed를 직접 구독합니다.
    //
    // WebView2 is an HwndHost. If nothing releases it, the unreachable WebView2 and its
    // native window pile up every time the Window opens.

    private System.Windows.Window? _hostWindow;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        // Loaded can fire again when the control is reparented. The same window keeps its single
        // subscription.
        if (ReferenceEquals(window, _hostWindow))
        {
            return;
        }

        // When the control moves to another window, the old window is unsubscribed first so a
        // later close there does not dispose this control.
        if (_hostWindow is not null)
        {
            _hostWindow.Closed -= OnHostWindowClosed;
        }

        _hostWindow = window;

        if (_hostWindow is not null)
        {
            _hostWindow.Closed += OnHostWindowClosed;
        }
    }

    /// <summary>
    /// Closing the host window disposes the control even when the caller never calls Dispose.
    /// </summary>
    private void OnHostWindowClosed(object? sender, EventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.Closed -= OnHostWindowClosed;
        }

        _hostWindow = null;
        Dispose();
    }

    // ---------------------------
    // Template

    private const string PartWebView = "PART_WebView";

    private WebView2? _webView;

    /// <summary>내부 WebView2 — JS 메시지 수신(WebMessageReceived) 등에 필요. 초기화 후 유효.</summary>
    public WebView2? InnerWebView => _webView;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // A reapplied template detaches the old part first, so handlers are never attached twice.
        if (_webView is not null)
        {
            _webView.NavigationStarting -= OnNavStarting;
            _webView.NavigationCompleted -= OnNavCompleted;
            _webView.CoreWebView2InitializationCompleted -= OnCoreReady;
        }

        _webView = GetTemplateChild(PartWebView) as WebView2;

        if (_webView is null)
        {
            return;
        }

        // A new template part revives a control that was disposed earlier, for example after its
        // window closed.
        _disposed = false;
        _webView.NavigationStarting += OnNavStarting;
        _webView.NavigationCompleted += OnNavCompleted;
        _webView.CoreWebView2InitializationCompleted += OnCoreReady;

        // The designer gets no browser runtime.
        if (DesignerProperties.GetIsInDesignMode(this))
        {
            return;
        }

        // Initialization runs fire-and-forget. Its failures surface through LastError, not through
        // an exception.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        if (_webView is null || _disposed)
        {
            return;
        }

        try
        {
            // The null environment lets the SDK place its user-data folder itself. A caller
            // supplies a UserDataFolder to pin it.
            var environment = string.IsNullOrWhiteSpace(UserDataFolder)
                ? await CoreWebView2Environment.CreateAsync().ConfigureAwait(true)
                : await CoreWebView2Environment.CreateAsync(null, UserDataFolder).ConfigureAwait(true);

            await _webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);

            // A Source set before the core was ready is applied here.
            if (Source is not null)
            {
                _webView.Source = Source;
            }
        }
        catch (Exception ex)
        {
            // Any failure of initialization, including a missing runtime, is shown through the
            // error overlay.
            LastError = ex.Message;
        }
    }

    private void OnCoreReady(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess || _webView?.CoreWebView2 is null)
        {
            return;
        }

        var settings = _webView.CoreWebView2.Settings;

        settings.AreDefaultContextMenusEnabled = true;
        // IsDevToolsEnabled is copied once at initialization. Later changes do not reach the
        // running core.
        settings.AreDevToolsEnabled = IsDevToolsEnabled;
        settings.IsStatusBarEnabled = false;
    }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Before the template is applied, Source is only stored; InitializeAsync applies it later.
        if (d is not FlowWebView view || view._webView is null)
        {
            return;
        }

        if (e.NewValue is Uri uri)
        {
            try
            {
                // A null Source is ignored, so clearing the property does not navigate away.
                view._webView.Source = uri;
            }
            catch (InvalidOperationException)
            {
                // CoreWebView2 not ready yet; the init handler picks Source back up.
            }
        }
    }

    private void OnNavStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        IsLoading = true;
        // A new navigation clears the previous error, so the overlay hides while the page loads.
        LastError = string.Empty;
    }

    private void OnNavCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        IsLoading = false;

        if (!e.IsSuccess)
        {
            // Only failed navigations set an error. The enum name of the status becomes the
            // overlay text.
            LastError = e.WebErrorStatus.ToString();
        }
    }

    private bool _disposed;

    public void Reload() => _webView?.Reload();

    public void GoBack()
    {
        if (_webView?.CoreWebView2?.CanGoBack == true)
        {
            _webView.CoreWebView2.GoBack();
        }
    }

    public void GoForward()
    {
        if (_webView?.CoreWebView2?.CanGoForward == true)
        {
            _webView.CoreWebView2.GoForward();
        }
    }

    /// <summary>
    /// 호스트 창 구독을 끊고 내부 WebView2를 해제한다.
    /// Detaches from the host window and releases the inner WebView2.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before releasing, so a re-entrant call from the Closed handler returns
        // early.
        _disposed = true;

        if (_hostWindow is not null)
        {
            _hostWindow.Closed -= OnHostWindowClosed;
            _hostWindow = null;
        }

        if (_webView is not null)
        {
            // Handlers are removed before disposal, so no late navigation event writes state on a
            // disposed control.
            _webView.NavigationStarting -= OnNavStarting;
            _webView.NavigationCompleted -= OnNavCompleted;
            _webView.CoreWebView2InitializationCompleted -= OnCoreReady;

            try
            {
                _webView.Dispose();
            }
            catch (InvalidOperationException ex)
            {
                // A WebView2 that is already disposed is logged, not rethrown, so closing a window
                // never throws.
                DiagLog.Warn("FlowWebView.Dispose", "이미 dispose 됨 — " + ex.Message);
            }

            _webView = null;
        }

        GC.SuppressFinalize(this);
    }
}

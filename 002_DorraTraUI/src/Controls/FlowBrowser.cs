using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Complete browser control composing FlowWebView with standard navigation UI:
/// back/forward/reload/home buttons, a URL bar, and a customizable menu.
///
/// Template parts:
/// - PART_WebView: (required) FlowWebView instance
/// - PART_BackButton: (optional) back navigation button
/// - PART_ForwardButton: (optional) forward navigation button
/// - PART_ReloadButton: (optional) reload button
/// - PART_HomeButton: (optional) home navigation button
/// - PART_BookmarkButton: (optional) bookmark toggle button
/// - PART_MenuButton: (optional, gated by ShowMenuButton) menu button
/// - PART_MenuPopup: (optional) popup invoked by PART_MenuButton, renders MenuContent
/// - PART_UrlBar: (optional) URL address bar
///
/// MenuContent:
/// Assign any WPF element (ContextMenu, Menu, ListBox, StackPanel, …) to MenuContent
/// and set ShowMenuButton="True". The control toggles IsMenuOpen and closes the popup
/// once a descendant control raises a Click routed event.
/// </summary>
public class FlowBrowser : Control
{
    private const string PartWebView = "PART_WebView";
    private const string PartBackButton = "PART_BackButton";
    private const string PartForwardButton = "PART_ForwardButton";
    private const string PartReloadButton = "PART_ReloadButton";
    private const string PartHomeButton = "PART_HomeButton";
    private const string PartBookmarkButton = "PART_BookmarkButton";
    private const string PartMenuButton = "PART_MenuButton";
    private const string PartMenuPopup = "PART_MenuPopup";
    private const string PartUrlBar = "PART_UrlBar";
    private const string PartMinimizeButton = "PART_MinimizeButton";
    private const string PartMaximizeButton = "PART_MaximizeButton";
    private const string PartCloseButton = "PART_CloseButton";

    /// <summary>
    /// Fires when the bookmark button is clicked.
    /// The <see cref="Uri"/> argument carries the URL of the page being bookmarked.
    /// </summary>
    public event EventHandler<Uri>? BookmarkClicked;

    /// <summary>
    /// Fires when the menu button is clicked.
    /// Use this alongside <see cref="MenuContent"/> for your own menu-opening logic.
    /// </summary>
    public event EventHandler? MenuClicked;

    private FlowWebView? _webView;
    private WebView2? _innerWebView;
    private ButtonBase? _backButton;
    private ButtonBase? _forwardButton;
    private ButtonBase? _reloadButton;
    private ButtonBase? _homeButton;
    private ButtonBase? _bookmarkButton;
    private ButtonBase? _menuButton;
    private Popup? _menuPopup;
    private ButtonBase? _minimizeButton;
    private ButtonBase? _maximizeButton;
    private ButtonBase? _closeButton;
    private FlowTextBox? _urlBar;
    /// <summary>
    /// Set only while SyncUrlFromWebView writes UrlText. It marks those writes as coming from the
    /// web view rather than from a new Source.
    /// </summary>
    private bool _suppressUrlSync;

    /// <summary>
    /// A shared descriptor is used to observe FlowWebView.IsLoading, which exposes no change event
    /// of its own.
    /// </summary>
    private static readonly DependencyPropertyDescriptor IsLoadingDescriptor =
        DependencyPropertyDescriptor.FromProperty(FlowWebView.IsLoadingProperty, typeof(FlowWebView));

    // ── Dependency properties ─────────────────────────────────────────────────

    /// <summary>
    /// The URL to navigate to.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(
            nameof(Source), typeof(Uri), typeof(FlowBrowser),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSourceChanged));

    public Uri? Source
    {
        get => (Uri?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// URL used by the "Home" button navigation.
    /// </summary>
    public static readonly DependencyProperty HomeUrlProperty =
        DependencyProperty.Register(
            nameof(HomeUrl), typeof(Uri), typeof(FlowBrowser),
            new PropertyMetadata(new Uri("https://www.google.com")));

    public Uri? HomeUrl
    {
        get => (Uri?)GetValue(HomeUrlProperty);
        set => SetValue(HomeUrlProperty, value);
    }

    /// <summary>
    /// Current URL string shown in the URL bar.
    /// </summary>
    public static readonly DependencyProperty UrlTextProperty =
        DependencyProperty.Register(
            nameof(UrlText), typeof(string), typeof(FlowBrowser),
            new PropertyMetadata(string.Empty));

    public string UrlText
    {
        get => (string)GetValue(UrlTextProperty);
        set => SetValue(UrlTextProperty, value);
    }

    /// <summary>
    /// Whether WebView2 is loading.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(
            nameof(IsLoading), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(false));

    public bool IsLoading
    {
        // Written only from the inner web view's loading state; the setter is private so it stays
        // a mirror.
        get => (bool)GetValue(IsLoadingProperty);
        private set => SetValue(IsLoadingProperty, value);
    }

    /// <summary>
    /// Whether back navigation is available.
    /// </summary>
    private static readonly DependencyPropertyKey CanGoBackPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(CanGoBack), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CanGoBackProperty =
        CanGoBackPropertyKey.DependencyProperty;

    public bool CanGoBack
    {
        get => (bool)GetValue(CanGoBackProperty);
        private set => SetValue(CanGoBackPropertyKey, value);
    }

    /// <summary>
    /// Whether forward navigation is available.
    /// </summary>
    private static readonly DependencyPropertyKey CanGoForwardPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(CanGoForward), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CanGoForwardProperty =
        CanGoForwardPropertyKey.DependencyProperty;

    public bool CanGoForward
    {
        get => (bool)GetValue(CanGoForwardProperty);
        private set => SetValue(CanGoForwardPropertyKey, value);
    }

    /// <summary>
    /// Placeholder text displayed in the URL bar.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(
            nameof(Placeholder), typeof(string), typeof(FlowBrowser),
            new PropertyMetadata(Strings.AddressOrSearch));

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>
    /// When set, the menu button opens a popup that hosts this element.
    /// Assign any WPF element (ContextMenu, Menu, ListBox, StackPanel, …)
    /// and the control handles popup placement, dismissal, and behaviour.
    /// </summary>
    public static readonly DependencyProperty MenuContentProperty =
        DependencyProperty.Register(
            nameof(MenuContent), typeof(object), typeof(FlowBrowser),
            new PropertyMetadata(null));

    public object? MenuContent
    {
        get => GetValue(MenuContentProperty);
        set => SetValue(MenuContentProperty, value);
    }

    /// <summary>
    /// Whether the built-in menu popup is currently open.
    /// Toggled automatically when the menu button is clicked.
    /// </summary>
    public static readonly DependencyProperty IsMenuOpenProperty =
        DependencyProperty.Register(
            nameof(IsMenuOpen), typeof(bool), typeof(FlowBrowser),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public bool IsMenuOpen
    {
        get => (bool)GetValue(IsMenuOpenProperty);
        set => SetValue(IsMenuOpenProperty, value);
    }

    /// <summary>
    /// Whether the frameless title bar row (with drag region + caption
    /// buttons) is shown above the rest of the chrome.
    ///
    /// Off by default so the control inherits any window title bar it's
    /// hosted in. Enable it when the window itself is frameless and the
    /// browser needs to provide its own chrome.
    ///
    /// Note: true frameless windows also need a custom window template that
    /// hides the OS title bar. In the host app's XAML, swap the Window's
    /// template for one that doesn't render a caption bar.
    /// </summary>
    public static readonly DependencyProperty ShowTitleBarProperty =
        DependencyProperty.Register(
            nameof(ShowTitleBar), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(false));

    public bool ShowTitleBar
    {
        get => (bool)GetValue(ShowTitleBarProperty);
        set => SetValue(ShowTitleBarProperty, value);
    }

    public static readonly DependencyProperty ShowMinimizeButtonProperty =
        DependencyProperty.Register(
            nameof(ShowMinimizeButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowMinimizeButton
    {
        get => (bool)GetValue(ShowMinimizeButtonProperty);
        set => SetValue(ShowMinimizeButtonProperty, value);
    }

    public static readonly DependencyProperty ShowMaximizeButtonProperty =
        DependencyProperty.Register(
            nameof(ShowMaximizeButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowMaximizeButton
    {
        get => (bool)GetValue(ShowMaximizeButtonProperty);
        set => SetValue(ShowMaximizeButtonProperty, value);
    }

    public static readonly DependencyProperty ShowCloseButtonProperty =
        DependencyProperty.Register(
            nameof(ShowCloseButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    /// <summary>
    /// Whether the toolbar back button is visible.
    /// </summary>
    public static readonly DependencyProperty ShowBackButtonProperty =
        DependencyProperty.Register(
            nameof(ShowBackButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowBackButton
    {
        get => (bool)GetValue(ShowBackButtonProperty);
        set => SetValue(ShowBackButtonProperty, value);
    }

    /// <summary>
    /// Whether the toolbar forward button is visible.
    /// </summary>
    public static readonly DependencyProperty ShowForwardButtonProperty =
        DependencyProperty.Register(
            nameof(ShowForwardButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowForwardButton
    {
        get => (bool)GetValue(ShowForwardButtonProperty);
        set => SetValue(ShowForwardButtonProperty, value);
    }

    /// <summary>
    /// Whether the toolbar reload button is visible.
    /// </summary>
    public static readonly DependencyProperty ShowReloadButtonProperty =
        DependencyProperty.Register(
            nameof(ShowReloadButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowReloadButton
    {
        get => (bool)GetValue(ShowReloadButtonProperty);
        set => SetValue(ShowReloadButtonProperty, value);
    }

    /// <summary>
    /// Whether the toolbar home button is visible.
    /// </summary>
    public static readonly DependencyProperty ShowHomeButtonProperty =
        DependencyProperty.Register(
            nameof(ShowHomeButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowHomeButton
    {
        get => (bool)GetValue(ShowHomeButtonProperty);
        set => SetValue(ShowHomeButtonProperty, value);
    }

    /// <summary>
    /// Whether the toolbar bookmark button is visible.
    /// Note: clicking only raises <see cref="BookmarkClicked"/>; your app decides
    /// what bookmark/favorites logic to apply.
    /// </summary>
    public static readonly DependencyProperty ShowBookmarkButtonProperty =
        DependencyProperty.Register(
            nameof(ShowBookmarkButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(false));

    public bool ShowBookmarkButton
    {
        get => (bool)GetValue(ShowBookmarkButtonProperty);
        set => SetValue(ShowBookmarkButtonProperty, value);
    }

    /// <summary>
    /// Whether the toolbar menu button is visible. Clicking toggles
    /// <see cref="IsMenuOpen"/> when <see cref="MenuContent"/> is set and
    /// always raises <see cref="MenuClicked"/>.
    /// </summary>
    public static readonly DependencyProperty ShowMenuButtonProperty =
        DependencyProperty.Register(
            nameof(ShowMenuButton), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(false));

    public bool ShowMenuButton
    {
        get => (bool)GetValue(ShowMenuButtonProperty);
        set => SetValue(ShowMenuButtonProperty, value);
    }

    /// <summary>
    /// Whether the URL bar is visible.
    /// </summary>
    public static readonly DependencyProperty ShowUrlBarProperty =
        DependencyProperty.Register(
            nameof(ShowUrlBar), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowUrlBar
    {
        get => (bool)GetValue(ShowUrlBarProperty);
        set => SetValue(ShowUrlBarProperty, value);
    }

    /// <summary>
    /// Whether the toolbar row (back/forward/reload/home buttons + URL bar) is shown.
    /// Hide it for pure content embeds that should show no chrome of their own
    /// (e.g. a web view behind a native app's own header and inline URL strip).
    /// </summary>
    public static readonly DependencyProperty ShowToolbarProperty =
        DependencyProperty.Register(
            nameof(ShowToolbar), typeof(bool), typeof(FlowBrowser),
            new PropertyMetadata(true));

    public bool ShowToolbar
    {
        get => (bool)GetValue(ShowToolbarProperty);
        set => SetValue(ShowToolbarProperty, value);
    }

    /// <summary>
    /// Corner radius of the browser chrome, for templates that round it.
    /// Default is 0,0,0,0 (square corners).
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(FlowBrowser),
            new PropertyMetadata(new CornerRadius(0)));

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>
    /// Returns the title of the page currently loaded in the web view,
    /// or an empty string if none is loaded yet.
    /// </summary>
    private static readonly DependencyPropertyKey PageTitlePropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(PageTitle), typeof(string), typeof(FlowBrowser),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty PageTitleProperty =
        PageTitlePropertyKey.DependencyProperty;

    public string PageTitle
    {
        get => (string)GetValue(PageTitleProperty);
        private set => SetValue(PageTitlePropertyKey, value);
    }

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    static FlowBrowser()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowBrowser),
            new FrameworkPropertyMetadata(typeof(FlowBrowser)));
    }

    public FlowBrowser()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler before adding it keeps a single subscription, since Loaded can fire
        // many times over the control's life.
        Dispatcher.ShutdownStarted -= OnDispatcherShutdown;
        Dispatcher.ShutdownStarted += OnDispatcherShutdown;

        // Re-hook on every Loaded — the template can be regenerated when the
        // control re-enters the visual tree (e.g., window ↔️ popup move).
        HookTemplateParts(pushSource: false);
    }

    // ── ControlTemplate part binding ─────────────────────────────────────────

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        HookTemplateParts(pushSource: true);
    }

    /// <summary>
    /// Called from both OnApplyTemplate and Loaded. pushSource is true only after a template apply,
    /// so a plain re-attach does not renavigate the page back to Source.
    /// </summary>
    private void HookTemplateParts(bool pushSource)
    {
        // Always detach first so we don't accumulate handlers across template
        // regenerations (e.g. when the control is reparented).
        DetachHandlers();

        _webView = GetTemplateChild(PartWebView) as FlowWebView;
        _backButton = GetTemplateChild(PartBackButton) as ButtonBase;
        _forwardButton = GetTemplateChild(PartForwardButton) as ButtonBase;
        _reloadButton = GetTemplateChild(PartReloadButton) as ButtonBase;
        _homeButton = GetTemplateChild(PartHomeButton) as ButtonBase;
        _bookmarkButton = GetTemplateChild(PartBookmarkButton) as ButtonBase;
        _menuButton = GetTemplateChild(PartMenuButton) as ButtonBase;
        _menuPopup = GetTemplateChild(PartMenuPopup) as Popup;
        _minimizeButton = GetTemplateChild(PartMinimizeButton) as ButtonBase;
        _maximizeButton = GetTemplateChild(PartMaximizeButton) as ButtonBase;
        _closeButton = GetTemplateChild(PartCloseButton) as ButtonBase;
        _urlBar = GetTemplateChild(PartUrlBar) as FlowTextBox;

        if (_backButton is not null)
            _backButton.Click += OnBackClick;

        if (_forwardButton is not null)
            _forwardButton.Click += OnForwardClick;

        if (_reloadButton is not null)
            _reloadButton.Click += OnReloadClick;

        if (_homeButton is not null)
            _homeButton.Click += OnHomeClick;

        if (_bookmarkButton is not null)
            _bookmarkButton.Click += OnBookmarkClick;

        if (_menuButton is not null)
            _menuButton.Click += OnMenuClick;

        // Watch for popup children that raise routine Click events (e.g. the user picks a menu item),
        // so the popup can auto-close.
        _menuPopup?.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnMenuPopupInnerClick));
        _menuPopup?.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnMenuPopupInnerClick));

        if (_minimizeButton is not null)
            _minimizeButton.Click += OnMinimizeClick;

        if (_maximizeButton is not null)
            _maximizeButton.Click += OnMaximizeClick;

        if (_closeButton is not null)
            _closeButton.Click += OnCloseClick;

        if (_urlBar is not null)
        {
            _urlBar.KeyDown += OnUrlBarKeyDown;
            // A new URL bar starts with the last known address, so a regenerated template does not
            // show an empty bar.
            _urlBar.Text = UrlText;
        }

        if (_webView is not null)
        {
            // Push the initial Source into the WebView only when the template has just
            // (re-)applied — re-hooking would otherwise clobber the in-page URL
            // every time the popup or visual tree re-attaches.
            if (pushSource && Source is not null)
                _webView.Source = Source;

            // This value-changed hook holds a reference to the handler. It must be paired with
            // RemoveValueChanged in DetachHandlers, or the FlowWebView keeps this control
            // reachable.
            IsLoadingDescriptor.AddValueChanged(_webView, OnInnerIsLoadingChanged);

            // Seeds IsLoading at once, because the value-changed callback only fires on later
            // changes.
            IsLoading = _webView.IsLoading;

            // The inner WebView2 may not exist yet; try now and again once the
            // FlowWebView has loaded.
            TryHookInnerWebView();
            // Covers the case where InnerWebView is still null during hooking. The Loaded retry
            // picks it up later, and TryHookInnerWebView returns early if the instance is
            // unchanged, so the double call does not subscribe twice.
            _webView.Loaded += OnInnerFlowWebViewLoaded;
        }
    }

    private void OnInnerFlowWebViewLoaded(object sender, RoutedEventArgs e)
    {
        TryHookInnerWebView();
    }

    private void TryHookInnerWebView()
    {
        if (_webView is null) return;
        var core = _webView.InnerWebView;
        // Returns early when nothing is there yet or the same instance is already hooked. That
        // check is what prevents duplicate handlers when both the direct call and the Loaded retry
        // run.
        if (core is null || core == _innerWebView) return;

        // The underlying WebView2 instance changed.
        // Drop subscriptions on the old one and pick up the new one.
        if (_innerWebView is not null)
        {
            _innerWebView.NavigationCompleted -= OnInnerNavigationCompleted;
            _innerWebView.SourceChanged -= OnInnerSourceChanged;
            _innerWebView.CoreWebView2InitializationCompleted -= OnCoreReady;
        }

        _innerWebView = core;
        _innerWebView.NavigationCompleted += OnInnerNavigationCompleted;
        _innerWebView.SourceChanged += OnInnerSourceChanged;
        _innerWebView.CoreWebView2InitializationCompleted += OnCoreReady;

        RefreshHistoryState();

        // The initialization event does not fire again for a core that already exists.
        var ready = _innerWebView.CoreWebView2;
        if (ready is not null)
        {
            ready.DocumentTitleChanged -= OnDocumentTitleChanged;
            ready.DocumentTitleChanged += OnDocumentTitleChanged;
            PageTitle = ready.DocumentTitle ?? string.Empty;
        }
    }

    private void OnCoreReady(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        RefreshHistoryState();

        var core = _innerWebView?.CoreWebView2;
        if (core is not null)
        {
            // The handler is removed before it is added, so a repeated initialization event on the
            // same core still leaves exactly one subscription.
            core.DocumentTitleChanged -= OnDocumentTitleChanged;
            core.DocumentTitleChanged += OnDocumentTitleChanged;
            // DocumentTitle may be null; PageTitle keeps its empty-string invariant.
            PageTitle = core.DocumentTitle ?? string.Empty;
        }
    }

    private void OnDocumentTitleChanged(object? sender, object e)
    {
        // The sender is checked before use; when it is not a CoreWebView2, PageTitle keeps its
        // current value.
        if (sender is CoreWebView2 core)
            PageTitle = core.DocumentTitle ?? string.Empty;
    }

    private void OnInnerNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        SyncUrlFromWebView();
        RefreshHistoryState();
    }

    private void OnInnerSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        SyncUrlFromWebView();
        RefreshHistoryState();
    }

    /// <summary>
    /// Copies the web view's current address into UrlText and the URL bar. An empty string stands
    /// in when Source is null.
    /// </summary>
    private void SyncUrlFromWebView()
    {
        if (_webView is null) return;
        // The inner WebView2's Source follows in-page navigation; FlowWebView.Source keeps the
        // last requested address.
        var url = (_innerWebView?.Source ?? _webView.Source)?.ToString() ?? string.Empty;
        // _suppressUrlSync stays set while UrlText is written so OnSourceChanged, if it runs
        // during this sync, leaves the URL bar text alone. The finally block clears the flag even
        // if a setter throws, so later Source changes still update the bar.
        _suppressUrlSync = true;
        try
        {
            UrlText = url;
            // A focused URL bar is not overwritten, so text the user is typing survives a
            // navigation finishing underneath it. UrlText is still updated in that case, so the
            // property and the box can differ until the next sync.
            if (_urlBar is not null && !_urlBar.IsFocused)
                _urlBar.Text = url;
        }
        finally
        {
            _suppressUrlSync = false;
        }
    }

    /// <summary>
    /// CanGoBack and CanGoForward are read from CoreWebView2, which is null until initialization
    /// completes; both fall back to false until then. This is why the method also runs from
    /// OnCoreReady, after the core exists.
    /// </summary>
    private void RefreshHistoryState()
    {
        var core = _innerWebView?.CoreWebView2;
        CanGoBack = core?.CanGoBack ?? false;
        CanGoForward = core?.CanGoForward ?? false;
    }

    private void OnInnerIsLoadingChanged(object? sender, EventArgs e)
    {
        if (_webView is null) return;
        IsLoading = _webView.IsLoading;
    }

    // ── Navigation buttons ────────────────────────────────────────────────────

    private void OnBackClick(object sender, RoutedEventArgs e) => _webView?.GoBack();
    private void OnForwardClick(object sender, RoutedEventArgs e) => _webView?.GoForward();
    private void OnReloadClick(object sender, RoutedEventArgs e) => _webView?.Reload();

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a Window, for example inside
        // some popups. The caption buttons then do nothing.
        var w = Window.GetWindow(this);
        if (w is not null) SystemCommands.MinimizeWindow(w);
    }

    /// <summary>
    /// Toggles between maximized and restored using the hosting window's current state.
    /// </summary>
    private void OnMaximizeClick(object sender, RoutedEventArgs e)
    {
        var w = Window.GetWindow(this);
        if (w is not null)
        {
            if (w.WindowState == WindowState.Maximized)
                SystemCommands.RestoreWindow(w);
            else
                SystemCommands.MaximizeWindow(w);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        var w = Window.GetWindow(this);
        if (w is not null) SystemCommands.CloseWindow(w);
    }

    private void OnHomeClick(object sender, RoutedEventArgs e)
    {
        // A null HomeUrl makes the Home button do nothing. Setting Source routes the navigation
        // through OnSourceChanged; the inner WebView2, whose Source follows in-page navigation, is
        // also set directly, since Source (and FlowWebView.Source) may already equal HomeUrl.
        if (HomeUrl is not null)
        {
            Source = HomeUrl;
            if (_innerWebView?.CoreWebView2 is not null)
                _innerWebView.Source = HomeUrl;
        }
    }

    private void OnBookmarkClick(object sender, RoutedEventArgs e)
    {
        // Source can be null, for example before any navigation, so subscribers may receive null
        // despite the non-nullable Uri event argument.
        BookmarkClicked?.Invoke(this, _innerWebView?.Source ?? Source);
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        // The popup toggles only when there is content to show. MenuClicked is raised either way,
        // so hosts can run their own menu logic with MenuContent left null.
        if (MenuContent is not null)
        {
            IsMenuOpen = !IsMenuOpen;
        }

        MenuClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnMenuPopupInnerClick(object sender, RoutedEventArgs e)
    {
        IsMenuOpen = false;
    }

    // ── URL bar ───────────────────────────────────────────────────────────────

    private void OnUrlBarKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _urlBar is null) return;

        var text = _urlBar.Text?.Trim();
        // Blank or whitespace-only input does nothing, and Enter is left unhandled.
        if (string.IsNullOrEmpty(text)) return;

        // Auto-prefix bare hostnames without an explicit scheme so users can
        // type "google.com" or "github.com/foo" without thinking about https://.
        // Anything that already looks like a URL passes through unchanged.
        var normalized = text;
        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "https://" + normalized;
        }

        // Text that still fails to parse as an absolute URI is ignored, and the typed text stays
        // in the bar. Enter is marked handled in either case.
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
            Source = uri;

        e.Handled = true;
    }

    // ── Property change handlers ──────────────────────────────────────────────

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Pushes the new address into the web view, and mirrors it into UrlText unless the change
        // came from SyncUrlFromWebView. A null NewValue is not forwarded to the web view; it only
        // clears the URL text.
        if (d is not FlowBrowser browser) return;

        // _webView is null before the template is applied. In that case HookTemplateParts pushes
        // Source into the web view later, when pushSource is true.
        if (browser._webView is not null && e.NewValue is Uri uri)
            browser._webView.Source = uri;

        if (!browser._suppressUrlSync)
        {
            var url = (e.NewValue as Uri)?.ToString() ?? string.Empty;
            browser.UrlText = url;
            if (browser._urlBar is not null && !browser._urlBar.IsFocused)
                browser._urlBar.Text = url;
        }
    }

    // ── Cleanup ──────────────────────────────────────────────────────────────

    private void DetachHandlers()
    {
        if (_backButton is not null)
            _backButton.Click -= OnBackClick;

        if (_forwardButton is not null)
            _forwardButton.Click -= OnForwardClick;

        if (_reloadButton is not null)
            _reloadButton.Click -= OnReloadClick;

        if (_homeButton is not null)
            _homeButton.Click -= OnHomeClick;

        if (_bookmarkButton is not null)
            _bookmarkButton.Click -= OnBookmarkClick;

        if (_menuButton is not null)
            _menuButton.Click -= OnMenuClick;

        // RemoveHandler needs a handler that compares equal to the one added. A new delegate over
        // the same method and target does, so a fresh instance works here.
        _menuPopup?.RemoveHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnMenuPopupInnerClick));
        _menuPopup?.RemoveHandler(MenuItem.ClickEvent, new RoutedEventHandler(OnMenuPopupInnerClick));

        if (_minimizeButton is not null)
            _minimizeButton.Click -= OnMinimizeClick;

        if (_maximizeButton is not null)
            _maximizeButton.Click -= OnMaximizeClick;

        if (_closeButton is not null)
            _closeButton.Click -= OnCloseClick;

        if (_urlBar is not null)
            _urlBar.KeyDown -= OnUrlBarKeyDown;

        if (_webView is not null)
        {
            _webView.Loaded -= OnInnerFlowWebViewLoaded;
            IsLoadingDescriptor.RemoveValueChanged(_webView, OnInnerIsLoadingChanged);
        }

        if (_innerWebView is not null)
        {
            _innerWebView.NavigationCompleted -= OnInnerNavigationCompleted;
            _innerWebView.SourceChanged -= OnInnerSourceChanged;
            _innerWebView.CoreWebView2InitializationCompleted -= OnCoreReady;

            // Reading CoreWebView2 on a WebView2 that is already torn down can throw
            // ObjectDisposedException. That happens during shutdown, where there is nothing left
            // to unsubscribe from.
            try
            {
                var core = _innerWebView.CoreWebView2;
                if (core is not null)
                    core.DocumentTitleChanged -= OnDocumentTitleChanged;
            }
            catch (ObjectDisposedException) { /* webview teardown — fine */ }
        }

        // Drop popup + button references so the GC can reclaim the template visual tree.
        _menuPopup = null;
        _backButton = _forwardButton = _reloadButton = _homeButton = _bookmarkButton = _menuButton = null;
        _minimizeButton = _maximizeButton = _closeButton = null;
        _urlBar = null;
        _webView = null;
        _innerWebView = null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloaded drops the shutdown hook that Loaded added, so an unloaded control is not kept
        // alive by the Dispatcher.
        Dispatcher.ShutdownStarted -= OnDispatcherShutdown;
        DetachHandlers();
    }

    /// <summary>
    /// Detaches handlers when the app shuts down while the control is still loaded, in which case
    /// Unloaded may never run.
    /// </summary>
    private void OnDispatcherShutdown(object? sender, EventArgs e) => DetachHandlers();
}

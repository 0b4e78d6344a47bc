using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Diagnostics;
using DorraTra.Platform.I18n;

namespace DorraTra.UI.Controls;

/// <summary>
/// 登入時狀態區塊顯示的一輪資料 — 由宿主的 GetState 回傳。
/// 欄位都拿來渲染 <see cref="FlowServerLoginPanel"/> 的狀態列。
/// </summary>
public sealed class FlowServerLoginState
{
    /// <summary>是否已連線 / 登入 — true 顯示 OK 點，false 顯示警示點；按鈕隨狀態切換時 true 顯示 Logout、false 顯示 ReLogin。</summary>
    public bool Connected { get; init; }
    /// <summary>狀態一句話 — 顯示在 ● 點旁（如「Connected」/ 「Not Signed In」）。為 null 時 Panel 自己用 Connected 翻成出廠的二元句。</summary>
    public string? StatusText { get; init; }
    /// <summary>目前伺服器 URL — 顯示於狀態列，灰字小字。</summary>
    public string? ServerUrl { get; init; }
    /// <summary>目前帳號 — 顯示於狀態列。</summary>
    public string? Account { get; init; }
}

/// <summary>
/// 登入面板可切換顯示 / 客製文案 + Callback 用的選項包，由宿主在 <see cref="FlowServerLoginPanel.Configure"/> 內傳入。
/// 動作 callback 都回 Task — 失敗時 Panel 自己把錯誤顯示在面板底部訊息列，不彈 modal。
/// </summary>
public sealed class FlowServerLoginOptions
{
    /// <summary>動作按鈕跟著登入狀態切換 — 未登入顯示 ReLogin、已登入顯示 Logout（預設 false）。</summary>
    public bool ToggleButtonsByState { get; init; }
    /// <summary>顯示「測試連線」按鈕。</summary>
    public bool ShowTestConnection { get; init; }
    /// <summary>顯示伺服器 URL 那行字 — 預設 true。</summary>
    public bool ShowServerUrl { get; init; } = true;
    /// <summary>顯示帳號那行字 — 預設 true。</summary>
    public bool ShowAccount { get; init; } = true;
    /// <summary>按鈕文字 override — 沒給就保留版面上的預設文字。給了原樣用 — 宿主自己負責 i18n（short label）。</summary>
    public string? ReLoginText { get; init; }
    public string? TestText { get; init; }
    public string? LogoutText { get; init; }
    /// <summary>重新整理狀態用的 callback — Configure / 語言切換 / 動作結束都會呼叫。</summary>
    public Func<FlowServerLoginState>? GetState { get; init; }
    /// <summary>「重新登入」按下 → 宿主執行的 async callback：回 (ok, statusText)。ok=false 時 Panel 把 statusText 顯示成紅字錯誤。</summary>
    public Func<Task<(bool Ok, string StatusText)>>? OnReLogin { get; init; }
    /// <summary>「測試連線」按下 → 宿主執行的 async callback（同 ReLogin 回傳約定）。</summary>
    public Func<Task<(bool Ok, string StatusText)>>? OnTestConnection { get; init; }
    /// <summary>「Logout」按下 → 宿主執行的 async callback。</summary>
    public Func<Task>? OnLogout { get; init; }
}

/// <summary>
/// 共用「登入狀態面板」 — 頂部狀態列（● 點 + 狀態文字 + 伺服器 URL / 帳號）、
/// 中段動作列（ReLogin / Test / Logout 對應 <see cref="FlowServerLoginOptions"/> 的三個 callback）、
/// 底部留訊息列讓宿主把錯誤寫進去（不彈 modal，下一輪執行會自動覆蓋）。
/// </summary>
public partial class FlowServerLoginPanel : UserControl
{
    private FlowServerLoginOptions? _opts;

    private static string L(string key) => LocalizedStrings.Instance[key];

    public FlowServerLoginPanel()
    {
        InitializeComponent();
        // 訂閱 LanguageService — 狀態文字 / 動態語句改語言即刷新。
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription when Loaded fires again after
            // the panel is re-parented. The event is static, so Unloaded must detach or the panel
            // stays reachable.
            LanguageService.LanguageChanged -= OnLanguageChanged;
            LanguageService.LanguageChanged += OnLanguageChanged;
        };
        Unloaded += (_, _) => LanguageService.LanguageChanged -= OnLanguageChanged;
    }

    private void OnLanguageChanged(object? sender, string code)
    {
        // The language event may be raised off the UI thread; RefreshState touches controls, so it
        // is marshalled here.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(RefreshState));
            return;
        }
        RefreshState();
    }

    /// <summary>宿主呼一次 — 注入 callback、文案、要不要顯示測試連線按鈕。直接重新整理狀態列。</summary>
    public void Configure(FlowServerLoginOptions options)
    {
        _opts = options ?? throw new ArgumentNullException(nameof(options));

        // Option 不給文案就保留版面上的預設文字。
        if (_opts.ReLoginText is not null) BtnReLogin.Content = _opts.ReLoginText;
        if (_opts.TestText is not null) BtnTest.Content = _opts.TestText;
        if (_opts.LogoutText is not null) BtnLogout.Content = _opts.LogoutText;

        BtnTest.Visibility = _opts.ShowTestConnection ? Visibility.Visible : Visibility.Collapsed;
        TxtServer.Visibility = _opts.ShowServerUrl ? Visibility.Visible : Visibility.Collapsed;
        TxtAccount.Visibility = _opts.ShowAccount ? Visibility.Visible : Visibility.Collapsed;
        RefreshState();
    }

    /// <summary>把 GetState 的新結果刷一次 UI。Configure / 語言切換 / 動作完成都呼叫。</summary>
    public void RefreshState()
    {
        // Before Configure, or without GetState, the status row keeps its previous text.
        var s = _opts?.GetState?.Invoke();
        if (s is null) return;
        // Only Online or Warning is shown; no other dot state is reachable from this panel.
        StatusDot.State = s.Connected ? FlowStatusDotState.Online : FlowStatusDotState.Warning;
        // A non-null StatusText is shown as-is, even when empty; only null falls back to the
        // localized signed-in or not-signed-in text.
        TxtStatus.Text = s.StatusText ?? (s.Connected
            ? L("SrvPanel_SignedIn")
            : L("SrvPanel_NotSignedIn"));
        TxtServer.Text = string.IsNullOrEmpty(s.ServerUrl) ? "" : CachedFormat.Format(L("SrvPanel_ServerFormat"), s.ServerUrl);
        TxtAccount.Text = string.IsNullOrEmpty(s.Account) ? "" : CachedFormat.Format(L("SrvPanel_AccountFormat"), s.Account);

        // _opts is non-null here because a null GetState result already returned above.
        if (_opts!.ToggleButtonsByState)
        {
            // When ToggleButtonsByState is off, visibility is left alone, so all three buttons
            // stay as the layout or Configure set them.
            BtnReLogin.Visibility = s.Connected ? Visibility.Collapsed : Visibility.Visible;
            BtnLogout.Visibility = s.Connected ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>把任意訊息寫進面板底部訊息列 — 不彈 modal。</summary>
    public void SetInlineStatus(string message)
    {
        TxtInline.Text = message;
    }

    private async void OnReLoginClick(object sender, RoutedEventArgs e) => await RunActionAsync(BtnReLogin, _opts?.OnReLogin);
    private async void OnTestClick(object sender, RoutedEventArgs e) => await RunActionAsync(BtnTest, _opts?.OnTestConnection);

    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        if (_opts?.OnLogout is null) return;
        // All buttons are disabled for the duration, so no two actions run at once.
        SetButtonsEnabled(false);
        try
        {
            await _opts.OnLogout();
        }
        catch (Exception ex)
        {
            // Logout has no result message: on success the inline line keeps its previous text,
            // and only failures are written.
            SetInline(FriendlyExceptionMessage.Describe(ex), ok: false);
        }
        finally
        {
            SetButtonsEnabled(true);
            // The state refreshes even after a failure, since the host may have partly changed the
            // connection.
            RefreshState();
        }
    }

    private void SetInline(string message, bool ok)
    {
        TxtInline.Text = message;
        TxtInline.SetResourceReference(TextBlock.ForegroundProperty,
            ok ? "TextSecondaryBrush" : "StatusErrorBrush");
    }

    private async Task RunActionAsync(FlowButton origin, Func<Task<(bool, string)>>? action)
    {
        if (action is null) return;
        SetButtonsEnabled(false);
        // The "working" text is replaced by the action's message or the error; it never stays
        // after completion.
        SetInline(L("SrvPanel_Working"), ok: true);
        try
        {
            var (ok, msg) = await action();
            // The host's message is shown in the error colour when ok is false, or in the
            // secondary colour when it is true.
            SetInline(msg, ok);
        }
        catch (Exception ex)
        {
            SetInline(FriendlyExceptionMessage.Describe(ex), ok: false);
        }
        finally
        {
            SetButtonsEnabled(true);
            RefreshState();
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        BtnReLogin.IsEnabled = enabled;
        BtnTest.IsEnabled = enabled;
        BtnLogout.IsEnabled = enabled;
    }
}

/*
 * Update panel driven by a host. The host passes a FlowUpdatePanelOptions to Configure, which
 * stores the callbacks and sets the version labels and the visibility of the buttons and checkbox;
 * button clicks then await those callbacks. A shared busy flag disables the buttons while a
 * callback runs and rejects further clicks meanwhile, and rollback is enabled only when the panel
 * is not busy and RollbackEnabled allows it. The host pushes status, latest version, build time
 * and last result through the Set methods. Version labels are formatted again on language changes,
 * using the last known latest version.
 */
using System;
using DorraTra.Core.Diagnostics;
using DorraTra.Platform.I18n;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// Result of the check callback. A non-empty LatestVersion updates the latest label, and
/// StatusMessage, when set, replaces the default up-to-date or new-version text.
/// </summary>
public sealed class FlowUpdateCheckResult
{
    public string? LatestVersion { get; init; }

    public bool HasUpdate { get; init; }

    public string? StatusMessage { get; init; }
}

/// <summary>
/// Kept by Configure. A null callback makes its button do nothing.
/// </summary>
public sealed class FlowUpdatePanelOptions
{
    public string CurrentVersion { get; init; } = "";

    public bool ShowForce { get; init; } = true;

    public string? ForceText { get; init; }

    public bool ShowAutoCheck { get; init; } = true;

    public bool AutoCheck { get; init; }

    public Action<bool>? AutoCheckChanged { get; init; }

    public Func<Task<FlowUpdateCheckResult>>? OnCheck { get; init; }

    public Func<Task>? OnForce { get; init; }

    public bool ShowRollback { get; init; }

    public Func<Task>? OnRollback { get; init; }

    public bool ShowResetIgnored { get; init; }

    public Func<Task>? OnResetIgnored { get; init; }
}

public partial class FlowUpdatePanel : UserControl
{
    private static string L(string key)
        => LocalizedStrings.Instance[key];

    /// <summary>
    /// Null until Configure runs; until then, clicks, the auto-check toggle and language refreshes
    /// do nothing.
    /// </summary>
    private FlowUpdatePanelOptions? _opts;
    /// <summary>
    /// True while the checkbox is set from code, so OnAutoCheckToggled does not report that change
    /// back to the host.
    /// </summary>
    private bool _initializing;
    private bool _busy;
    private string? _latestVersion;
    /// <summary>
    /// Starts true. SetBusy and RollbackEnabled combine it with _busy.
    /// </summary>
    private bool _rollbackAllowed = true;

    public FlowUpdatePanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // more than once; Unloaded drops it.
            LanguageService.LanguageChanged -= OnLanguageChanged;
            LanguageService.LanguageChanged += OnLanguageChanged;
        };
        Unloaded += (_, _) =>
        {
            LanguageService.LanguageChanged -= OnLanguageChanged;
        };
    }

    private void OnLanguageChanged(object? sender, string code)
    {
        // LanguageService.LanguageChanged는 UI 메시지 펌프 보장 계약 아님 →
        // 핸들러 앞단 디스패처 가드(UI 스레드 접근).
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RefreshLocalizedLines);
            return;
        }
        RefreshLocalizedLines();
    }

    private void RefreshLocalizedLines()
    {
        if (_opts is null) return;

        // When no latest version is known, the unknown text is shown instead of a formatted
        // version.
        LblCurrent.Text = CachedFormat.Format(L("UpdPanel_CurrentVersionFormat"), _opts.CurrentVersion);
        LblLatest.Text = _latestVersion is null
            ? L("UpdPanel_LatestUnknown")
            : CachedFormat.Format(L("UpdPanel_LatestVersionFormat"), _latestVersion);
    }

    public void Configure(FlowUpdatePanelOptions options)
    {
        _opts = options ?? throw new ArgumentNullException(nameof(options));

        _initializing = true;
        // Cleared so that a reconfigured panel shows the unknown latest version until SetLatest or
        // a check supplies one.
        _latestVersion = null;
        RefreshLocalizedLines();

        if (_opts.ForceText is not null)
        {
            // Without ForceText, the button keeps its markup content.
            BtnForce.Content = _opts.ForceText;
        }
        BtnForce.Visibility = _opts.ShowForce ? Visibility.Visible : Visibility.Collapsed;

        ChkAutoCheck.Visibility = _opts.ShowAutoCheck ? Visibility.Visible : Visibility.Collapsed;
        ChkAutoCheck.IsChecked = _opts.AutoCheck;

        BtnRollback.Visibility = _opts.ShowRollback ? Visibility.Visible : Visibility.Collapsed;
        BtnResetIgnored.Visibility = _opts.ShowResetIgnored ? Visibility.Visible : Visibility.Collapsed;
        // The extra row is hidden when neither rollback nor reset-ignored is shown.
        ExtraRow.Visibility = _opts.ShowRollback || _opts.ShowResetIgnored ? Visibility.Visible : Visibility.Collapsed;

        _initializing = false;
    }

    public void SetStatus(string message, FlowUpdateStatusKind kind = FlowUpdateStatusKind.Info)
    {
        LblStatus.Text = message;
        var key = kind switch
        {
            FlowUpdateStatusKind.Success => "StatusSuccessBrush",
            FlowUpdateStatusKind.Error => "StatusErrorBrush",
            _ => "TextSecondaryBrush"
        };
        // A resource reference rather than a fixed brush, so the colour follows later resource
        // changes. Info, like any kind other than Success and Error, uses the secondary text
        // brush.
        LblStatus.SetResourceReference(TextBlock.ForegroundProperty, key);
    }

    public void SetLatest(string version)
    {
        _latestVersion = version;
        LblLatest.Text = CachedFormat.Format(L("UpdPanel_LatestVersionFormat"), version);
    }

    public void SetBuildTime(string text)
    {
        LblBuildTime.Text = text;
        LblBuildTime.Visibility = Visibility.Visible;
    }

    public void SetLastResult(string text)
    {
        LblLastResult.Text = text;
        LblLastResult.Visibility = Visibility.Visible;
    }

    public bool RollbackEnabled
    {
        get => _rollbackAllowed;
        set
        {
            _rollbackAllowed = value;
            BtnRollback.IsEnabled = value && !_busy;
        }
    }

    public void SetResetIgnoredVisible(bool visible)
    {
        BtnResetIgnored.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Keeps ExtraRow visible while either button is visible; e.g. hiding reset-ignored while
        // rollback is shown leaves the row in place.
        ExtraRow.Visibility = BtnRollback.Visibility == Visibility.Visible || visible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void OnCheckClick(object? sender, RoutedEventArgs e)
    {
        if (_busy || _opts?.OnCheck is null)
        {
            return;
        }
        SetBusy(true);
        SetStatus(L("UpdPanel_Checking"));
        try
        {
            FlowUpdateCheckResult? result = await _opts.OnCheck();
            // A null result counts as a failed check.
            if (result is null)
            {
                SetStatus(L("UpdPanel_CheckFailed"), FlowUpdateStatusKind.Error);
                return;
            }
            if (!string.IsNullOrEmpty(result.LatestVersion))
            {
                SetLatest(result.LatestVersion);
            }
            // Example: HasUpdate true with no StatusMessage shows the new-version text in the Info
            // colour; HasUpdate false shows the up-to-date text in the Success colour.
            SetStatus(result.StatusMessage
                ?? (result.HasUpdate ? L("UpdPanel_NewVersionAvailable") : L("UpdPanel_UpToDate")),
                result.HasUpdate ? FlowUpdateStatusKind.Info : FlowUpdateStatusKind.Success);
        }
        catch (Exception ex)
        {
            // Exceptions from the callback become status text, and SetBusy(false) runs in finally
            // either way.
            SetStatus(FriendlyExceptionMessage.Describe(ex), FlowUpdateStatusKind.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnForceClick(object? sender, RoutedEventArgs e)
    {
        await RunSimpleAsync(_opts?.OnForce);
    }

    private async void OnRollbackClick(object? sender, RoutedEventArgs e)
    {
        await RunSimpleAsync(_opts?.OnRollback);
    }

    private async void OnResetIgnoredClick(object? sender, RoutedEventArgs e)
    {
        await RunSimpleAsync(_opts?.OnResetIgnored);
    }

    /// <summary>
    /// Shared by the force, rollback and reset-ignored buttons. It uses the same busy guard as the
    /// check, sets no status on success and shows error text on failure.
    /// </summary>
    private async Task RunSimpleAsync(Func<Task>? action)
    {
        if (_busy || action is null)
        {
            return;
        }
        SetBusy(true);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            SetStatus(FriendlyExceptionMessage.Describe(ex), FlowUpdateStatusKind.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    public void SetAutoCheck(bool value)
    {
        _initializing = true;
        try { ChkAutoCheck.IsChecked = value; }
        finally { _initializing = false; }
    }

    private void OnAutoCheckToggled(object? sender, RoutedEventArgs e)
    {
        if (_initializing || _opts is null)
        {
            return;
        }
        // An indeterminate checkbox reports false.
        _opts.AutoCheckChanged?.Invoke(ChkAutoCheck.IsChecked == true);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BtnCheck.IsEnabled = !busy;
        BtnForce.IsEnabled = !busy;
        BtnResetIgnored.IsEnabled = !busy;
        // Rollback stays disabled after busy ends if RollbackEnabled was set to false.
        BtnRollback.IsEnabled = !busy && _rollbackAllowed;
    }
}

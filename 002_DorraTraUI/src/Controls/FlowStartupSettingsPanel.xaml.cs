using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Logging;
using DorraTra.Platform.Autostart;
using DorraTra.UI.Dialogs;
using DorraTra.UI.Resources;

using ElevationReq = DorraTra.Platform.Autostart.ElevationRequirement;

namespace DorraTra.UI.Controls;

public partial class FlowStartupSettingsPanel : UserControl
{
    /// <summary>
    /// Creates the fixed checkbox layout; nothing is shown or checked correctly until Configure
    /// runs.
    /// </summary>
    public FlowStartupSettingsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until Configure runs, so every public member first checks it and does nothing (or
    /// returns default) before then.
    /// </summary>
    private FlowStartupSettingsOptions? _opts;
    /// <summary>
    /// While true, the checkbox handlers ignore events, so assigning IsChecked from code is not
    /// treated as a user toggle.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// Snapshot of the last persisted state; IsDirty, Commit and Revert all compare against it.
    /// </summary>
    private FlowStartupSettingsValues _saved;
    /// <summary>
    /// Set when Configure forces AutoStartAsAdmin on in Deferred mode; Commit then persists it even
    /// though it matches the snapshot.
    /// </summary>
    private bool _adminFixPending;

    public void Configure(FlowStartupSettingsOptions options)
    {
        _opts = options ?? throw new System.ArgumentNullException(nameof(options));
        // Must be set before the IsChecked assignments below, or each Checked event would persist
        // and re-register with the OS.
        _initializing = true;

        ApplyVisibility(AutoStartChk, _opts.ShowAutoStart);
        // Sub-options appear only under a visible AutoStart, even when their own Show flag is
        // true.
        ApplyVisibility(AutoStartAsAdminChk, _opts.ShowAutoStart && _opts.ShowAutoStartAsAdmin);
        ApplyVisibility(AutoStartHiddenChk, _opts.ShowAutoStart && _opts.ShowAutoStartHidden);
        ApplyVisibility(AlwaysRunAsAdminChk, _opts.ShowAlwaysRunAsAdmin);
        ApplyVisibility(AlwaysStartHiddenChk, _opts.ShowAlwaysStartHidden);
        ApplyVisibility(MinimizeToTrayChk, _opts.ShowMinimizeToTray);

        bool startupGroupVisible = _opts.ShowAutoStart;
        bool pathGroupVisible = _opts.ShowAlwaysRunAsAdmin || _opts.ShowAlwaysStartHidden || _opts.ShowMinimizeToTray;
        // The divider shows only when both groups have something visible; with one group it would
        // be a stray line.
        GroupDivider.Visibility = startupGroupVisible && pathGroupVisible ? Visibility.Visible : Visibility.Collapsed;

        AutoStartChk.IsChecked = _opts.AutoStart;
        AutoStartAsAdminChk.IsChecked = _opts.AutoStartAsAdmin;
        AutoStartHiddenChk.IsChecked = _opts.AutoStartHidden;
        AlwaysRunAsAdminChk.IsChecked = _opts.AlwaysRunAsAdmin;
        AlwaysStartHiddenChk.IsChecked = _opts.AlwaysStartHidden;
        MinimizeToTrayChk.IsChecked = _opts.MinimizeToTray;

        // Sub-options can be changed only while AutoStart is on; their stored values are kept when
        // it is off.
        AutoStartAsAdminChk.IsEnabled = _opts.AutoStart;
        AutoStartHiddenChk.IsEnabled = _opts.AutoStart;

        // 관리자 권한이 필요한 프로세스면 AutoStartAsAdmin을 켜고 잠근다 — 기본 false면 켜고 Persist.
        if (ElevationReq.CurrentProcessRequiresAdmin)
        {
            // An elevated process must also start elevated, so the box is forced on and locked
            // regardless of the stored value.
            AutoStartAsAdminChk.IsChecked = true;
            AutoStartAsAdminChk.IsEnabled = false;
            AutoStartAsAdminChk.ToolTip = Strings.Startup_AdminRequiredLocked;
            if (!_opts.AutoStartAsAdmin)
            {
                _opts.AutoStartAsAdmin = true;
                // In Deferred mode nothing is written before Commit, so the forced value only
                // stays pending.
                if (Deferred) _adminFixPending = true;   // 확인 전까지 미리보기만, Commit에서 영속화
                else _opts.Persist?.Invoke(FlowStartupSettingsKey.AutoStartAsAdmin, true);
            }
        }

        _initializing = false;
        // 초기 상태 = saved. 이후 IsDirty는 사용자 토글로만 달라진다(로드 중 오탐 방지).
        _saved = Current;
    }

    private static void ApplyVisibility(UIElement el, bool visible)
        => el.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    // ===== dirty 추적 + 통합 대화상자용 프로그래밍 API =====

    /// <summary>true면 토글이 즉시 영속화하지 않고 <see cref="Changed"/>로만 알린다 — 호출자(통합 대화상자)가 확인 시 <see cref="Commit"/>, 취소 시 <see cref="Revert"/>를 호출.</summary>
    public bool Deferred { get; set; }

    /// <summary>스냅숏 대비 영속화되지 않은 변경이 있으면 true.</summary>
    public bool IsDirty => _opts is not null && Current != _saved;

    /// <summary>Deferred 상태의 토글 또는 기본값 채우기로 선택이 바뀌면 발생. <see cref="FillDefaults"/>는 <see cref="Deferred"/>와 무관하게 항상 발생.</summary>
    public event EventHandler? Changed;

    /// <summary>현재 선택 상태.</summary>
    public FlowStartupSettingsValues Current => _opts is null ? default : new FlowStartupSettingsValues(
        _opts.AutoStart, _opts.AutoStartAsAdmin, _opts.AutoStartHidden,
        _opts.AlwaysRunAsAdmin, _opts.AlwaysStartHidden, _opts.MinimizeToTray);

    /// <summary>
    /// 스냅숏 대비 달라진 키를 Persist로 저장하고 스냅숏을 갱신한다. 트레이 최소화 외의 상태가 바뀌면
    /// <see cref="SyncToOrchestrator"/>로 OS 측도 재등록한다.
    /// </summary>
    public void Commit()
    {
        if (_opts is null) return;
        var c = Current; var s = _saved;
        // Writes a key only when it differs from the snapshot; unchanged keys cause no Persist
        // call.
        void P(FlowStartupSettingsKey k, bool d, bool f) { if (d != f) _opts.Persist?.Invoke(k, d); }
        P(FlowStartupSettingsKey.AutoStart, c.AutoStart, s.AutoStart);
        P(FlowStartupSettingsKey.AutoStartAsAdmin, c.AutoStartAsAdmin, s.AutoStartAsAdmin);
        P(FlowStartupSettingsKey.AutoStartHidden, c.AutoStartHidden, s.AutoStartHidden);
        P(FlowStartupSettingsKey.AlwaysRunAsAdmin, c.AlwaysRunAsAdmin, s.AlwaysRunAsAdmin);
        P(FlowStartupSettingsKey.AlwaysStartHidden, c.AlwaysStartHidden, s.AlwaysStartHidden);
        P(FlowStartupSettingsKey.MinimizeToTray, c.MinimizeToTray, s.MinimizeToTray);
        // Configure에서 관리자 강제로 켠 AutoStartAsAdmin은 확인 시 영속화한다.
        // 값이 스냅숏과 달라졌으면 위에서 이미 Persist됐으므로 덮어쓰지 않는다.
        if (_adminFixPending && c.AutoStartAsAdmin == s.AutoStartAsAdmin)
            _opts.Persist?.Invoke(FlowStartupSettingsKey.AutoStartAsAdmin, c.AutoStartAsAdmin);
        _adminFixPending = false;
        // Advancing the snapshot makes IsDirty false until the next toggle.
        _saved = c;

        // MinimizeToTray는 OS 등록을 건드리지 않으므로 sync 불필요.
        var cOs = c with { MinimizeToTray = false };
        var sOs = s with { MinimizeToTray = false };
        if (cOs != sOs) SyncToOrchestrator();
    }

    /// <summary>영속화 없이, 마지막 저장 상태(스냅숏)로 되돌린다.</summary>
    public void Revert() => Show(_saved);

    /// <summary>선택을 옵션의 기본값(없으면 모두 해제)으로 채운다. 영속화는 하지 않는다.</summary>
    public void FillDefaults()
    {
        // With no Defaults the value is default, which clears every option; Changed fires even
        // when Deferred is false.
        Show(_opts?.Defaults ?? default);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>상태를 화면에 반영(초기화 플래그로 토글 핸들러 오발 방지), 자동 시작이 꺼져 있으면 하위 체크도 비활성.</summary>
    private void Show(FlowStartupSettingsValues v)
    {
        if (_opts is null) return;
        bool adminLock = ElevationReq.CurrentProcessRequiresAdmin;
        _initializing = true;
        try
        {
            _opts.AutoStart = v.AutoStart;
            // The admin lock wins over the value being shown, so Revert and FillDefaults can never
            // clear it.
            _opts.AutoStartAsAdmin = adminLock || v.AutoStartAsAdmin;
            _opts.AutoStartHidden = v.AutoStartHidden;
            _opts.AlwaysRunAsAdmin = v.AlwaysRunAsAdmin;
            _opts.AlwaysStartHidden = v.AlwaysStartHidden;
            _opts.MinimizeToTray = v.MinimizeToTray;
            AutoStartChk.IsChecked = _opts.AutoStart;
            AutoStartAsAdminChk.IsChecked = _opts.AutoStartAsAdmin;
            AutoStartHiddenChk.IsChecked = _opts.AutoStartHidden;
            AlwaysRunAsAdminChk.IsChecked = _opts.AlwaysRunAsAdmin;
            AlwaysStartHiddenChk.IsChecked = _opts.AlwaysStartHidden;
            MinimizeToTrayChk.IsChecked = _opts.MinimizeToTray;
            // Mirrors the enable rules in Configure and OnAutoStartToggled; keep all three in
            // step.
            AutoStartAsAdminChk.IsEnabled = _opts.AutoStart && !adminLock;
            AutoStartHiddenChk.IsEnabled = _opts.AutoStart;
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave the handlers muted for good.
            _initializing = false;
        }
    }

    /// <summary>
    /// 토글 단건 처리. Deferred면 Persist·OS 재등록 없이 <see cref="Changed"/>로만 알리고(상태는 <see cref="Current"/>로 읽는다),
    /// 아니면 Persist + (sync면) OS 재등록.
    /// </summary>
    private void Toggled(FlowStartupSettingsKey key, bool v, Action<FlowStartupSettingsOptions> set, bool sync)
    {
        // In immediate mode each toggle is written and the snapshot is updated right away, so
        // IsDirty stays false.
        if (_initializing || _opts is null) return;
        set(_opts);
        if (Deferred) { Changed?.Invoke(this, EventArgs.Empty); return; }
        _opts.Persist?.Invoke(key, v);
        if (sync) SyncToOrchestrator();
        _saved = Current;
    }

    private void OnAutoStartToggled(object sender, RoutedEventArgs e)
    {
        // The guard runs before IsEnabled is touched, so Show controls enablement on its own while
        // it loads values.
        if (_initializing || _opts is null) return;   // 초기화 중(Show()의 IsChecked 대입 포함)엔 전파/Persist·Sync 금지
        bool v = AutoStartChk.IsChecked == true;
        AutoStartAsAdminChk.IsEnabled = v && !ElevationReq.CurrentProcessRequiresAdmin;
        AutoStartHiddenChk.IsEnabled = v;
        Toggled(FlowStartupSettingsKey.AutoStart, v, o => o.AutoStart = v, sync: true);
    }

    private void OnAutoStartAsAdminToggled(object sender, RoutedEventArgs e)
    {
        bool v = AutoStartAsAdminChk.IsChecked == true;
        Toggled(FlowStartupSettingsKey.AutoStartAsAdmin, v, o => o.AutoStartAsAdmin = v, sync: true);
    }

    private void OnAutoStartHiddenToggled(object sender, RoutedEventArgs e)
    {
        bool v = AutoStartHiddenChk.IsChecked == true;
        Toggled(FlowStartupSettingsKey.AutoStartHidden, v, o => o.AutoStartHidden = v, sync: true);
    }

    private void OnAlwaysRunAsAdminToggled(object sender, RoutedEventArgs e)
    {
        bool v = AlwaysRunAsAdminChk.IsChecked == true;
        Toggled(FlowStartupSettingsKey.AlwaysRunAsAdmin, v, o => o.AlwaysRunAsAdmin = v, sync: true);
    }

    private void OnAlwaysStartHiddenToggled(object sender, RoutedEventArgs e)
    {
        bool v = AlwaysStartHiddenChk.IsChecked == true;
        Toggled(FlowStartupSettingsKey.AlwaysStartHidden, v, o => o.AlwaysStartHidden = v, sync: true);
    }

    private void OnMinimizeToTrayToggled(object sender, RoutedEventArgs e)
    {
        bool v = MinimizeToTrayChk.IsChecked == true;
        Toggled(FlowStartupSettingsKey.MinimizeToTray, v, o => o.MinimizeToTray = v, sync: false);
    }

    /// <summary>
    /// 자동 시작 등록/해제를 OS에 비동기 반영. AppId가 없으면 무동작.
    /// 예외는 자체 처리하고, 실패 시 로그를 남기고 인라인 ApplyFailedText 표시 + OnApplyFailed로 호출자에게 알린다.
    /// </summary>
    private async void SyncToOrchestrator()
    {
        // async void, so every failure must be handled here. With no AppId it returns before the
        // panel is disabled.
        if (_opts is null || string.IsNullOrWhiteSpace(_opts.AppId)) return;
        var opts = _opts;          // _opts가 바뀌어도 이후 경로에서 같은 옵션을 쓰도록 지역 캡처
        string appId = opts.AppId;
        // 스냅샷으로 캡처 — 백그라운드에서 await 중에도 일관된 settings로 Apply한다.
        var settings = new StartupSettings
        {
            AutostartEnabled = opts.AutoStart,
            AutostartAsAdmin = opts.AutoStartAsAdmin,
            AutostartHidden = opts.AutoStartHidden,
            AlwaysRunAsAdmin = opts.AlwaysRunAsAdmin,
            AlwaysStartHidden = opts.AlwaysStartHidden,
        };
        // Disabled while Apply runs, so another toggle cannot start an overlapping
        // re-registration.
        RootStack.IsEnabled = false;
        string? detail = null;
        bool ok;
        try
        {
            // OS 등록 작업은 UI 스레드를 막지 않도록 워커로 오프로드.
            ok = await Task.Run(() =>
            {
                var orchestrator = new StartupOrchestrator(appId) { TaskName = opts.TaskNameOverride };
                return orchestrator.Apply(settings);
            });
        }
        catch (Exception ex)   // 예외도 조용히 삼키지 않고 실패로 처리
        {
            ok = false;
            detail = ex.Message;
        }
        finally
        {
            RootStack.IsEnabled = true;
        }
        // A later success hides an earlier failure message.
        if (ok)
        {
            ApplyFailedText.Visibility = Visibility.Collapsed;
            return;
        }
        string message = Strings.Startup_ApplyFailed;
        DiagLog.Warn("Startup",
            $"{appId}: 자동 시작 등록 실패(enabled={settings.AutostartEnabled}, admin={settings.AutostartAsAdmin}){(detail == null ? "" : " — " + detail)}");
        DiagLog.Warn("FlowStartupSettingsPanel.Sync", appId + ": apply failed " + detail);
        ApplyFailedText.Text = message;
        ApplyFailedText.Visibility = Visibility.Visible;
        // A throwing callback is only logged, because an exception from async void would reach the
        // dispatcher.
        try { opts.OnApplyFailed?.Invoke(message); }
        catch (Exception notifyEx) { DiagLog.Warn("FlowStartupSettingsPanel.OnApplyFailed", notifyEx.Message ?? ""); }
    }
}

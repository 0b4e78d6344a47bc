using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// "둘러보기" 탭 — 앱 전역 설정(<see cref="FlowAnimations"/> 마스터 스위치, <see cref="RadiusTokens"/>)과
/// FlowWindow 크롬 토글(<see cref="FlowWindow.ShowTitleBar"/> 등)을 시연한다.
/// </summary>
public partial class ShowcaseOverview : UserControl
{
    // Pill 슬라이더의 최대값 — 이 값에 닿으면 Pill 토큰 값(999)으로 적용한다.
    private const double PillSliderMax = 40d;
    private const double PillTokenValue = 999d;

    // 슬라이더별 리소스 키와 기본값. 되돌리기 시 이 값으로 복원하고 앱 리소스 덮어쓰기를 제거한다.
    private static readonly (string Key, double Value)[] RadiusTokens =
    [
        ("RadiusXS", 2),
        ("RadiusSM", 4),
        ("RadiusBase", 4),
        ("RadiusMD", 4),
        ("RadiusLG", 4),
        ("RadiusPill", 999),
    ];

    private readonly HashSet<string> _overriddenKeys = new();

    private bool _suppressApply;
    private bool _wireCompleted;

    public ShowcaseOverview()
    {
        InitializeComponent();

        Loaded += OnLoaded;

        // 라벨은 핸들러에서 직접 Text를 갱신하고, 앱 리소스(CornerRadius)를 겨냥값으로 교체한다 —
        // 같은 <DynamicResource>를 쓰는 컨트롤이 바로 반영된다.
        XsSlider.ValueChanged += (_, e) => ApplyGlobal("RadiusXS", XsValue, e.NewValue);
        SmSlider.ValueChanged += (_, e) => ApplyGlobal("RadiusSM", SmValue, e.NewValue);
        BaseSlider.ValueChanged += (_, e) => ApplyGlobal("RadiusBase", BaseValue, e.NewValue);
        MdSlider.ValueChanged += (_, e) => ApplyGlobal("RadiusMD", MdValue, e.NewValue);
        LgSlider.ValueChanged += (_, e) => ApplyGlobal("RadiusLG", LgValue, e.NewValue);
        PillSlider.ValueChanged += (_, e) => ApplyGlobal("RadiusPill", PillValue, e.NewValue);

        // 마스터 스위치는 현재 설정값으로 초기화하고, 이벤트는 사용자 토글 시에만 설정에 반영한다.
        MasterAnim.IsChecked = FlowAnimations.Default.MotionEnabled;
        MasterAnim.Checked += (_, _) => FlowAnimations.Default.MotionEnabled = true;
        MasterAnim.Unchecked += (_, _) => FlowAnimations.Default.MotionEnabled = false;
    }

    private void ApplyGlobal(string key, TextBlock label, double v)
    {
        // Set during reset so slider changes made there do not write the resources back in.
        if (_suppressApply) return;
        var app = Application.Current;
        if (app == null) return;
        // The Pill slider stops at 40, so reaching its maximum maps to the Pill token 999; other
        // keys and lower Pill values are truncated to int, e.g. 12.7 becomes 12.
        var radius = key == "RadiusPill" && v >= PillSliderMax ? (int)PillTokenValue : (int)v;
        app.Resources[key] = new CornerRadius(radius);
        // Recorded so OnHostClosed removes only keys this view actually overrode.
        _overriddenKeys.Add(key);
        label.Text = radius.ToString(CultureInfo.CurrentCulture);
    }

    private void OnRadiusReset(object sender, RoutedEventArgs e) => ResetRadiusOverrides();

    /// <summary>라벨/앱 리소스/슬라이더 전부 원 값으로 되돌린다.</summary>
    private void ResetRadiusOverrides()
    {
        // 슬라이더 변경 콜백(ApplyGlobal)이 되돌림 도중 리소스를 다시 set하지 않게 가드한다.
        _suppressApply = true;
        try
        {
            XsSlider.Value = RadiusTokens[0].Value;
            SmSlider.Value = RadiusTokens[1].Value;
            BaseSlider.Value = RadiusTokens[2].Value;
            MdSlider.Value = RadiusTokens[3].Value;
            LgSlider.Value = RadiusTokens[4].Value;
            // Pill is set to the slider maximum rather than 999, which the slider range could not
            // hold; the label below still shows 999.
            PillSlider.Value = PillSliderMax;
        }
        finally
        {
            _suppressApply = false;
        }

        XsValue.Text = RadiusTokens[0].Value.ToString(CultureInfo.CurrentCulture);
        SmValue.Text = RadiusTokens[1].Value.ToString(CultureInfo.CurrentCulture);
        BaseValue.Text = RadiusTokens[2].Value.ToString(CultureInfo.CurrentCulture);
        MdValue.Text = RadiusTokens[3].Value.ToString(CultureInfo.CurrentCulture);
        LgValue.Text = RadiusTokens[4].Value.ToString(CultureInfo.CurrentCulture);
        PillValue.Text = RadiusTokens[5].Value.ToString(CultureInfo.CurrentCulture);

        var app = Application.Current;
        if (app != null)
        {
            // Every token key is removed, not just tracked ones, so the controls fall back to the
            // original resource values.
            foreach (var (key, _) in RadiusTokens)
            {
                app.Resources.Remove(key);
            }
        }

        _overriddenKeys.Clear();
    }

    // 이 뷰가 덮어쓴 앱 리소스 키는 호스트 창의 수명에 묶어 추적하고, 창이 닫히면 정리한다.
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the view is re-parented or re-shown; this guard keeps Closed
        // and the toggle handlers from being attached twice.
        if (_wireCompleted) return;

        var host = Window.GetWindow(this);
        if (host != null)
        {
            // Hooked before the FlowWindow check so overrides are cleaned up on close even when
            // the chrome toggles are disabled.
            host.Closed += OnHostClosed;
        }

        // ── FlowWindow 크롬 토글 배선 ──
        // 호스트가 FlowWindow가 아니면(가능성 낮음, 방어) 토글을 비활성화하고 안내만 남긴다.
        if (host is not FlowWindow win)
        {
            DisableChromeToggles(host);
            _wireCompleted = true;
            return;
        }

        // 현재 창 상태로 초기화하고, 사용자 토글은 Checked/Unchecked 핸들러로 창에 반영한다.
        ToggleTitleBar.IsChecked = win.ShowTitleBar;
        ToggleTitle.IsChecked = win.ShowTitle;
        ToggleMin.IsChecked = win.ShowMinimizeButton;
        ToggleMax.IsChecked = win.ShowMaximizeButton;
        ToggleClose.IsChecked = win.ShowCloseButton;

        ToggleTitleBar.Checked += (_, _) => win.ShowTitleBar = true;
        ToggleTitleBar.Unchecked += (_, _) => win.ShowTitleBar = false;
        ToggleTitle.Checked += (_, _) => win.ShowTitle = true;
        ToggleTitle.Unchecked += (_, _) => win.ShowTitle = false;
        ToggleMin.Checked += (_, _) => win.ShowMinimizeButton = true;
        ToggleMin.Unchecked += (_, _) => win.ShowMinimizeButton = false;
        ToggleMax.Checked += (_, _) => win.ShowMaximizeButton = true;
        ToggleMax.Unchecked += (_, _) => win.ShowMaximizeButton = false;
        ToggleClose.Checked += (_, _) => win.ShowCloseButton = true;
        ToggleClose.Unchecked += (_, _) => win.ShowCloseButton = false;

        _wireCompleted = true;
    }

    /// <summary>FlowWindow가 아닌 호스트(이론상)일 때 모든 토글을 비활성화하고 안내문을 띄운다.</summary>
    private void DisableChromeToggles(Window? host)
    {
        foreach (var b in new[]
                 {
                     ToggleTitleBar, ToggleTitle, ToggleMin, ToggleMax, ToggleClose
                 })
        {
            b.IsEnabled = false;
        }

        // A null host happens when the view is not yet inside a window; the fallback text stands
        // in for the type name.
        var hostName = host?.GetType().Name ?? "(창 없음)";
        ChromeToggleNote.Text = string.Format(
            CultureInfo.CurrentCulture,
            Strings.Showcase_ChromeTogglesUnavailableFormat,
            hostName);
        ChromeToggleNote.Visibility = Visibility.Visible;
    }

    /// <summary>이 뷰가 설정한 앱 리소스 키를 제거해 창이 닫힌 뒤 앱을 오염시키지 않는다.</summary>
    private void OnHostClosed(object? sender, EventArgs e)
    {
        // Unsubscribing drops the window's reference to this view once it has closed.
        if (sender is Window host) host.Closed -= OnHostClosed;

        // With nothing overridden there is nothing to remove from the app resources.
        if (_overriddenKeys.Count == 0) return;
        var app = Application.Current;
        if (app == null) return;

        foreach (var key in _overriddenKeys)
        {
            app.Resources.Remove(key);
        }

        _overriddenKeys.Clear();
    }
}

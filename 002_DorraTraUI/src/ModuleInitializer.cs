using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.Core.Mvvm;
using DorraTra.Platform.I18n;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI;

/// <summary>
/// UI 어셈블리 사전 초기화 — 이 어셈블리가 로드될 때 딱 한 번 실행됩니다.
/// ① 이 어셈블리의 다국어 문자열(Resources.Strings)을 I18n 레지스트리에 등록하고, 확인창 문자열(TimedConfirmStrings)도 미리 참조.
/// ② 툴팁 잔상 방지 — 열린 툴팁을 추적해 두었다가 앱 창이 비활성화될 때 전부 닫음.
/// ③ 스크롤·팝업 보조 기능 등록, Core 의 명령 재평가 훅 채우기, 저장 실패 토스트 연결.
/// </summary>
internal static class ModuleInitializer
{
    /// <summary>
    /// Set only once Application.Current exists, so windows loaded before the application object is
    /// created keep retrying until one succeeds.
    /// </summary>
    private static bool _appHookInstalled;

    /// <summary>
    /// 툴팁 닫기 안전망이 추적하는 열린 툴팁 — 이 목록에 든 것만 강제로 닫습니다. 잠금으로 보호합니다.
    /// </summary>
    private static readonly HashSet<ToolTip> _openTooltips = new();

    /// <summary>
    /// Runs once when the assembly loads, before any type in it is used, so strings and class
    /// handlers are in place before the first window appears.
    /// </summary>
    [ModuleInitializer]
    public static void Init()
    {
        // The strings and the WPF hooks are Windows-only, so the assembly also loads where WPF is
        // absent (the Linux test run): a ResourceManager reads the assembly's attributes, of which
        // ThemeInfo names a WPF type, and a method that names a missing WPF type fails as a whole
        // when compiled.
        if (!OperatingSystem.IsWindows()) return;

        // ① UI 레이어 자신의 다국어 문자열 등록 — 여기가 빠지면 이 어셈블리의 화면이 읽는 문자열 조회가 실패함니다.
        LocalizedStrings.RegisterUIResourceManager(Resources.Strings.ResourceManager);
        // 보조 다국어 파일(TimedConfirmStrings)도 로드 시점에 참조해 둔다.
        _ = TimedConfirmStrings.ResourceManager;

        InstallWpfHooks();
    }

    private static void InstallWpfHooks()
    {
        // ② 툴팁 잔상 방지 — 열린 툴팁을 추적해 두었다가 앱 창이 비활성화(포커스 이탈)될 때 전부 닫음니다.
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent, new RoutedEventHandler(OnToolTipOpened));
        // Removing on close keeps the set limited to tooltips that are still open, so it does not
        // keep every tooltip ever shown alive.
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.ClosedEvent, new RoutedEventHandler(OnToolTipClosed));
        // Window.Loaded is used as the first point where Application.Current can be expected,
        // since the Deactivated hook needs the application object.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        FlowScroll.Register();
        GhostPopupGuard.Register();
        // ③ Core 는 WPF 를 모르므로, 명령 재평가 훅이 비어 있으면 이 어셈블리가 채운다(이미 주입된 값은 덮지 않음).
        if (FlowCommandHooks.AddRequerySuggested == null)
        {
            // Filled only when still null, so a hook that was injected earlier wins and running
            // this again changes nothing.
            FlowCommandHooks.AddRequerySuggested = h => System.Windows.Input.CommandManager.RequerySuggested += h;
        }
        if (FlowCommandHooks.RemoveRequerySuggested == null)
        {
            FlowCommandHooks.RemoveRequerySuggested = h => System.Windows.Input.CommandManager.RequerySuggested -= h;
        }
        if (FlowCommandHooks.InvalidateRequerySuggested == null)
        {
            FlowCommandHooks.InvalidateRequerySuggested = System.Windows.Input.CommandManager.InvalidateRequerySuggested;
        }
        // 실패 토스트 브리지 — Core 가 알린 JSON 저장 실패를 사용자에게 보이는 자리.
        JsonStoreHealthToasts.Install();
    }

    private static void OnToolTipOpened(object sender, RoutedEventArgs e)
    {
        if (sender is ToolTip tip)
        {
            // Duplicate opens are harmless because the set ignores a second add of the same
            // tooltip.
            lock (_openTooltips) { _openTooltips.Add(tip); }
        }
    }

    private static void OnToolTipClosed(object sender, RoutedEventArgs e)
    {
        if (sender is ToolTip tip)
        {
            lock (_openTooltips) { _openTooltips.Remove(tip); }
        }
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (_appHookInstalled)
        {
            return; // 앱 객체의 비활성화 이벤트에 툴팁 닫기를 한 번만 연결
        }

        var app = Application.Current;
        if (app is null)
        {
            return; // 앱 객체가 아직 없음 — 다음 창이 로드될 때 다시 시도
        }

        _appHookInstalled = true;
        // The lambda is never removed, which is why the flag ensures it is attached only once for
        // the application's lifetime.
        app.Deactivated += (_, __) => CloseAllOpenToolTips();
    }

    /// <summary>열린 툴팁 전부를 강제로 닫음니다(앱 창이 비활성화될 때, 잔상 방지). 오류가 나도 화면에는 드러내지 않고
    /// 기록만 남김니다.</summary>
    private static void CloseAllOpenToolTips()
    {
        ToolTip[] snapshot;
        // The set is copied under the lock and closed outside it, because setting IsOpen raises
        // Closed, and that handler removes from the same set while the loop is running.
        lock (_openTooltips)
        {
            snapshot = new ToolTip[_openTooltips.Count];
            _openTooltips.CopyTo(snapshot);
        }
        foreach (var tip in snapshot)
        {
            try
            {
                // Each close is wrapped in its own try, so one failing tooltip does not stop the
                // others from closing.
                if (tip.IsOpen) tip.IsOpen = false;
            }
            catch (System.Exception ex)
            {
                DiagLog.Warn("DorraTra.UI.ToolTipClose", ex.Message);
            }
        }
    }
}

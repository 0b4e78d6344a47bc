using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Logging;
using DorraTra.Platform.I18n;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Services;

/// <summary>
/// 플로우 계정 브리지 — 플로우 창(AccountChrome 등)과 팝업이 공유하는 계정 상태·동작의 단일 창구.
///
/// 소비자 앱이 시작 시 Configure(isLoggedIn, username, login, logout) 로 1회 배선한다. 로그인/로그아웃의 실제 동작은 앱이 채우고,
/// 미배선이면 <see cref="ToggleAsync"/> 등은 아무 일도 하지 않고 미배선 경고를 진단 로그에 한 번 남긴다.
///
/// 로그인/로그아웃은 _busy 로 동시에 1건만 진행한다. 동작 예외는 진단 로그와 토스트로 알리고 false 를 반환한다 —
/// 토스트 표시 실패도 던지지 않고 진단 로그만 남긴다.
/// </summary>
public static class FlowAccountBridge
{
    /// <summary>로그인 여부 조회 — 배선 전에는 null.</summary>
    private static Func<bool>? _isLoggedIn;

    private static int _unconfiguredProbeScheduled;

    private static int _busy; // 1 = 로그인/로그아웃 진행 중

    /// <summary>로그인 여부 조회 함수 — 미배선이면 null 이고, 그때 미배선 경고 로그를 UI 스레드에 1회 예약한다.</summary>
    public static Func<bool>? IsLoggedIn
    {
        get
        {
            if (_isLoggedIn == null)
            {
                NoteUnconfiguredAccess();
            }

            return _isLoggedIn;
        }
        private set => _isLoggedIn = value;
    }

    private static void NoteUnconfiguredAccess()
    {
        // The flag is set once and never reset. Even if no dispatcher exists yet, no later access
        // schedules the check again.
        if (Interlocked.CompareExchange(ref _unconfiguredProbeScheduled, 1, 0) != 0)
        {
            return;
        }

        // 배선(앱 시작)보다 먼저 불릴 수 있으므로 UI 스레드에서 한 번 더 확인한 뒤에만 경고한다.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            return;
        }

        dispatcher.BeginInvoke(() =>
        {
            // This re-check runs at Background priority on the UI thread, so a Configure that
            // happens during startup suppresses the warning.
            if (IsConfigured)
            {
                return;
            }

            DiagLog.Warn("FlowAccountBridge", "계정 브리지가 배선되지 않았습니다(FlowAccountBridge.Configure 미호출). 타이틀바 계정 버튼은 표시되지만 클릭해도 아무 일도 일어나지 않습니다. 앱 시작 시 FlowAccountBridge.Configure(...) 를 호출하세요.");
        }, DispatcherPriority.Background);
    }

    /// <summary>로그인 ID/표시 이름 — null 또는 빈 문자열일 수 있다(비로그인).</summary>
    public static Func<string?>? Username { get; private set; }

    /// <summary>
    /// 로그인 동작 — 앱이 구현한다(AccountChrome/팝업은 상태·트리거만 안다).
    /// </summary>
    public static Func<Task>? LoginAsync { get; private set; }

    /// <summary>로그아웃 동작 — 앱이 구현한다.</summary>
    public static Func<Task>? LogoutAsync { get; private set; }

    /// <summary>
    /// 계정 창 열기 훅 — 앱이 채운다. 없으면 <see cref="ShowAccountInfo"/> 가 설정 화면 또는 메시지 상자로 대신한다.
    /// </summary>
    public static Action<Window?>? OpenAccountInfo { get; set; }

    /// <summary>
    /// 계정 정보 보기 — 앱 훅이 있으면 그쪽, 없으면 설정 화면의 계정 항목, 그것도 안 되면 계정 이름을 보여 주는 메시지 상자.
    /// </summary>
    public static void ShowAccountInfo(Window? owner)
    {
        if (OpenAccountInfo is { } open)
        {
            open(owner);
            return;
        }

        if (FlowSettingsNavigator.TryOpen(owner, "account"))
        {
            return;
        }

        var name = Username?.Invoke();
        var loc = LocalizedStrings.Instance;
        FlowMessageBox.Info(
            string.Format(
                CultureInfo.CurrentCulture,
                loc["Acct_InfoFormat"],
                string.IsNullOrWhiteSpace(name) ? loc["Acct_Account"] : name),
            loc["Acct_Info"],
            owner);
    }

    /// <summary>배선 완료 여부.</summary>
    public static bool IsConfigured => _isLoggedIn != null;

    /// <summary>상태(로그인 유무·이름·버튼 문구) 변경 알림 — 구독자: AccountChrome.</summary>
    public static event Action? StateChanged;

    /// <summary>
    /// 소비자 1회 배선 — 배선 후 StateChanged 를 알린다.
    /// </summary>
    public static void Configure(
        Func<bool> isLoggedIn,
        Func<string?> username,
        Func<Task> loginAsync,
        Func<Task> logoutAsync)
    {
        // Nothing blocks a second call. It replaces all four delegates and notifies again.
        IsLoggedIn = isLoggedIn;
        Username = username;
        LoginAsync = loginAsync;
        LogoutAsync = logoutAsync;
        RaiseStateChanged();
    }

    /// <summary>
    /// 로그인/로그아웃 동작이 진행 중인지.
    /// </summary>
    public static bool IsBusy => Volatile.Read(ref _busy) != 0;

    /// <summary>
    /// 로그인 실행 — 성공 시 true, 미배선·진행 중·실패 시 false.
    /// </summary>
    public static Task<bool> SignInAsync() => RunGuardedAsync(LoginAsync, "로그인");

    /// <summary>로그아웃 실행 — 성공 시 true, 미배선·진행 중·실패 시 false.</summary>
    public static Task<bool> SignOutAsync() => RunGuardedAsync(LogoutAsync, "로그아웃");

    /// <summary>
    /// 현재 로그인 상태에 따라 로그아웃 또는 로그인.
    /// </summary>
    public static Task<bool> ToggleAsync()
        => _isLoggedIn?.Invoke() == true ? SignOutAsync() : SignInAsync();

    /// <summary>현재 상태에 맞는 메뉴 문구.</summary>
    public static string MenuHeader =>
        LocalizedStrings.Instance[_isLoggedIn?.Invoke() == true ? "Acct_SignOut" : "Acct_SignIn"];

    /// <summary>
    /// ToggleAsync and MenuHeader read the field directly, so probing state does not schedule the
    /// unconfigured warning. A null action here does.
    /// </summary>
    private static async Task<bool> RunGuardedAsync(Func<Task>? action, string what)
    {
        // An unconfigured call returns before touching _busy, so it never blocks a later real
        // request.
        if (action == null)
        {
            NoteUnconfiguredAccess();
            return false;
        }

        // Only one sign-in or sign-out runs at a time. An overlapping call returns false without
        // running the action or showing a toast.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            // 이미 진행 중 — 겹친 요청은 건너뛴다.
            return false;
        }

        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("Account", $"{what} 실패: {ex.GetType().Name}: {ex.Message}");
            // The first entry is a one-line summary. This one keeps the full exception text with
            // its stack.
            DiagLog.Warn("FlowAccountBridge", $"{what} 실패: {ex}");
            try
            {
                FlowToastHost.Show(FriendlyExceptionMessage.Describe(ex), FlowToastType.Error, 5);
            }
            catch (Exception toastEx)
            {
                // 토스트 표시가 던져도 결과를 기다리지 않는 호출이 관찰되지 않은 예외로 남지 않게 로그만 남긴다.
                DiagLog.Warn("FlowAccountBridge", $"토스트 실패: {toastEx.Message}");
            }
            return false;
        }
        finally
        {
            // Busy is cleared before notifying, so subscribers that read IsBusy see false.
            // Notification also follows failures.
            Volatile.Write(ref _busy, 0);
            // 도중에 바뀐 로그인 상태를 끝에 한 번 알린다.
            RaiseStateChanged();
        }
    }

    /// <summary>상태 변경 통지 — 다른 스레드에서 불려도 구독자는 UI 스레드에서 호출된다.</summary>
    public static void RaiseStateChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Calls from other threads are queued and return before handlers run. On the UI thread, or
        // with no Application, handlers run synchronously.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => StateChanged?.Invoke());
            return;
        }

        StateChanged?.Invoke();
    }
}

using System.Windows;
using System.Windows.Threading;
using DorraTra.Installer;
using DorraTra.UI.Services;

namespace PelbeDexSetup;

/// <summary>--selftest-login — 로그인 창에 아이디와 비밀번호를 쳐 넣고 제출해, 가려진 칸과 서버 확인에 간 값을 본다.</summary>
static class SelfTest
{
    /// <summary>
    /// 0 = 비밀번호 칸이 같은 길이로 가려졌고, 확인에 아이디(다듬은 것)와 비밀번호(친 그대로)가 갔고, 창이 그 값으로 닫혔다.
    /// 1 = 그렇지 않다. 서버에는 가지 않는다.
    /// </summary>
    public static int Login(SetupLang L)
    {
        InstallerHost.Ensure(AppTheme.Dark);
        const string user = "selftest", pw = " p@ss w0rd! ";
        string? sentUser = null, sentPw = null;
        bool masked = false;
        var w = new ServerLoginWindow("PelbeDex", "http://127.0.0.1", null, SetupWindow.LoginTextOf(L),
            (u, p) => { sentUser = u; sentPw = p; return Task.FromResult<string?>(null); })
        {
            WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000, ShowInTaskbar = false,
        };
        w.Loaded += (_, _) =>
        {
            w.Dispatcher.InvokeAsync(() => masked = w.TypeAndSubmitForTest("  " + user + " ", pw), DispatcherPriority.Input);
            // 제출이 창을 닫지 못했으면 여기서 닫는다(결과는 실패).
            w.Dispatcher.InvokeAsync(() => { if (w.IsVisible) w.Close(); }, DispatcherPriority.ApplicationIdle);
        };
        bool closedOk = w.ShowDialog() == true;
        return masked && closedOk && sentUser == user && sentPw == pw && w.UserName == user && w.Password == pw ? 0 : 1;
    }
}

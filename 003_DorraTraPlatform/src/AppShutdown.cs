using System.Windows;

namespace DorraTra.Platform;

/// <summary>
/// 앱 종료의 한 자리 — 창들에게 닫기를 물어(<see cref="TryCloseWindowsForExit"/>) 모두 닫히면 종료를 선언하고
/// (<see cref="RequestExit"/>), 그동안 <see cref="IsExiting"/> 으로 "종료 중" 을 알린다.
/// </summary>
public static class AppShutdown
{
    static volatile bool _exiting;
    static volatile bool _confirming;

    /// <summary>종료가 선언되었거나 창을 닫는 중.</summary>
    public static bool IsExiting => _exiting;

    /// <summary>창들이 닫기를 확인하는 중(창이 취소하면 종료가 거두어진다).</summary>
    public static bool IsConfirmingExit => _confirming;

    /// <summary>
    /// 열린 창을 위에서부터 닫는다. 어느 창이든 닫기를 취소하면 종료를 거두고 false.
    /// </summary>
    public static bool TryCloseWindowsForExit()
    {
        var app = Application.Current;
        if (app is null)
            return true;
        if (!app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(TryCloseWindowsForExit);
        _exiting = true;
        _confirming = true;
        try
        {
            foreach (var w in app.Windows.Cast<System.Windows.Window>().Reverse().ToList())
            {
                w.Close();
                // 닫힌 창은 목록에서 빠진다 — 남아 있으면 그 창이 닫기를 취소했다.
                if (app.Windows.Cast<System.Windows.Window>().Contains(w))
                {
                    _exiting = false;
                    return false;
                }
            }
            return true;
        }
        finally
        {
            _confirming = false;
        }
    }

    /// <summary>종료를 선언하고 응용 프로그램을 끝낸다(UI 스레드에서).</summary>
    public static void RequestExit()
    {
        _exiting = true;
        var app = Application.Current;
        if (app is null)
            return;
        if (app.Dispatcher.CheckAccess())
            app.Shutdown();
        else
            app.Dispatcher.BeginInvoke(() => app.Shutdown());
    }
}

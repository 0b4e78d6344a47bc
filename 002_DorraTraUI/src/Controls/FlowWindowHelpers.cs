using System.Windows;
using System.Windows.Input;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls;

/// <summary>
/// 창 드래그 헬퍼. <c>Window.DragMove()</c> 는 상황에 따라
/// <see cref="System.InvalidOperationException"/> 을 던지는데,
/// 이 래퍼가 예외를 흡수하고 <see cref="DiagLog"/> 에 기록해 UI 는 그대로 유지한다.
/// </summary>
public static class FlowWindowHelpers
{
    /// <summary>예외를 흡수하는 DragMove. 호출부는 <c>FlowWindowHelpers.SafeDragMove(this)</c> 로 교체한다.</summary>
    public static void SafeDragMove(Window window)
    {
        // A null window is a silent no-op and writes nothing to DiagLog.
        if (window == null) return;
        // Only InvalidOperationException is caught and logged; any other exception from DragMove
        // still reaches the caller.
        try
        {
            // DragMove does not return until the mouse button is released, so code after this call
            // runs only once the drag ends.
            window.DragMove();
        }
        catch (System.InvalidOperationException ex)
        {
            // DragMove 는 마우스 버튼이 눌려 있지 않으면 던진다. 핵심 기능과 무관해 무시.
            DiagLog.Warn("FlowWindowHelpers", "DragMove 무시됨: " + ex.Message);
        }
    }

    /// <summary>
    /// <c>Content += (s,e) => window.DragMove()</c> 대신 연결할 핸들러 — 왼쪽 버튼이 눌려 있을
    /// 때만 DragMove 를 호출한다.
    /// </summary>
    public static MouseButtonEventHandler DragHandler(Window window) =>
        (_, e) => { if (e.LeftButton == MouseButtonState.Pressed) SafeDragMove(window); };
}

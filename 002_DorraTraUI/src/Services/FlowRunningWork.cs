/*
 * Polls every open WPF window that implements IFlowRunningWorkHost to decide whether an action
 * must be refused while work runs, or to cancel all running work. A host whose IsWorkRunning
 * throws is treated as running, so it blocks the action and is also sent CancelWork.
 */
using System.Windows;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Services;

public static class FlowRunningWork
{
    public static bool AnyRunning() => AnyRunning(Hosts());

    public static bool AnyRunning(IEnumerable<IFlowRunningWorkHost> hosts) => hosts.Any(SafeIsRunning);

    public static string? RefuseWhileBusy(string refusalMessage) =>
        AnyRunning() ? refusalMessage : null;

    public static int CancelAll() => CancelAll(Hosts());

    public static int CancelAll(IEnumerable<IFlowRunningWorkHost> hosts)
    {
        var n = 0;
        // ToList snapshots the running hosts before the first CancelWork call. n counts only
        // cancels that did not throw; for example, three running hosts with one failing returns 2.
        foreach (var h in hosts.Where(SafeIsRunning).ToList())
        {
            try
            {
                h.CancelWork();
                n++;
            }
            catch (Exception ex)
            {
                DiagLog.Warn(nameof(FlowRunningWork), $"작업 취소 실패({h.GetType().Name}): {ex.GetType().Name}: {ex.Message}");
            }
        }
        return n;
    }

    private static IEnumerable<IFlowRunningWorkHost> Hosts() =>
        Application.Current?.Windows.OfType<IFlowRunningWorkHost>().ToList()
        ?? (IEnumerable<IFlowRunningWorkHost>)Array.Empty<IFlowRunningWorkHost>();

    private static bool SafeIsRunning(IFlowRunningWorkHost h)
    {
        try { return h.IsWorkRunning; }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowRunningWork), "작업 중 판정 실패(" + h.GetType().Name + ") — 일하는 중으로 봄: " + ex.Message);
            return true;
        }
    }
}

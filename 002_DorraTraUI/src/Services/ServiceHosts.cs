/*
 * Host contracts: one reports and cancels running work, and the other shows tray notifications and
 * is disposable.
 */
using System;

namespace DorraTra.UI.Services;

public interface IFlowRunningWorkHost
{
    bool IsWorkRunning { get; }

    void CancelWork();
}

public interface ITrayIconHost : IDisposable
{
    void ShowNotification(string title, string message, FlowToastType type = FlowToastType.Info);
}

/*
 * Lets a background operation drive one progress toast window. Update, SetIndeterminate, Complete
 * and Fail queue changes to the window on the dispatcher. Cancel closes the window and signals
 * through the onCancel callback, the CancellationToken and the Cancelled event. _closed is the
 * shared stop flag: once a terminal call or Cancel sets it, later updates are dropped, and
 * ApplyWindow closes any window supplied after that.
 */
using System.Windows;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Services;

public sealed class FlowToastProgressHandle
{
    private FlowToastHost.ToastWindow? _win;
    private readonly CancellationTokenSource _cts = new();
    private bool _closed;
    private Action? _onCancel;
    private int _cancelled;

    internal FlowToastProgressHandle(FlowToastHost.ToastWindow win) => _win = win;

    internal void ApplyWindow(FlowToastHost.ToastWindow win)
    {
        _win = win;
        if (_closed)
        {
            try { if (win.IsVisible) win.CloseForCancel(); }
            catch (InvalidOperationException ex) { DiagLog.Warn(nameof(FlowToastProgressHandle) + ".ApplyWindow", ex.ToString()); }
        }
    }

    internal FlowToastProgressHandle(FlowToastHost.ToastWindow win, Action onCancel)
        : this(win) => _onCancel = onCancel;

    public CancellationToken CancellationToken => _cts.Token;

    public bool IsCancellationRequested => _cts.IsCancellationRequested;

    public event EventHandler? Cancelled;

    public void Cancel()
    {
        // Interlocked.Exchange lets only the first Cancel call proceed, so closing and signalling
        // happen at most once even when several threads call Cancel.
        if (Interlocked.Exchange(ref _cancelled, 1) != 0) return;
        var app = Application.Current;
        // The close and the signals run inline when there is no application or when Cancel is
        // already on the UI thread; otherwise they are queued to the dispatcher.
        if (app is null || app.Dispatcher.CheckAccess())
        {
            CloseForCancel();
            SignalCancelled();
            return;
        }
        app.Dispatcher.InvokeAsync(() =>
        {
            CloseForCancel();
            SignalCancelled();
        });
    }

    private void CloseForCancel()
    {
        _closed = true;
        try { if (_win?.IsVisible == true) _win.CloseForCancel(); }
        catch (InvalidOperationException ex) { DiagLog.Warn(nameof(FlowToastProgressHandle) + ".Close", ex.ToString()); }
    }

    private void Run(Action<FlowToastHost.ToastWindow> op, bool terminal)
    {
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // The flag is checked when the queued action runs. An update queued before Complete
            // but run after it is therefore discarded. A terminal call sets the flag even if the
            // window is no longer visible. With no current Application, Run does nothing.
            if (_closed) return;
            if (terminal) _closed = true;
            if (_win is null || !_win.IsVisible) return;
            try { op(_win); }
            catch (InvalidOperationException ex) { DiagLog.Warn(nameof(FlowToastProgressHandle), ex.ToString()); }
        });
    }

    public void Update(double value, string? status = null)
    {
        Run(w =>
        {
            if (value < 0) w.SetIndeterminate(status);
            else w.SetProgress(value, status);
        }, terminal: false);
    }

    public void SetIndeterminate(string? status = null) => Run(w => w.SetIndeterminate(status), terminal: false);

    public void Complete(string? message = null) => Run(w => w.Finish(false, message), terminal: true);

    public void Fail(string? message = null) => Run(w => w.Finish(true, message), terminal: true);

    private void SignalCancelled()
    {
        // Each signal has its own guard, so a throwing onCancel or event handler does not stop the
        // rest. onCancel runs before the token is cancelled.
        try { _onCancel?.Invoke(); }
        catch (Exception ex) { DiagLog.Warn(nameof(FlowToastProgressHandle) + ".onCancel", ex.ToString()); }
        try { _cts.Cancel(); }
        catch (AggregateException ex) { DiagLog.Warn(nameof(FlowToastProgressHandle) + ".Cancel", ex.ToString()); }
        try { Cancelled?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { DiagLog.Warn(nameof(FlowToastProgressHandle) + ".Cancelled", ex.ToString()); }
    }
}

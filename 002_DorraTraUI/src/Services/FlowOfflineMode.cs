/*
 * Keeps one process-wide offline state in a volatile Info reference that is null when offline mode
 * is off. Activate stores a non-null Info and Clear resets it. Each change goes through Raise,
 * which fires Changed on the WPF dispatcher thread when one exists and then calls
 * FlowAccountBridge.RaiseStateChanged.
 */
using DorraTra.Core.Logging;

namespace DorraTra.UI.Services;

public static class FlowOfflineMode
{
    private static volatile Info? _current;

    public static bool IsActive => _current != null;

    public static Info? Current => _current;

    public static event Action? Changed;

    public static void Activate(Info info)
    {
        ArgumentNullException.ThrowIfNull(info);
        _current = info;
        Raise();
    }

    public static void Clear()
    {
        // Clearing an already-null state returns without notifying. Activate has no such check and
        // notifies even when it sets the same Info again.
        if (_current == null) return;
        _current = null;
        Raise();
    }

    private static void Raise()
    {
        try
        {
            var d = System.Windows.Application.Current?.Dispatcher;
            if (d != null && !d.CheckAccess())
                d.BeginInvoke(new Action(() => Changed?.Invoke()));
            else
                Changed?.Invoke();
        }
        catch (Exception ex)
        {
            DiagLog.Warn(nameof(FlowOfflineMode), $"알림 실패: {ex.Message}");
        }
        FlowAccountBridge.RaiseStateChanged();
    }

    public sealed record Info(string AppId, DateTime? ExpiresAtUtc, string Issuer);
}

/*
 * Supplies a remote host panel with its target's name, badges, viewers, quick keys and capability
 * flags. It also provides async actions for capturing, sending keys and text, exchanging the
 * clipboard, kicking a viewer and closing the app.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorraTra.UI.Controls.Remote;

public interface IRemoteHostPanelSource
{
    string TargetName { get; }

    IReadOnlyList<string> Badges { get; }

    IReadOnlyList<RemoteHostPanelViewer> Viewers { get; }

    IReadOnlyList<(string, string)> QuickKeys { get; }

    string UnavailableReason { get; }

    bool CanPreview { get; }

    bool CanInput { get; }

    bool CanClipboardSend { get; }

    bool CanClipboardRead { get; }

    bool CanKick { get; }

    bool CanCloseApp { get; }

    /// <summary>
    /// Only the capture call takes a cancellation token.
    /// </summary>
    Task<RemoteHostPanelCapture> CaptureAsync(CancellationToken ct);

    Task SendKeyAsync(string combo, string label);

    Task SendTextAsync(string text);

    Task SendClipboardAsync(string text);

    Task<string> GetClipboardAsync();

    Task KickAsync(string viewerId);

    Task CloseAppAsync();
}

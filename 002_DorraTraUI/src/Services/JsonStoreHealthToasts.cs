/*
 * Turns JsonStoreHealth read-failure and save-blocked events into warning toasts. Each kind is
 * shown at most once per file path, until a Recovered event for that path clears it. Install
 * subscribes only on its first call.
 */
using System.IO;
using System.Windows;
using DorraTra.Core.IO;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Services;

internal static class JsonStoreHealthToasts
{
    private static readonly HashSet<string> s_shown = new(StringComparer.OrdinalIgnoreCase);
    private static int s_installed;

    public static void Install()
    {
        if (Interlocked.Exchange(ref s_installed, 1) == 1) return;

        JsonStoreHealth.ReadFailed += (_, e) => Show(e.Path, Strings.Storage_ReadFailedFormat, "read:");
        JsonStoreHealth.SaveBlocked += (_, e) => Show(e.Path, Strings.Storage_SaveBlockedFormat, "save:");
        JsonStoreHealth.Recovered += (_, e) =>
        {
            lock (s_shown) { s_shown.Remove("read:" + e.Path); s_shown.Remove("save:" + e.Path); }
        };
    }

    private static void Show(string path, string format, string kind)
    {
        lock (s_shown)
        {
            // The key joins the kind prefix and the path, such as "read:" plus the path, compared
            // case-insensitively. If the key is already present, the toast is skipped.
            if (!s_shown.Add(kind + path)) return;
        }
        var app = Application.Current;
        if (app is null) return;

        app.Dispatcher.BeginInvoke(new Action(() =>
        {
            var visible = false;
            foreach (Window w in app.Windows)
                if (w.IsVisible) { visible = true; break; }

            // With no visible window the key is removed again, so a later failure event for the
            // same path can still show a toast.
            if (!visible)
            {
                lock (s_shown) { s_shown.Remove(kind + path); }
                return;
            }

            FlowToastHost.Show(
                format.Replace("{0}", Path.GetFileName(path), StringComparison.Ordinal),
                FlowToastType.Warning,
                8,
                tag: "jsonstore:" + kind + path);
        }));
    }
}

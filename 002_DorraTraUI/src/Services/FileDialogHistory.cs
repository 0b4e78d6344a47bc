using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using DorraTra.Core.Paths;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Services;

/// <summary>
/// Remembers the last folder used by each open/save dialog, keyed by its history key.
/// </summary>
public static class FileDialogHistory
{
    /// <summary>
    /// Guards lazy creation so concurrent first calls share one store instead of each building its
    /// own.
    /// </summary>
    private static readonly object Gate = new();
    private static FileDialogHistoryStore _default;

    internal static FileDialogHistoryStore Default
    {
        get
        {
            lock (Gate)
            {
                if (_default != null) return _default;
                // Each entry assembly gets its own history file; "DorraTra" is used when there is
                // no entry assembly, or when it has no name.
                string name = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "DorraTra";
                // Assignment inside return caches the store, so later calls return at the check
                // above without rebuilding the path.
                return _default = new FileDialogHistoryStore(Path.Combine(FlowFolders.RoamingRoot, "DorraTra", name, "file-dialog-history.json"));
            }
        }
    }

    /// <summary>Gets or sets the setting that enables folder history.</summary>
    public static bool Enabled { get => Default.Enabled; set => Default.Enabled = value; }

    /// <summary>Clears the folder history.</summary>
    public static void Clear() => Default.Clear();

    /// <summary>Returns the remembered folder for a history key.</summary>
    public static string GetRememberedFolder(string historyKey)
        => Default.GetRemembered(FileDialogHistoryStore.ExplicitKey(historyKey));

    public static FlowFileExplorerViewState LoadExplorerState()
        => Default.LoadExplorerState();

    public static void SaveExplorerState(FlowFileExplorerViewState state)
        => Default.SaveExplorerState(state);
}

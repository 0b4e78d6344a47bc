/*
 * Plain settable data shapes for file-dialog history: an enabled flag, remembered folders keyed by
 * string, a LastAny string, and an optional block of explorer view settings that lists per-folder
 * views by path.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using DorraTra.Core.Paths;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Services;

internal sealed class ExplorerViewData
{
    public int View { get; set; }
    public int Pane { get; set; }
    /// <summary>
    /// Initializers give a new object a 320 pane width, visible extensions and, for history,
    /// Enabled true.
    /// </summary>
    public double PaneWidth { get; set; } = 320;
    public bool ShowHidden { get; set; }
    public bool ShowExtensions { get; set; } = true;
    public List<FolderViewData> Folders { get; set; } = new();
}

internal sealed class FolderViewData
{
    public string Path { get; set; } = string.Empty;
    public int View { get; set; }
}

internal sealed class FileDialogHistoryData
{
    public bool Enabled { get; set; } = true;
    public Dictionary<string, string> Folders { get; set; } = new();
    public string LastAny { get; set; }
    public ExplorerViewData Explorer { get; set; }
}

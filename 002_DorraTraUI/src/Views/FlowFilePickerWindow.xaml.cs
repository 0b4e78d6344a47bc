/*
 * Runs a modal picker that opens one file, opens several files, saves a file or picks a folder,
 * according to the mode chosen at construction. The constructor sets up the labels and controls
 * for that mode and restores the explorer view state and the remember-location setting from
 * FileDialogHistory. It also loads filter groups and wires explorer selection and path changes to
 * SyncFileNameFromSelection and UpdateOkEnabled. The OK button, Enter in the name box, a
 * double-click and entry activation all go through TryConfirm, which checks the input for the
 * mode, sets SelectedPath or SelectedPaths, sets DialogResult and closes. On close the property
 * handlers are removed and the view state is saved.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Views;

public partial class FlowFilePickerWindow : FlowWindow
{
    /// <summary>
    /// Fixed for the window's lifetime; it drives the button text, the name box behaviour, when OK
    /// is enabled and how TryConfirm validates.
    /// </summary>
    private readonly FlowFilePickerMode _mode;
    /// <summary>
    /// Normalized to a leading dot, or null when blank; it takes precedence over the filter-derived
    /// extension in ResolveDefaultExt.
    /// </summary>
    private readonly string? _defaultExt;

    /// <summary>
    /// Set only by TryConfirm in OpenFile, SaveFile and PickFolder modes; it stays null when the
    /// dialog is cancelled.
    /// </summary>
    internal string? SelectedPath { get; private set; }
    /// <summary>
    /// Set only in OpenFiles mode, with the full paths of the selected non-directory entries.
    /// </summary>
    internal string[]? SelectedPaths { get; private set; }

    /// <summary>
    /// When true, SaveFile mode asks before returning the path of a file that already exists.
    /// </summary>
    internal bool OverwritePrompt { get; init; } = true;

    internal FlowFilePickerWindow(FlowFilePickerMode mode, string title, string? filter,
        string? initialDirectory, string? defaultFileName, string? defaultExt = null)
    {
        InitializeComponent();

        _mode = mode;
        // For example "txt" becomes ".txt", ".csv" is kept as is, and "  " becomes null.
        _defaultExt = string.IsNullOrWhiteSpace(defaultExt)
            ? null
            : defaultExt.StartsWith('.') ? defaultExt : "." + defaultExt;

        Title = title;
        OkBtn.Content = mode switch
        {
            FlowFilePickerMode.SaveFile => Strings.Common_Save,
            FlowFilePickerMode.PickFolder => Strings.SelectFolder,
            FlowFilePickerMode.OpenFiles => Strings.Open_4,
            _ => Strings.Open_4,
        };

        FileNameLabel.Text = mode switch
        {
            FlowFilePickerMode.OpenFiles => Strings.FileNameS,
            FlowFilePickerMode.PickFolder => Strings.FolderName,
            _ => Strings.FileName_2,
        };

        if (mode == FlowFilePickerMode.OpenFiles)
            Explorer.AllowMultiSelect = true;
        // In OpenFiles mode the box only mirrors the selection, so a typed name is never used for
        // confirmation.
        FileNameBox.IsReadOnly = mode == FlowFilePickerMode.OpenFiles;

        if (!string.IsNullOrEmpty(defaultFileName))
            FileNameBox.Text = defaultFileName;

        Explorer.RememberViewPerFolder = true;
        Explorer.ApplyViewState(FileDialogHistory.LoadExplorerState());
        // Widened to at least 1040 when the restored view state shows a side pane.
        if (Explorer.PaneMode != FlowFileExplorerPane.None && Width < 1040)
            Width = 1040;
        // An initial directory that does not exist on disk is ignored, and the explorer keeps its
        // current path.
        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            Explorer.CurrentPath = initialDirectory;

        // The checkbox writes straight to the shared FileDialogHistory.Enabled setting, so the
        // change sticks even if the dialog is then cancelled.
        RememberLocationCheck.IsChecked = FileDialogHistory.Enabled;
        RememberLocationCheck.Checked += (_, _) => FileDialogHistory.Enabled = true;
        RememberLocationCheck.Unchecked += (_, _) => FileDialogHistory.Enabled = false;

        try
        {
            // The favorites file sits under the roaming root as DorraTra, then the entry assembly
            // name (or "DorraTra"), then favorites.json; any failure is only logged, and the
            // window opens without favorites persistence.
            string app = Assembly.GetEntryAssembly()?.GetName().Name ?? "DorraTra";
            string fav = Path.Combine(Core.Paths.FlowFolders.RoamingRoot, "DorraTra", app, "favorites.json");
            Explorer.FavoritesPersistencePath = fav;
        }
        catch (Exception ex) { Core.Logging.DiagLog.Warn(nameof(FlowFilePickerWindow), "favorites path 설정 실패: " + ex.Message); }

        // Filters are ignored when picking folders; when groups exist, the first one is selected
        // and applied to the explorer at once.
        if (mode != FlowFilePickerMode.PickFolder && !string.IsNullOrEmpty(filter))
        {
            var groups = FlowFilePickerFilter.ParseFilterGroups(filter);
            if (groups.Count > 0)
            {
                foreach (var g in groups)
                    FilterBox.Items.Add(g);
                FilterBox.Visibility = Visibility.Visible;
                FilterBox.SelectedIndex = 0;
                Explorer.Filter = groups[0].GlobPattern;
            }
        }

        // Captured in the tunneling phase, before the explorer's own double-click handling can
        // change SelectedEntry, so that a double-click on a folder never confirms the dialog.
        Explorer.PreviewMouseDoubleClick += (_, _) => _dblClickWasDirectory = Explorer.SelectedEntry?.IsDirectory == true;
        Explorer.MouseDoubleClick += (_, e) =>
        {
            bool wasDir = _dblClickWasDirectory;
            _dblClickWasDirectory = false;
            if (wasDir) return;
            if (!Explorer.IsItemElement(e.OriginalSource)) return;
            // A double-click that also raised EntryActivated within the last 500 ms is dropped, so
            // one gesture calls TryConfirm only once.
            if (Environment.TickCount64 - _lastActivationTick < 500) return;
            TryConfirm();
        };
        Explorer.EntryActivated += (_, en) =>
        {
            // In SaveFile mode, activating a file copies its name into the box first, so
            // TryConfirm saves over that file (subject to the overwrite prompt).
            if (_mode == FlowFilePickerMode.SaveFile && en is { IsDirectory: false })
                FileNameBox.Text = en.Name;
            TryConfirm();
            _lastActivationTick = Environment.TickCount64;
        };

        // The value-changed handlers fire only on later changes, so the initial OK state and name
        // text are computed here.
        Loaded += (_, _) =>
        {
            Explorer.Focus();
            UpdateOkEnabled();
            SyncFileNameFromSelection();
        };

        // AddValueChanged keeps a strong reference to the handler, which is why the same three
        // descriptors are unhooked in Closed.
        var descSelected = DependencyPropertyDescriptor.FromProperty(FlowFileExplorer.SelectedEntryProperty, typeof(FlowFileExplorer));
        var descSelectedMulti = DependencyPropertyDescriptor.FromProperty(FlowFileExplorer.SelectedEntriesProperty, typeof(FlowFileExplorer));
        var descCurrentPath = DependencyPropertyDescriptor.FromProperty(FlowFileExplorer.CurrentPathProperty, typeof(FlowFileExplorer));
        EventHandler onChange = (_, _) => { SyncFileNameFromSelection(); UpdateOkEnabled(); };
        descSelected?.AddValueChanged(Explorer, onChange);
        descSelectedMulti?.AddValueChanged(Explorer, onChange);
        descCurrentPath?.AddValueChanged(Explorer, onChange);

        FileNameBox.TextChanged += (_, _) =>
        {
            if (ValidationMessage.Visibility == Visibility.Visible)
                ClearValidationMessage();
            UpdateOkEnabled();
        };

        Closed += (_, _) =>
        {
            descSelected?.RemoveValueChanged(Explorer, onChange);
            descSelectedMulti?.RemoveValueChanged(Explorer, onChange);
            descCurrentPath?.RemoveValueChanged(Explorer, onChange);
            // The view state is saved whether the dialog was confirmed or cancelled.
            FileDialogHistory.SaveExplorerState(Explorer.CaptureViewState());
        };

        PreviewKeyDown += OnPreviewKeyDown;
    }

    private bool _dblClickWasDirectory;

    /// <summary>
    /// Half of long.MinValue keeps TickCount64 minus this value from overflowing while still
    /// passing the 500 ms check on the first double-click.
    /// </summary>
    private long _lastActivationTick = long.MinValue / 2;

    /// <summary>
    /// SaveFile has no case here, so whatever the user typed survives selection changes; in
    /// OpenFile, selecting a folder leaves the box unchanged.
    /// </summary>
    private void SyncFileNameFromSelection()
    {
        switch (_mode)
        {
            case FlowFilePickerMode.OpenFile:
            {
                var e = Explorer.SelectedEntry;
                if (e != null && !e.IsDirectory)
                    FileNameBox.Text = e.Name;
                break;
            }
            case FlowFilePickerMode.OpenFiles:
            {
                var names = Explorer.SelectedEntries
                    .Where(x => !x.IsDirectory)
                    .Select(x => x.Name)
                    .ToArray();
                // For example, a.txt and "b c.txt" give "a.txt" "b c.txt", each quoted and joined
                // by a space.
                FileNameBox.Text = names.Length switch
                {
                    0 => string.Empty,
                    1 => names[0],
                    _ => string.Join(" ", names.Select(n => "\"" + n + "\"")),
                };
                break;
            }
            case FlowFilePickerMode.PickFolder:
            {
                // Trailing separators are trimmed first because Path.GetFileName of "C:\Data\" is
                // empty, while "C:\Data" gives "Data".
                string? name = Explorer.SelectedEntry is { IsDirectory: true } dir
                    ? dir.Name
                    : Path.GetFileName(Explorer.CurrentPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? string.Empty);
                FileNameBox.Text = name;
                break;
            }
        }
    }

    private void FilterBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (FilterBox.SelectedItem is FilterGroup group)
        {
            // Switching filters can change the extension that ResolveDefaultExt appends on save.
            Explorer.Filter = group.GlobPattern;
            ClearValidationMessage();
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Explorer view shortcuts get first chance; a key they handle goes no further.
        if (Explorer.TryHandleViewShortcut(e))
        {
            e.Handled = true;
            return;
        }

        // Esc 또는 Ctrl+W → 취소.
        if (e.Key == Key.Escape || (e.Key == Key.W && Keyboard.Modifiers == ModifierKeys.Control))
        {
            DialogResult = false;
            Close();
            e.Handled = true;
            return;
        }

        // 파일명 입력란에서 Enter → 확인 (다중 열기 모드 제외).
        if (e.Key == Key.Enter
            && FileNameBox.IsFocused
            && _mode != FlowFilePickerMode.OpenFiles)
        {
            TryConfirm();
            e.Handled = true;
        }
    }

    private void UpdateOkEnabled()
    {
        // OpenFile is enabled by any typed text even if no such file exists, because TryConfirm
        // checks existence and shows a message; PickFolder needs only a current path.
        OkBtn.IsEnabled = _mode switch
        {
            FlowFilePickerMode.OpenFile => Explorer.SelectedEntry is { IsDirectory: false } || !string.IsNullOrWhiteSpace(FileNameBox.Text),
            FlowFilePickerMode.OpenFiles => Explorer.SelectedEntries.Any(x => !x.IsDirectory),
            FlowFilePickerMode.PickFolder => !string.IsNullOrEmpty(Explorer.CurrentPath) || !string.IsNullOrWhiteSpace(FileNameBox.Text),
            FlowFilePickerMode.SaveFile => !string.IsNullOrWhiteSpace(FileNameBox.Text),
            _ => true,
        };
    }

    private void FileNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Queued on the dispatcher so the check runs after this key event has been processed,
        // rather than against the text as it was before the key.
        Dispatcher.BeginInvoke(UpdateOkEnabled, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ShowValidationMessage(string text)
    {
        ValidationMessage.Text = text;
        ValidationMessage.Visibility = Visibility.Visible;
    }

    private void ClearValidationMessage()
    {
        ValidationMessage.Text = string.Empty;
        ValidationMessage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The explicit default extension wins; otherwise the first pattern of the selected filter is
    /// used, e.g. "*.png;*.jpg" gives ".png", while "*.tx*" or an empty glob gives null.
    /// </summary>
    private string? ResolveDefaultExt()
    {
        if (!string.IsNullOrEmpty(_defaultExt))
            return _defaultExt;

        if (FilterBox.SelectedItem is FilterGroup group)
        {
            var glob = group.GlobPattern;
            if (glob is { Length: > 0 })
            {
                var first = glob.Split(';')[0].Trim();
                var ext = Path.GetExtension(first);
                if (!string.IsNullOrEmpty(ext) && !ext.Contains('*'))
                    return ext;
            }
        }

        return null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => TryConfirm();

    private void TryConfirm()
    {
        // Once DialogResult is set, by confirming or cancelling, later calls from a second click
        // or activation do nothing.
        if (DialogResult.HasValue) return;

        switch (_mode)
        {
            case FlowFilePickerMode.OpenFile:
            {
                var sel = Explorer.SelectedEntry;
                // A selected file wins over the text; otherwise a relative name is resolved
                // against the current folder, and a missing file leaves the dialog open with a
                // message.
                if (sel is { IsDirectory: false })
                {
                    SelectedPath = sel.FullPath;
                    DialogResult = true;
                    Close();
                    return;
                }
                var typed = FileNameBox.Text?.Trim();
                if (!string.IsNullOrEmpty(typed))
                {
                    string path = Path.IsPathRooted(typed) ? typed : Path.Combine(Explorer.CurrentPath ?? string.Empty, typed);
                    if (File.Exists(path))
                    {
                        SelectedPath = path;
                        DialogResult = true;
                        Close();
                        return;
                    }
                    ShowValidationMessage(string.Format(Strings.FilePicker_FileNotFoundFormat, path));
                }
                break;
            }
            case FlowFilePickerMode.OpenFiles:
            {
                var paths = Explorer.SelectedEntries.Where(x => !x.IsDirectory).Select(x => x.FullPath).ToArray();
                // No files are selected, so the dialog stays open without any message.
                if (paths.Length == 0) return;
                SelectedPaths = paths;
                DialogResult = true;
                Close();
                break;
            }
            case FlowFilePickerMode.SaveFile:
            {
                var typed = FileNameBox.Text?.Trim();
                if (string.IsNullOrEmpty(typed)) return;
                string dir = Explorer.CurrentPath;
                // Without a current folder there is nothing to combine with, so the dialog stays
                // open silently.
                if (string.IsNullOrEmpty(dir)) return;
                string finalName = Path.GetFileName(typed);
                // The leaf is checked against invalid file-name characters and the whole text
                // against invalid path characters, so "sub\out.txt" is accepted but "sub\" (empty
                // leaf) shows the invalid-name message.
                if (string.IsNullOrEmpty(finalName) || finalName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || typed.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    ShowValidationMessage(string.Format(Strings.FilePicker_InvalidNameFormat, typed));
                    return;
                }
                var ext = ResolveDefaultExt();
                // The extension is added only when none was typed: "report" with ".csv" becomes
                // "report.csv", while "report.txt" is unchanged.
                if (!string.IsNullOrEmpty(ext) && string.IsNullOrEmpty(Path.GetExtension(typed)))
                    typed += ext;
                string full = Path.Combine(dir, typed);
                if (OverwritePrompt && File.Exists(full))
                {
                    var r = FlowMessageBox.Question(string.Format(Strings.FilePicker_OverwriteConfirmFormat, typed), Strings.ConfirmOverwrite, FlowDialogButtons.YesNo, this);
                    // Any answer other than Yes keeps the dialog open so another name can be
                    // typed.
                    if (r != FlowDialogResult.Yes) return;
                }
                SelectedPath = full;
                DialogResult = true;
                Close();
                break;
            }
            case FlowFilePickerMode.PickFolder:
            {
                string? proposed = null;
                var sel = Explorer.SelectedEntry;
                // The order is: a selected folder, then the typed text as an existing folder path,
                // then the current folder when the text is empty or names the current folder
                // itself.
                if (sel is { IsDirectory: true })
                    proposed = sel.FullPath;
                else
                {
                    var typed = FileNameBox.Text?.Trim();
                    if (!string.IsNullOrEmpty(typed))
                    {
                        string pathTyped = Path.IsPathRooted(typed) ? typed : Path.Combine(Explorer.CurrentPath ?? string.Empty, typed);
                        if (Directory.Exists(pathTyped))
                            proposed = pathTyped;
                        else if (!IsCurrentFolderName(typed))
                        {
                            ShowValidationMessage(string.Format(Strings.FilePicker_FolderNotFoundFormat, pathTyped));
                            return;
                        }
                    }
                    proposed ??= Explorer.CurrentPath;
                }
                if (string.IsNullOrEmpty(proposed)) return;
                SelectedPath = proposed;
                DialogResult = true;
                Close();
                break;
            }
        }
    }

    private bool IsCurrentFolderName(string typed)
        => IsCurrentFolderName(typed, Explorer.CurrentPath);

    /// <summary>
    /// With current path "C:\Data\Proj\", both "proj" (matching the leaf, case-insensitive) and
    /// "C:\Data\Proj" (the whole path) return true; a null or empty path returns false, and the
    /// leaf match does not trim separators from the typed text.
    /// </summary>
    internal static bool IsCurrentFolderName(string typed, string? currentPath)
    {
        if (string.IsNullOrEmpty(currentPath)) return false;
        string trimmed = currentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(typed.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), trimmed, StringComparison.OrdinalIgnoreCase))
            return true;
        string? leaf = Path.GetFileName(trimmed);
        return !string.IsNullOrEmpty(leaf)
            && string.Equals(typed, leaf, StringComparison.OrdinalIgnoreCase);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Explicit cancel, matching what Esc and Ctrl+W do in OnPreviewKeyDown.
        DialogResult = false;
        Close();
    }
}

/// <summary>The picker's filter string (label|patterns pairs), read apart from the window.</summary>
internal static class FlowFilePickerFilter
{
    internal static System.Collections.Generic.List<FilterGroup> ParseFilterGroups(string filter)
    {
        // Tokens are read in label/pattern pairs, so an unpaired trailing token is ignored and a
        // pair with empty patterns is skipped.
        string[] tokens = filter.Split('|');
        var list = new System.Collections.Generic.List<FilterGroup>();
        for (int i = 0; i + 1 < tokens.Length; i += 2)
        {
            string label = tokens[i].Trim();
            string exts = tokens[i + 1].Trim();
            if (string.IsNullOrEmpty(exts)) continue;
            // For "Text|*.txt|All (*.*)|*.*", the result is "Text (*.txt)" with glob "*.txt" and
            // "All (*.*)" with an empty glob, because every pattern was "*.*"; a label without '('
            // gets its patterns appended.
            string glob = exts.Split(';').All(p => p.Trim() == "*.*") ? string.Empty : exts;
            string display = label.Contains('(') ? label : (label + " (" + exts + ")");
            list.Add(new FilterGroup { Label = display, GlobPattern = glob });
        }
        return list;
    }
}

/// <summary>
/// ToString returns Label so the filter combo box shows the display text for each item.
/// </summary>
internal sealed class FilterGroup
{
    public string Label { get; init; } = string.Empty;
    public string GlobPattern { get; init; } = string.Empty;
    public override string ToString() => Label;
}

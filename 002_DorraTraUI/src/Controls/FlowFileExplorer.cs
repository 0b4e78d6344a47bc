/*
 * Browses the file system as a templated WPF control. Property-changed callbacks connect the
 * parts: a path change records history and calls Reload. Reload reads the folder on a worker
 * thread into FileEntry objects and wraps them in a ListCollectionView that filters by _patterns
 * and sorts with EntryComparer. SyncSelection then publishes the selection, status text and pane
 * contents. Until OnApplyTemplate finds PART_List, most of these steps return early, so it repeats
 * them once the parts exist. File operations go through Run, which turns I/O failures into message
 * boxes, and then reload with the new or changed path selected.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using DorraTra.Core.IO;
using DorraTra.Core.Logging;
using DorraTra.Platform.Shell;
using DorraTra.UI.Behaviors;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// The file browser of the file and folder pickers: a toolbar (back, forward, up, refresh, path,
/// view menu, new folder), a sidebar of favourites, quick-access folders and drives, the file
/// list in one of the <see cref="FlowFileExplorerView"/> layouts, and an optional details or
/// preview pane. An empty <see cref="CurrentPath"/> lists the drives ("This PC").
/// </summary>
[TemplatePart(Name = "PART_List", Type = typeof(ListView))]
[TemplatePart(Name = "PART_PathBox", Type = typeof(TextBox))]
[TemplatePart(Name = "PART_DetailsPane", Type = typeof(FlowFileDetailsPane))]
[TemplatePart(Name = "PART_PreviewPane", Type = typeof(FlowFilePreviewPane))]
public class FlowFileExplorer : Control
{
    /// <summary>The same bounds the view-state store clamps a saved width to.</summary>
    private const double MinPaneWidth = 200, MaxPaneWidth = 1200;

    /// <summary>The store keeps at most this many per-folder views; the newest come first.</summary>
    private const int MaxFolderViews = 200;

    /// <summary>
    /// Two-way by default. The coerce callback turns null into an empty string, so all the code can
    /// test CurrentPath.Length without a null check. The changed callback passes the old value to
    /// OnCurrentPathChanged for the history.
    /// </summary>
    public static readonly DependencyProperty CurrentPathProperty = DependencyProperty.Register(
        nameof(CurrentPath), typeof(string), typeof(FlowFileExplorer),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((FlowFileExplorer)d).OnCurrentPathChanged((string?)e.OldValue ?? string.Empty),
            (_, v) => v ?? string.Empty));

    /// <summary>
    /// Only SyncSelection writes this, setting it to the first entry of SelectedEntries in display
    /// order, or null when nothing is selected.
    /// </summary>
    private static readonly DependencyPropertyKey SelectedEntryPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedEntry), typeof(FileEntry), typeof(FlowFileExplorer), new PropertyMetadata(null));
    public static readonly DependencyProperty SelectedEntryProperty = SelectedEntryPropertyKey.DependencyProperty;

    /// <summary>
    /// The default is an empty array rather than null, so Reload and the menus can enumerate it
    /// before any selection has been made.
    /// </summary>
    private static readonly DependencyPropertyKey SelectedEntriesPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(SelectedEntries), typeof(IReadOnlyList<FileEntry>), typeof(FlowFileExplorer),
        new PropertyMetadata(Array.Empty<FileEntry>()));
    public static readonly DependencyProperty SelectedEntriesProperty = SelectedEntriesPropertyKey.DependencyProperty;

    /// <summary>
    /// Switches the list between Single and Extended selection as soon as the value changes,
    /// provided the template has been applied.
    /// </summary>
    public static readonly DependencyProperty AllowMultiSelectProperty = DependencyProperty.Register(
        nameof(AllowMultiSelect), typeof(bool), typeof(FlowFileExplorer),
        new PropertyMetadata(false, (d, _) => ((FlowFileExplorer)d).ApplySelectionMode()));

    /// <summary>
    /// Has no callback. It is read when the path changes, in SetView, in RememberedView and in
    /// CaptureViewState.
    /// </summary>
    public static readonly DependencyProperty RememberViewPerFolderProperty = DependencyProperty.Register(
        nameof(RememberViewPerFolder), typeof(bool), typeof(FlowFileExplorer), new PropertyMetadata(false));

    /// <summary>
    /// A change rebuilds the layout through ApplyView. Setting View directly does not record a
    /// per-folder choice; SetView does that.
    /// </summary>
    public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(
        nameof(View), typeof(FlowFileExplorerView), typeof(FlowFileExplorer),
        new PropertyMetadata(FlowFileExplorerView.Details, (d, _) => ((FlowFileExplorer)d).ApplyView()));

    public static readonly DependencyProperty PaneModeProperty = DependencyProperty.Register(
        nameof(PaneMode), typeof(FlowFileExplorerPane), typeof(FlowFileExplorer),
        new PropertyMetadata(FlowFileExplorerPane.None, (d, _) => ((FlowFileExplorer)d).UpdatePanes()));

    /// <summary>
    /// Coerced into MinPaneWidth..MaxPaneWidth. For example, a saved or dragged width of 150
    /// becomes 200 and 5000 becomes 1200.
    /// </summary>
    public static readonly DependencyProperty PaneWidthProperty = DependencyProperty.Register(
        nameof(PaneWidth), typeof(double), typeof(FlowFileExplorer),
        new PropertyMetadata(320d, null, (_, v) => Math.Clamp((double)v, MinPaneWidth, MaxPaneWidth)));

    /// <summary>Semicolon-separated patterns for files ("*.png;*.jpg"); empty shows every file. Folders always show.</summary>
    public static readonly DependencyProperty FilterProperty = DependencyProperty.Register(
        nameof(Filter), typeof(string), typeof(FlowFileExplorer),
        new PropertyMetadata(string.Empty, (d, _) => ((FlowFileExplorer)d).OnFilterChanged()));

    /// <summary>
    /// Each new value reloads the favourites from that file and drops the ones held before.
    /// </summary>
    public static readonly DependencyProperty FavoritesPersistencePathProperty = DependencyProperty.Register(
        nameof(FavoritesPersistencePath), typeof(string), typeof(FlowFileExplorer),
        new PropertyMetadata(null, (d, _) => ((FlowFileExplorer)d).LoadFavorites()));

    /// <summary>
    /// Hidden items are skipped while the folder is read, not by the view filter, so a change needs
    /// a full Reload.
    /// </summary>
    public static readonly DependencyProperty ShowHiddenProperty = DependencyProperty.Register(
        nameof(ShowHidden), typeof(bool), typeof(FlowFileExplorer),
        new PropertyMetadata(false, (d, _) => ((FlowFileExplorer)d).Reload()));

    /// <summary>
    /// Has no callback here. It is carried in the view state and toggled from the view menu.
    /// </summary>
    public static readonly DependencyProperty ShowFileExtensionsProperty = DependencyProperty.Register(
        nameof(ShowFileExtensions), typeof(bool), typeof(FlowFileExplorer), new PropertyMetadata(true));

    /// <summary>
    /// Both sort properties swap in a new EntryComparer through ApplySort; the folder is not read
    /// again.
    /// </summary>
    public static readonly DependencyProperty SortKeyProperty = DependencyProperty.Register(
        nameof(SortKey), typeof(FlowFileExplorerSortKey), typeof(FlowFileExplorer),
        new PropertyMetadata(FlowFileExplorerSortKey.Name, (d, _) => ((FlowFileExplorer)d).ApplySort()));

    public static readonly DependencyProperty SortDescendingProperty = DependencyProperty.Register(
        nameof(SortDescending), typeof(bool), typeof(FlowFileExplorer),
        new PropertyMetadata(false, (d, _) => ((FlowFileExplorer)d).ApplySort()));

    /// <summary>
    /// Set by ApplyView from the catalog's size for the current view.
    /// </summary>
    private static readonly DependencyPropertyKey IconSizePropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IconSize), typeof(double), typeof(FlowFileExplorer), new PropertyMetadata(16d));
    public static readonly DependencyProperty IconSizeProperty = IconSizePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey StatusTextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(StatusText), typeof(string), typeof(FlowFileExplorer), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty StatusTextProperty = StatusTextPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey EmptyTextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(EmptyText), typeof(string), typeof(FlowFileExplorer), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty EmptyTextProperty = EmptyTextPropertyKey.DependencyProperty;

    /// <summary>
    /// History stacks: the last element is the most recent. GoHistory pops from one list and pushes
    /// the current path onto the other.
    /// </summary>
    private readonly List<string> _back = new();
    private readonly List<string> _forward = new();
    /// <summary>
    /// Per-folder views, newest first, with at most one entry per path (SetView removes the old
    /// one) and capped at MaxFolderViews.
    /// </summary>
    private readonly List<FlowFolderViewEntry> _folderViews = new();
    /// <summary>
    /// Used for folders without a remembered view, and the value CaptureViewState saves when views
    /// are kept per folder.
    /// </summary>
    private FlowFileExplorerView _defaultView = FlowFileExplorerView.Details;
    /// <summary>
    /// True only while GoHistory sets CurrentPath, so that OnCurrentPathChanged does not record
    /// that move as a new step.
    /// </summary>
    private bool _historyMove;
    /// <summary>
    /// The listing from the last completed load. _entriesView wraps it with the filter and the
    /// sort.
    /// </summary>
    private List<FileEntry> _entries = new();
    private ListCollectionView? _entriesView;
    /// <summary>
    /// Parsed from Filter by OnFilterChanged and read by Matches for each entry.
    /// </summary>
    private string[] _patterns = Array.Empty<string>();
    /// <summary>
    /// Token of the newest Reload. Starting another load cancels it, so only the latest read
    /// reaches the list.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Null when FavoritesPersistencePath is empty; the favourites are then kept in memory only.
    /// </summary>
    private JsonFileStore<List<string>>? _favoritesStore;

    private ListView? _list;
    private TextBox? _pathBox;
    private FlowFileDetailsPane? _details;
    private FlowFilePreviewPane? _preview;
    private ButtonBase? _backButton, _forwardButton, _upButton;
    /// <summary>
    /// Built once per template and reused each time the view returns to Details.
    /// </summary>
    private GridView? _gridView;

    static FlowFileExplorer()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowFileExplorer),
            new FrameworkPropertyMetadata(typeof(FlowFileExplorer)));
    }

    public FlowFileExplorer()
    {
        // Quick-access folders and drives are read once here; nothing in this class refreshes them
        // later.
        QuickAccess = new ObservableCollection<ShortcutEntry>(QuickAccessFolders());
        Drives = new ObservableCollection<ShortcutEntry>(Environment.GetLogicalDrives().Select(root =>
            new ShortcutEntry { Label = root, Path = root, Icon = ShellIconService.GetDriveIcon(root) }));
        // Starts in Documents. IsLoaded is still false here, so no history is recorded, and the
        // Reload this triggers returns at once because _list is null.
        SetCurrentValue(CurrentPathProperty, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        // Sidebar entries are buttons whose data is the shortcut; one handler serves them all.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Toolbar buttons wired by Wire mark their clicks handled, so they never reach this
            // handler. Other clicks whose element has no ShortcutEntry as its data pass through
            // untouched.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is ShortcutEntry shortcut)
            {
                CurrentPath = shortcut.Path;
                e.Handled = true;
            }
        }));
        // Cancels an unfinished load so its result is not applied after the control leaves the
        // tree.
        Unloaded += (_, _) => _loadCts?.Cancel();
    }

    /// <summary>Raised when a file is opened by double-click or Enter; folders are entered instead.</summary>
    public event EventHandler<FileEntry>? EntryActivated;

    public string CurrentPath
    {
        get => (string)GetValue(CurrentPathProperty);
        set => SetValue(CurrentPathProperty, value);
    }

    public FileEntry? SelectedEntry
    {
        get => (FileEntry?)GetValue(SelectedEntryProperty);
        private set => SetValue(SelectedEntryPropertyKey, value);
    }

    public IReadOnlyList<FileEntry> SelectedEntries
    {
        get => (IReadOnlyList<FileEntry>)GetValue(SelectedEntriesProperty);
        private set => SetValue(SelectedEntriesPropertyKey, value);
    }

    public bool AllowMultiSelect
    {
        get => (bool)GetValue(AllowMultiSelectProperty);
        set => SetValue(AllowMultiSelectProperty, value);
    }

    /// <summary>When true, a view chosen in a folder is kept for that folder and restored on return.</summary>
    public bool RememberViewPerFolder
    {
        get => (bool)GetValue(RememberViewPerFolderProperty);
        set => SetValue(RememberViewPerFolderProperty, value);
    }

    public FlowFileExplorerView View
    {
        get => (FlowFileExplorerView)GetValue(ViewProperty);
        set => SetValue(ViewProperty, value);
    }

    /// <summary>The side pane beside the list; None shows the file list only.</summary>
    public FlowFileExplorerPane PaneMode
    {
        get => (FlowFileExplorerPane)GetValue(PaneModeProperty);
        set => SetValue(PaneModeProperty, value);
    }

    public double PaneWidth
    {
        get => (double)GetValue(PaneWidthProperty);
        set => SetValue(PaneWidthProperty, value);
    }

    public string Filter
    {
        get => (string)GetValue(FilterProperty);
        set => SetValue(FilterProperty, value);
    }

    /// <summary>The JSON file that keeps the favourite folders; null keeps them for this session only.</summary>
    public string? FavoritesPersistencePath
    {
        get => (string?)GetValue(FavoritesPersistencePathProperty);
        set => SetValue(FavoritesPersistencePathProperty, value);
    }

    public bool ShowHidden
    {
        get => (bool)GetValue(ShowHiddenProperty);
        set => SetValue(ShowHiddenProperty, value);
    }

    public bool ShowFileExtensions
    {
        get => (bool)GetValue(ShowFileExtensionsProperty);
        set => SetValue(ShowFileExtensionsProperty, value);
    }

    public FlowFileExplorerSortKey SortKey
    {
        get => (FlowFileExplorerSortKey)GetValue(SortKeyProperty);
        set => SetValue(SortKeyProperty, value);
    }

    public bool SortDescending
    {
        get => (bool)GetValue(SortDescendingProperty);
        set => SetValue(SortDescendingProperty, value);
    }

    /// <summary>The icon edge of the current view, for the item templates.</summary>
    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        private set => SetValue(IconSizePropertyKey, value);
    }

    public string StatusText
    {
        get => (string)GetValue(StatusTextProperty);
        private set => SetValue(StatusTextPropertyKey, value);
    }

    /// <summary>What the list shows when it has no items: the empty-folder text or why the folder could not be read.</summary>
    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        private set => SetValue(EmptyTextPropertyKey, value);
    }

    public ObservableCollection<ShortcutEntry> Favorites { get; } = new();

    public ObservableCollection<ShortcutEntry> QuickAccess { get; }

    public ObservableCollection<ShortcutEntry> Drives { get; }

    /// <summary>Drive and share roots ("C:\", "\\server\share"): no rename or delete, and no extra details are read.</summary>
    public static bool IsProtectedRoot(FileEntry entry)
    {
        // Example: "C:\" has the root "C:\", so it is protected; "C:\Users" has the root "C:\" and
        // is not. Trailing separators are ignored on both sides and case does not matter.
        var path = entry.FullPath;
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            var root = Path.GetPathRoot(path);
            return !string.IsNullOrEmpty(root)
                && string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // A path that the Path methods reject is treated as not protected.
            return false;
        }
    }

    // ----- view state -----

    public void ApplyViewState(FlowFileExplorerViewState state)
    {
        // Replaces the default view, the per-folder list, the display flags, the pane width
        // (clamped by coercion) and the pane, in that order.
        ArgumentNullException.ThrowIfNull(state);
        _defaultView = state.View;
        _folderViews.Clear();
        // Blank paths are dropped. Because the list is kept newest first, Take keeps the newest
        // MaxFolderViews entries.
        _folderViews.AddRange(state.FolderViews.Where(f => !string.IsNullOrWhiteSpace(f.Path)).Take(MaxFolderViews));
        ShowHidden = state.ShowHidden;
        ShowFileExtensions = state.ShowFileExtensions;
        PaneWidth = state.PaneWidth;
        PaneMode = state.Pane;
        // Comes last so the current folder shows its remembered view when there is one, and
        // otherwise the restored default.
        View = RememberedView(CurrentPath) ?? _defaultView;
    }

    /// <summary>
    /// With per-folder views on, View may be a folder-specific choice, so _defaultView is saved
    /// instead. The folder entries are copied so that later changes to _folderViews do not alter
    /// the captured state.
    /// </summary>
    public FlowFileExplorerViewState CaptureViewState() => new()
    {
        View = RememberViewPerFolder ? _defaultView : View,
        ShowHidden = ShowHidden,
        ShowFileExtensions = ShowFileExtensions,
        PaneWidth = PaneWidth,
        Pane = PaneMode,
        FolderViews = _folderViews.Select(f => new FlowFolderViewEntry { Path = f.Path, View = f.View }).ToList(),
    };

    /// <summary>Switches the list layout; with <see cref="RememberViewPerFolder"/> the choice is kept for the current folder.</summary>
    public void SetView(FlowFileExplorerView view)
    {
        View = view;
        // At This PC (empty path), or with per-folder memory off, the choice becomes the default
        // for all folders.
        if (!RememberViewPerFolder || string.IsNullOrEmpty(CurrentPath))
        {
            _defaultView = view;
            return;
        }
        // Moves this folder's entry to the front. Example: with 200 entries and a new folder, the
        // list grows to 201 and the oldest, at index 200, is removed.
        _folderViews.RemoveAll(f => SamePath(f.Path, CurrentPath));
        _folderViews.Insert(0, new FlowFolderViewEntry { Path = CurrentPath, View = view });
        if (_folderViews.Count > MaxFolderViews) _folderViews.RemoveRange(MaxFolderViews, _folderViews.Count - MaxFolderViews);
    }

    /// <summary>Shows <paramref name="pane"/>, or hides it when it is already showing.</summary>
    public void TogglePane(FlowFileExplorerPane pane) =>
        PaneMode = PaneMode == pane ? FlowFileExplorerPane.None : pane;

    /// <summary>Ctrl+Shift+1..8 picks a view, Alt+P and Alt+Shift+P toggle the preview and details panes.</summary>
    public bool TryHandleViewShortcut(KeyEventArgs e)
    {
        // The catalog maps the resolved key and modifiers to a view, a pane or neither. Only a
        // match marks the shortcut as handled.
        var (view, pane) = FlowFileExplorerViewCatalog.ParseShortcut(FlowItemKeyRouter.Resolve(e), Keyboard.Modifiers);
        if (view is { } v) SetView(v);
        else if (pane is { } p) TogglePane(p);
        else return false;
        return true;
    }

    /// <summary>True when <paramref name="originalSource"/> lies on an item of the file list, not on empty space or a scroll bar.</summary>
    public bool IsItemElement(object originalSource) =>
        _list is not null && originalSource is DependencyObject d && FlowContextMenuService.TryGetItemAt(_list, d, out _, out _);

    /// <summary>
    /// Null when the feature is off or the folder has no entry. SetView keeps one entry per path,
    /// so the first match is the only one.
    /// </summary>
    private FlowFileExplorerView? RememberedView(string path) =>
        RememberViewPerFolder ? _folderViews.FirstOrDefault(f => SamePath(f.Path, path))?.View : null;

    /// <summary>
    /// Example: "C:\Data\" and "c:\data" are the same path, because trailing separators are trimmed
    /// and case is ignored.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    // ----- template -----

    public override void OnApplyTemplate()
    {
        // When the template is applied again, the old list loses these handlers before the new
        // parts are looked up, so it is not wired twice.
        if (_list is not null)
        {
            _list.SelectionChanged -= OnListSelectionChanged;
            _list.MouseDoubleClick -= OnListDoubleClick;
            _list.PreviewKeyDown -= OnListKeyDown;
            _list.PreviewMouseWheel -= OnListWheel;
        }
        base.OnApplyTemplate();

        // Missing parts become null, and every later use checks for that, so a template may leave
        // out any of the four.
        _list = GetTemplateChild("PART_List") as ListView;
        _pathBox = GetTemplateChild("PART_PathBox") as TextBox;
        _details = GetTemplateChild("PART_DetailsPane") as FlowFileDetailsPane;
        _preview = GetTemplateChild("PART_PreviewPane") as FlowFilePreviewPane;
        // Back pops _back and pushes the current path onto _forward; Forward does the reverse.
        _backButton = Wire(GetTemplateChild("PART_BackButton"), () => GoHistory(_back, _forward));
        _forwardButton = Wire(GetTemplateChild("PART_ForwardButton"), () => GoHistory(_forward, _back));
        _upButton = Wire(GetTemplateChild("PART_UpButton"), GoUp);
        Wire(GetTemplateChild("PART_RefreshButton"), Reload);
        Wire(GetTemplateChild("PART_NewFolderButton"), NewFolder);
        // The view menu is built again on each click, so its check marks show the current view,
        // sort and panes.
        if (GetTemplateChild("PART_ViewButton") is ButtonBase viewButton)
            Wire(viewButton, () => OpenMenu(viewButton, BuildViewMenu));
        if (GetTemplateChild("PART_PaneSplitter") is Thumb splitter)
            splitter.DragDelta += (_, e) => PaneWidth -= e.HorizontalChange;
        if (GetTemplateChild("PART_Favorites") is ItemsControl favorites)
            FlowContextMenuService.Attach(favorites, (b, item) =>
            {
                // Only items bound to a ShortcutEntry get the remove entry in their context menu.
                if (item is ShortcutEntry s)
                    b.Item(FlowMenuGroup.Organize, Strings.RemoveFromFavorites, () => RemoveFavorite(s), icon: FlowCommandIcons.Unpin);
            });

        if (_pathBox is not null)
        {
            _pathBox.KeyDown += OnPathBoxKeyDown;
            // Leaving the path box replaces any half-typed text with the current folder.
            _pathBox.LostKeyboardFocus += (_, _) => ShowPath(force: true);
        }

        if (_list is not null)
        {
            // Built only after _list is set, because Column looks up the name cell template
            // through _list.
            _gridView = BuildGridView();
            _list.SelectionChanged += OnListSelectionChanged;
            _list.MouseDoubleClick += OnListDoubleClick;
            _list.PreviewKeyDown += OnListKeyDown;
            _list.PreviewMouseWheel += OnListWheel;
            FlowContextMenuService.Attach(_list, BuildItemMenu);
            // The selection-mode and view callbacks may have run while _list was null, so both are
            // applied again here.
            ApplySelectionMode();
            ApplyView();
        }
        ShowPath();
        UpdateNavButtons();
        // Loads the folder now that the list exists; earlier Reload calls returned early.
        Reload();
    }

    /// <summary>
    /// Returns the part as a button, or null when it is missing or not a button. Marking the click
    /// handled keeps it from reaching the sidebar handler in the constructor.
    /// </summary>
    private static ButtonBase? Wire(DependencyObject? part, Action onClick)
    {
        var button = part as ButtonBase;
        if (button is not null)
            button.Click += (_, e) => { onClick(); e.Handled = true; };
        return button;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        // Focus that lands on the control itself is passed on; focus that moves to a child is left
        // alone.
        base.OnGotKeyboardFocus(e);
        // The control itself has nothing to type into; focus goes on to the list (or its selected row).
        if (ReferenceEquals(e.NewFocus, this) && _list is not null)
        {
            // ContainerFromItem returns null when the selected row is virtualized away; the list
            // itself then takes the focus.
            if (_list.SelectedItem is { } item && _list.ItemContainerGenerator.ContainerFromItem(item) is UIElement row)
                row.Focus();
            else
                _list.Focus();
        }
    }

    private GridView BuildGridView()
    {
        var view = new GridView();
        // The name column draws through a cell template. The other columns bind a display member
        // of FileEntry.
        view.Columns.Add(Column(Strings.Name, FlowFileExplorerSortKey.Name, 280, null, "ExplorerNameCell"));
        view.Columns.Add(Column(Strings.DateModified, FlowFileExplorerSortKey.Modified, 140, nameof(FileEntry.ModifiedDisplay), null));
        view.Columns.Add(Column(Strings.Kind, FlowFileExplorerSortKey.Kind, 150, nameof(FileEntry.TypeName), null));
        view.Columns.Add(Column(Strings.Size, FlowFileExplorerSortKey.Size, 90, nameof(FileEntry.SizeDisplay), null));
        return view;

        GridViewColumn Column(string header, FlowFileExplorerSortKey key, double width, string? member, string? cellTemplate)
        {
            var head = new GridViewColumnHeader { Content = header };
            // The same column again flips the direction; another column sorts ascending.
            head.Click += (_, _) =>
            {
                // Example: sorted by Name ascending, a click on Name gives Name descending, and a
                // click on Size then gives Size ascending. Each assignment triggers ApplySort.
                if (SortKey == key) SortDescending = !SortDescending;
                else { SortKey = key; SortDescending = false; }
            };
            return new GridViewColumn
            {
                Header = head,
                Width = width,
                DisplayMemberBinding = member is null ? null : new Binding(member),
                CellTemplate = cellTemplate is null ? null : _list!.TryFindResource(cellTemplate) as DataTemplate,
            };
        }
    }

    private void ApplySelectionMode()
    {
        if (_list is not null)
            _list.SelectionMode = AllowMultiSelect ? SelectionMode.Extended : SelectionMode.Single;
    }

    private void ApplyView()
    {
        var view = View;
        // Set before the _list check, so templates bound to IconSize are correct even before the
        // template is applied.
        IconSize = FlowFileExplorerViewCatalog.IconSize(view);
        if (_list is null) return;
        bool details = view == FlowFileExplorerView.Details;
        // Only Details uses the GridView with its headers. Every other view clears View and draws
        // items through an item template.
        _list.View = details ? _gridView : null;
        // Extra large, large and medium icons use the icon template, small icons and List use the
        // row template, and any other view uses the tile template.
        _list.ItemTemplate = details ? null : _list.TryFindResource(view switch
        {
            FlowFileExplorerView.ExtraLargeIcons or FlowFileExplorerView.LargeIcons or FlowFileExplorerView.MediumIcons => "ExplorerIconItem",
            FlowFileExplorerView.SmallIcons or FlowFileExplorerView.List => "ExplorerRowItem",
            _ => "ExplorerTileItem",
        }) as DataTemplate;

        FrameworkElementFactory panel;
        // Wrapping views get fixed cells whose size and orientation the catalog derives from the
        // current FontSize.
        if (FlowFileExplorerViewCatalog.UsesWrapPanel(view))
        {
            var (width, height, orientation) = FlowFileExplorerViewCatalog.CellSize(view, FontSize);
            panel = new FrameworkElementFactory(typeof(FlowVirtualizingWrapPanel));
            panel.SetValue(FlowVirtualizingWrapPanel.ItemWidthProperty, width);
            panel.SetValue(FlowVirtualizingWrapPanel.ItemHeightProperty, height);
            panel.SetValue(FlowVirtualizingWrapPanel.OrientationProperty, orientation);
        }
        else
        {
            panel = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
        }
        // A new panel template is made on each call, so a view change replaces the panel and
        // recreates the rows.
        _list.ItemsPanel = new ItemsPanelTemplate(panel);
    }

    // ----- navigation and listing -----

    private void OnCurrentPathChanged(string oldPath)
    {
        // Setting the start folder before the control is shown is not a step the user can go back to.
        if (!_historyMove && IsLoaded && !SamePathOrBothEmpty(oldPath, CurrentPath))
        {
            // A real move pushes the folder being left and drops the forward branch.
            _back.Add(oldPath);
            _forward.Clear();
        }
        // With the feature on, a folder without its own view falls back to the default. With it
        // off, View is left as it is.
        if (RememberedView(CurrentPath) is { } remembered) View = remembered;
        else if (RememberViewPerFolder) View = _defaultView;
        // Before the reload, the path is passed as the one to select when the new path is a prefix
        // of the old. Example: going from C:\Data\Logs to C:\Data selects Logs. Every path starts
        // with the empty string, so going from D:\ to This PC selects D:\.
        ShowPath();
        UpdateNavButtons();
        // Coming up out of a folder selects it, so the way back down is one Enter.
        Reload(oldPath.StartsWith(CurrentPath, StringComparison.OrdinalIgnoreCase) ? oldPath : null);
    }

    /// <summary>
    /// An empty path (This PC) equals only another empty path. SamePath is used only when both
    /// paths are non-empty.
    /// </summary>
    private static bool SamePathOrBothEmpty(string a, string b) =>
        (a.Length == 0 && b.Length == 0) || (a.Length > 0 && b.Length > 0 && SamePath(a, b));

    /// <summary>
    /// Example: back [A, B], forward empty, current C. Back makes the current folder B, with back
    /// [A] and forward [C]. An empty list does nothing.
    /// </summary>
    private void GoHistory(List<string> from, List<string> to)
    {
        if (from.Count == 0) return;
        var target = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(CurrentPath);
        // The finally block resets the flag even if the property change throws, so later moves are
        // recorded again.
        _historyMove = true;
        try { CurrentPath = target; }
        finally { _historyMove = false; }
    }

    /// <summary>
    /// Example: "C:\Data\Logs\" is trimmed to "C:\Data\Logs" and goes up to "C:\Data". For "C:\",
    /// GetDirectoryName gives null, which leads to the drive list.
    /// </summary>
    private void GoUp()
    {
        if (CurrentPath.Length == 0) return;
        // A drive root has no parent; above it is the drive list.
        CurrentPath = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(CurrentPath)) ?? string.Empty;
    }

    private void UpdateNavButtons()
    {
        if (_backButton is not null) _backButton.IsEnabled = _back.Count > 0;
        if (_forwardButton is not null) _forwardButton.IsEnabled = _forward.Count > 0;
        // Up is disabled only at This PC. From a drive root it leads there.
        if (_upButton is not null) _upButton.IsEnabled = CurrentPath.Length > 0;
    }

    /// <summary>Shows the current folder in the path box, unless the user is typing there.</summary>
    private void ShowPath(bool force = false)
    {
        // Without force, the text is left alone while the box has focus, so a folder change does
        // not overwrite typing.
        if (_pathBox is not null && (force || !_pathBox.IsKeyboardFocusWithin))
            _pathBox.Text = CurrentPath.Length == 0 ? Strings.ThisPC : CurrentPath;
    }

    private void OnPathBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Escape gives up the edit: focus moves to the list, and the LostKeyboardFocus handler
        // then restores the path text.
        if (e.Key == Key.Escape)
        {
            Keyboard.Focus(_list);
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter || _pathBox is null) return;
        e.Handled = true;
        // Surrounding spaces and quotes are removed and environment variables expanded. For
        // example, "%USERPROFILE%\Desktop" pasted with quotes becomes the full Desktop path.
        var typed = Environment.ExpandEnvironmentVariables(_pathBox.Text.Trim().Trim('"'));
        // Empty text or the localized This PC label returns to the drive list.
        if (typed.Length == 0 || typed == Strings.ThisPC) CurrentPath = string.Empty;
        else if (Directory.Exists(typed)) CurrentPath = typed;
        // A file path opens its folder with the file selected.
        else if (File.Exists(typed) && Path.GetDirectoryName(typed) is { } dir)
        {
            CurrentPath = dir;
            // Setting CurrentPath has already started a load; this call cancels it and loads again
            // with the file to select. If the folder was already current, no change callback runs
            // and only this load happens.
            Reload(typed);
        }
        else
        {
            // After a bad path, the text and focus stay in the box so the user can correct it.
            FlowMessageBox.Warning(string.Format(Strings.Explorer_FolderReadFailedFormat, typed), owner: Window.GetWindow(this));
            return;
        }
        Keyboard.Focus(_list);
        ShowPath(force: true);
    }

    /// <summary>
    /// Parameterless form for the buttons, the menus and F5: the current selection is kept across
    /// the reload.
    /// </summary>
    private void Reload() => Reload(null);

    /// <summary>Reads the current folder off the UI thread; <paramref name="selectPath"/> (or else the current selection) is selected again afterwards.</summary>
    private async void Reload(string? selectPath)
    {
        // Without a list there is nowhere to show entries, so nothing is read.
        if (_list is null) return;
        // The previous load is cancelled first. The local cts keeps this call's own token for the
        // check after the await.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        // The dependency properties are read here on the UI thread, because the worker thread must
        // not touch them.
        var path = CurrentPath;
        bool showHidden = ShowHidden;
        // Paths to select afterwards: either the single requested path, trimmed like the entries
        // it is compared with, or the paths of the current selection.
        var keep = selectPath is not null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.TrimEndingDirectorySeparator(selectPath) }
            : SelectedEntries.Select(x => x.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);

        List<FileEntry> entries;
        string? error = null;
        try
        {
            // ReadFolder throws OperationCanceledException when the token fires between items.
            // ConfigureAwait(true) resumes on the UI thread, which the list needs.
            entries = await Task.Run(() => ReadFolder(path, showHidden, cts.Token), cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled load leaves the list to the newer load that cancelled it.
            return;
        }
        catch (UnauthorizedAccessException)
        {
            // A folder that cannot be read shows as an empty list, with the reason in EmptyText.
            entries = new List<FileEntry>();
            error = string.Format(Strings.Explorer_FolderAccessDeniedFormat, path);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            entries = new List<FileEntry>();
            error = string.Format(Strings.Explorer_FolderReadFailedFormat, ex.Message);
        }
        // Checked again because cancellation can come after ReadFolder has finished but before
        // this continuation runs.
        if (cts.IsCancellationRequested || _list is null) return;

        _entries = entries;
        // A new view is built on each load. Its filter runs Matches for each entry and runs again
        // whenever OnFilterChanged refreshes it.
        _entriesView = new ListCollectionView(_entries) { Filter = o => Matches((FileEntry)o) };
        // The comparer is set before the view becomes the ItemsSource, so the list appears already
        // sorted.
        ApplySort();
        _list.ItemsSource = _entriesView;
        EmptyText = error ?? Strings.ThisFolderIsEmpty;
        // Selections are restored by path. In Single mode only the first match is selected; in
        // Extended mode all matches are added.
        foreach (var entry in _entries.Where(x => keep.Contains(Path.TrimEndingDirectorySeparator(x.FullPath))))
        {
            if (_list.SelectionMode == SelectionMode.Single) { _list.SelectedItem = entry; break; }
            _list.SelectedItems.Add(entry);
        }
        if (_list.SelectedItem is { } selected) _list.ScrollIntoView(selected);
        // Runs even when nothing was selected, so the item count, the status text and the panes
        // reflect the new listing.
        SyncSelection();
    }

    /// <summary>
    /// Runs on a worker thread. An empty path lists the logical drives; any other path lists that
    /// folder's direct children.
    /// </summary>
    private static List<FileEntry> ReadFolder(string path, bool showHidden, CancellationToken ct)
    {
        var list = new List<FileEntry>();
        if (path.Length == 0)
        {
            // Drives become folder entries with size 0 and DateTime.MinValue as their date.
            foreach (var root in Environment.GetLogicalDrives())
                list.Add(new FileEntry(root, true, 0, DateTime.MinValue) { Icon = ShellIconService.GetDriveIcon(root) });
            return list;
        }

        // IgnoreInaccessible false lets access errors reach Reload's handlers. AttributesToSkip 0
        // includes hidden and system items, which the loop below then filters itself.
        var options = new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = 0, RecurseSubdirectories = false };
        foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options))
        {
            // Checked for each item, so a large folder stops soon after a newer load cancels this
            // one.
            ct.ThrowIfCancellationRequested();
            var attributes = info.Attributes;
            // Hidden items show on request; protected system files (hidden and system) never do.
            if ((attributes & FileAttributes.Hidden) != 0 && (!showHidden || (attributes & FileAttributes.System) != 0))
                continue;
            bool isDirectory = (attributes & FileAttributes.Directory) != 0;
            // Entries that are not directories come back as FileInfo, which gives the size;
            // folders get size 0.
            list.Add(new FileEntry(info.FullName, isDirectory, isDirectory ? 0 : ((FileInfo)info).Length, info.LastWriteTime)
            {
                // Shell icons are fetched here on the worker thread, not when the rows are drawn.
                Icon = isDirectory ? ShellIconService.GetIcon(info.FullName, true) : ShellIconService.GetFileIcon(info.FullName),
            });
        }
        return list;
    }

    private void OnFilterChanged()
    {
        // Example: "*.png; *.jpg;" gives ["*.png", "*.jpg"]. Empty pieces are dropped and spaces
        // trimmed. The current listing is filtered again without reading the disk.
        _patterns = (Filter ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _entriesView?.Refresh();
        // The filter can hide selected rows and changes the visible count, so the selection and
        // status are synced again.
        SyncSelection();
    }

    /// <summary>
    /// Patterns use the simple * and ? wildcards and ignore case, so "Photo.PNG" matches "*.png".
    /// Folders pass every filter.
    /// </summary>
    private bool Matches(FileEntry entry) =>
        entry.IsDirectory || _patterns.Length == 0
        || _patterns.Any(p => FileSystemName.MatchesSimpleExpression(p, entry.Name, ignoreCase: true));

    private void ApplySort()
    {
        // Assigning a new CustomSort makes the view sort again at once.
        if (_entriesView is not null)
            _entriesView.CustomSort = new EntryComparer(SortKey, SortDescending);
    }

    /// <summary>Folders before files, then by the sort key; names break ties.</summary>
    private sealed class EntryComparer(FlowFileExplorerSortKey key, bool descending) : System.Collections.IComparer
    {
        /// <summary>
        /// Folders come first in both directions, because that check returns before the direction
        /// is applied. The Name key gives 0 here and falls through to the name comparison.
        /// </summary>
        public int Compare(object? x, object? y)
        {
            var a = (FileEntry)x!;
            var b = (FileEntry)y!;
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
            int result = key switch
            {
                FlowFileExplorerSortKey.Size => a.Size.CompareTo(b.Size),
                FlowFileExplorerSortKey.Modified => a.LastModified.CompareTo(b.LastModified),
                FlowFileExplorerSortKey.Kind => StringComparer.OrdinalIgnoreCase.Compare(a.Extension, b.Extension),
                _ => 0,
            };
            // Ties in size, date or extension are broken by name. Example: sorted by Size, 10
            // bytes against 20 gives -1, which becomes 1 when descending.
            if (result == 0) result = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
            return descending ? -result : result;
        }
    }

    // ----- selection, panes, activation -----

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e) => SyncSelection();

    private void SyncSelection()
    {
        if (_list is null) return;
        var items = _list.Items;
        // Display order, not the order the rows were clicked in.
        var selected = _list.SelectedItems.OfType<FileEntry>().OrderBy(items.IndexOf).ToArray();
        // The view is filtered and sorted, so IndexOf gives the position shown on screen, and
        // SelectedEntry becomes the topmost selected row.
        SelectedEntries = selected;
        SelectedEntry = selected.Length > 0 ? selected[0] : null;
        // Counts only the items that pass the filter, not everything read from the disk.
        int count = _entriesView?.Count ?? 0;
        // With more than one item selected, the selection count is added after the folder item
        // count.
        StatusText = selected.Length > 1
            ? CachedFormat.Format(Strings.Details_FolderItemsFormat, count) + "  ·  " + CachedFormat.Format(Strings.Details_ItemsSelectedFormat, selected.Length)
            : CachedFormat.Format(Strings.Details_FolderItemsFormat, count);
        UpdatePanes();
    }

    private void UpdatePanes()
    {
        // The details pane gets the selection, the folder and the visible count only while it is
        // showing; otherwise its pending work is cancelled.
        var mode = PaneMode;
        if (_details is not null)
        {
            if (mode == FlowFileExplorerPane.Details)
                _details.Show(SelectedEntries, CurrentPath, _entriesView?.Count ?? 0, Strings.ThisPC, Strings.Folder);
            else
                _details.CancelPending();
        }
        if (_preview is not null)
            _preview.Entry = mode == FlowFileExplorerPane.Preview && SelectedEntries.Count == 1 ? SelectedEntries[0] : null;
    }

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a left double-click on an item counts; a double-click on empty space or a scroll
        // bar does nothing.
        if (e.ChangedButton == MouseButton.Left && _list is not null
            && FlowContextMenuService.ItemAt(_list, e.OriginalSource as DependencyObject) is FileEntry entry)
            Activate(entry);
    }

    private void Activate(FileEntry entry)
    {
        // Folders are entered, which starts navigation; files are reported to the owner through
        // EntryActivated.
        if (entry.IsDirectory) CurrentPath = entry.FullPath;
        else EntryActivated?.Invoke(this, entry);
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        // This runs as a preview handler, so these keys are seen before the ListView's own
        // handling.
        var key = FlowItemKeyRouter.Resolve(e);
        var mods = Keyboard.Modifiers;
        bool inText = FlowSelectionSurface.IsTextInput(e.OriginalSource as DependencyObject);
        // Keys typed into a text box inside the list, such as the inline rename editor, are left
        // to that box.
        if (inText) return;
        // Alt+Up goes to the parent folder, and Alt+Left and Alt+Right move through the history.
        if (mods == ModifierKeys.Alt && key is Key.Left or Key.Right or Key.Up)
        {
            if (key == Key.Up) GoUp();
            else if (key == Key.Left) GoHistory(_back, _forward);
            else GoHistory(_forward, _back);
            e.Handled = true;
            return;
        }
        if (key == Key.Back && mods == ModifierKeys.None) { GoHistory(_back, _forward); e.Handled = true; return; }
        // Shift+Delete deletes permanently after confirmation. A plain Delete is routed below and
        // goes to the Recycle Bin.
        if (key == Key.Delete && mods == ModifierKeys.Shift) { Delete(SelectedEntries, permanently: true); e.Handled = true; return; }
        if (key == Key.N && mods == (ModifierKeys.Control | ModifierKeys.Shift)) { NewFolder(); e.Handled = true; return; }
        // Alt+Enter opens the shell properties of the first selected entry.
        if (key == Key.Enter && mods == ModifierKeys.Alt && SelectedEntry is { } props) { ShowProperties(props.FullPath); e.Handled = true; return; }

        switch (FlowItemKeyRouter.Route(key, mods, inText))
        {
            case FlowItemAction.Open:
                // One selected entry is activated normally. With several selected, only the first
                // file in display order is reported. If all of them are folders, the key stays
                // unhandled.
                if (SelectedEntries.Count == 1) Activate(SelectedEntries[0]);
                else if (SelectedEntries.FirstOrDefault(x => !x.IsDirectory) is { } file) EntryActivated?.Invoke(this, file);
                else return;
                break;
            case FlowItemAction.Refresh:
                Reload();
                break;
            case FlowItemAction.Delete:
                Delete(SelectedEntries, permanently: false);
                break;
            // Rename needs a selected entry; without one, the key falls to the default case.
            case FlowItemAction.Rename when SelectedEntry is { } entry:
                Rename(entry);
                break;
            // Keys the router does not map stay unhandled, so the ListView still processes them.
            default:
                return;
        }
        e.Handled = true;
    }

    private void OnListWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl+wheel changes the view; any other wheel movement scrolls as usual.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Wheel away from the user steps to larger icons. SetView is used so the per-folder memory
        // records the change.
        SetView(FlowFileExplorerViewCatalog.Step(View, larger: e.Delta > 0));
        e.Handled = true;
    }

    // ----- menus -----

    private static void OpenMenu(FrameworkElement target, Action<FlowContextMenuBuilder> fill)
    {
        // The menu is built, placed below its target and opened in one step; nothing keeps it
        // afterwards.
        var builder = new FlowContextMenuBuilder();
        fill(builder);
        var menu = builder.Build();
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void BuildViewMenu(FlowContextMenuBuilder b)
    {
        // The catalog gives the order of the views in the menu. Each entry shows its keyboard
        // gesture, and choosing it goes through SetView.
        foreach (var view in FlowFileExplorerViewCatalog.MenuOrder)
            b.Toggle(FlowMenuGroup.Primary, FlowFileExplorerViewCatalog.Label(view), View == view, _ => SetView(view),
                gesture: FlowFileExplorerViewCatalog.Gesture(view));
        b.Submenu(FlowMenuGroup.List, Strings.Explorer_SortBy, s =>
        {
            foreach (var (key, label) in new[]
            {
                (FlowFileExplorerSortKey.Name, Strings.Name), (FlowFileExplorerSortKey.Modified, Strings.DateModified),
                (FlowFileExplorerSortKey.Kind, Strings.Kind), (FlowFileExplorerSortKey.Size, Strings.Size),
            })
                s.Toggle(FlowMenuGroup.Primary, label, SortKey == key, _ => SortKey = key);
            // Ascending and descending are a pair of toggles over the single SortDescending flag.
            s.Toggle(FlowMenuGroup.List, Strings.Explorer_SortAscending, !SortDescending, _ => SortDescending = false);
            s.Toggle(FlowMenuGroup.List, Strings.Explorer_SortDescending, SortDescending, _ => SortDescending = true);
        });
        b.Submenu(FlowMenuGroup.List, Strings.Explorer_Show, s =>
        {
            s.Toggle(FlowMenuGroup.Primary, Strings.Explorer_DetailsPane, PaneMode == FlowFileExplorerPane.Details,
                _ => TogglePane(FlowFileExplorerPane.Details), gesture: "Alt+Shift+P");
            // Last is the entry that was just added, which lets the tooltip go on it.
            s.Last!.ToolTip = Strings.Explorer_DetailsPaneTip;
            s.Toggle(FlowMenuGroup.Primary, Strings.Explorer_PreviewPane, PaneMode == FlowFileExplorerPane.Preview,
                _ => TogglePane(FlowFileExplorerPane.Preview), gesture: "Alt+P");
            s.Last!.ToolTip = Strings.Explorer_PreviewPaneTip;
            s.Toggle(FlowMenuGroup.List, Strings.Explorer_ShowFileExtensions, ShowFileExtensions, on => ShowFileExtensions = on);
            s.Toggle(FlowMenuGroup.List, Strings.Explorer_HiddenItems, ShowHidden, on => ShowHidden = on);
            s.Last!.ToolTip = Strings.Explorer_ShowHiddenItems;
        });
    }

    private void BuildItemMenu(FlowContextMenuBuilder b, object? item)
    {
        // Any click that is not on a FileEntry, such as empty space, gets the folder menu: the
        // view options plus actions on the current folder.
        if (item is not FileEntry)
        {
            BuildViewMenu(b);
            // At This PC, actions that create items or need a real folder are disabled.
            bool inFolder = CurrentPath.Length > 0;
            b.Item(FlowMenuGroup.Edit, Strings.Common_NewFolder, NewFolder, "Ctrl+Shift+N", FlowIcons.FolderPlus, enabled: inFolder);
            b.Item(FlowMenuGroup.Edit, Strings.Explorer_NewTextDocument, NewTextDocument, icon: FlowIcons.FilePlus, enabled: inFolder);
            b.Item(FlowMenuGroup.Actions, Strings.Common_Refresh, Reload, "F5", FlowCommandIcons.Refresh);
            b.Item(FlowMenuGroup.Actions, Strings.Explorer_OpenTerminalHere, () => OpenTerminal(CurrentPath), icon: FlowIcons.Terminal, enabled: inFolder);
            b.Item(FlowMenuGroup.Organize, Strings.AddToFavorites, () => AddFavorite(CurrentPath), icon: FlowCommandIcons.Pin, enabled: inFolder);
            b.CopyText(Strings.Explorer_CopyCurrentFolderPath, CurrentPath);
            return;
        }

        // When more than one entry is selected, the menu acts on the whole selection; otherwise it
        // acts on the clicked item.
        var targets = SelectedEntries.Count > 1 ? SelectedEntries : new[] { (FileEntry)item };
        b.SelectionCount = targets.Count;
        var first = targets[0];
        // If any target is a drive or share root, Rename and both Delete entries are disabled and
        // show the reason.
        bool anyRoot = targets.Any(IsProtectedRoot);
        string? rootReason = anyRoot ? Strings.Explorer_NotAllowedForRoot : null;

        b.Primary(Strings.Common_Open, () => Activate(first), "Enter", FlowCommandIcons.Open).SingleOnly();
        if (first.IsDirectory)
        {
            // ShellLauncher returns failure through an error string, which Report shows in an
            // error box.
            b.Item(FlowMenuGroup.Actions, Strings.Explorer_OpenInNewWindow, () => Report(ShellLauncher.TryOpenFolder(first.FullPath, false, out var error), error)).SingleOnly();
            b.Item(FlowMenuGroup.Organize, Strings.AddToFavorites, () => AddFavorite(first.FullPath), icon: FlowCommandIcons.Pin).SingleOnly();
        }
        else
        {
            b.Item(FlowMenuGroup.Actions, Strings.Explorer_OpenWith, () => OpenWith(first.FullPath)).SingleOnly();
        }
        b.Item(FlowMenuGroup.Actions, Strings.Common_ShowInExplorer, () => Report(ShellLauncher.TryRevealInExplorer(first.FullPath, out var error), error)).SingleOnly();
        // The paths of all targets are copied, one per line.
        b.CopyText(Strings.Explorer_CopyPath, string.Join(Environment.NewLine, targets.Select(x => x.FullPath)));
        b.Item(FlowMenuGroup.Edit, Strings.Common_Rename, () => Rename(first), "F2", FlowCommandIcons.Rename, !anyRoot, rootReason).SingleOnly();
        // Duplicate is offered for files only; Duplicate copies with File.Copy.
        b.Item(FlowMenuGroup.Edit, Strings.Explorer_Duplicate, () => Duplicate(first), icon: FlowCommandIcons.Duplicate, enabled: !first.IsDirectory).SingleOnly();
        b.Danger(Strings.Common_Delete, () => Delete(targets, permanently: false), "Delete", enabled: !anyRoot, disabledReason: rootReason);
        b.Danger(Strings.Explorer_DeletePermanently, () => Delete(targets, permanently: true), "Shift+Delete", enabled: !anyRoot, disabledReason: rootReason);
        b.Item(FlowMenuGroup.Info, Strings.Explorer_Properties, () => ShowProperties(first.FullPath), "Alt+Enter", FlowCommandIcons.Properties).SingleOnly();
    }

    // ----- favourites -----

    private void LoadFavorites()
    {
        // The list is cleared first, so changing the persistence path replaces the favourites
        // rather than merging them.
        Favorites.Clear();
        var path = FavoritesPersistencePath;
        _favoritesStore = string.IsNullOrEmpty(path) ? null : new JsonFileStore<List<string>>(path);
        if (_favoritesStore is null) return;
        try
        {
            // Saved folders that no longer exist are left out, and the next SaveFavorites writes
            // only the ones shown.
            foreach (var folder in _favoritesStore.Load().Where(Directory.Exists))
                Favorites.Add(Shortcut(folder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the read fails, the error is logged and the sidebar stays without favourites. The
            // store stays set, so later changes are still saved to that file.
            DiagLog.Warn(nameof(FlowFileExplorer), $"즐겨찾기 읽기 실패: {ex.Message}");
        }
    }

    private void AddFavorite(string folder)
    {
        // A folder already pinned under another spelling, such as with a trailing separator or a
        // different case, is not added again.
        if (Favorites.Any(f => SamePath(f.Path, folder))) return;
        Favorites.Add(Shortcut(folder));
        SaveFavorites();
    }

    private void RemoveFavorite(ShortcutEntry favorite)
    {
        // Removes by reference the entry whose context menu was used, then writes the list.
        Favorites.Remove(favorite);
        SaveFavorites();
    }

    private void SaveFavorites()
    {
        // Without a store the favourites last only for the session, and nothing is written.
        if (_favoritesStore is null) return;
        try
        {
            // A failed write is logged; the in-memory list keeps the change.
            _favoritesStore.Save(Favorites.Select(f => f.Path).ToList());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            DiagLog.Warn(nameof(FlowFileExplorer), $"즐겨찾기 저장 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: "C:\Data\" gives the label "Data". "C:\" has no file name, so the whole path
    /// becomes the label.
    /// </summary>
    private static ShortcutEntry Shortcut(string folder, string? label = null) => new()
    {
        Label = label ?? (Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)) is { Length: > 0 } name ? name : folder),
        Path = folder,
        Icon = ShellIconService.GetIcon(folder, true),
    };

    /// <summary>
    /// Yields lazily. Special folders that are not defined or do not exist are skipped, and the
    /// constructor reads the sequence once.
    /// </summary>
    private static IEnumerable<ShortcutEntry> QuickAccessFolders()
    {
        foreach (var (folder, label) in new[]
        {
            (Environment.SpecialFolder.UserProfile, Strings.Home), (Environment.SpecialFolder.DesktopDirectory, Strings.Desktop),
            (Environment.SpecialFolder.MyDocuments, Strings.Documents), (Environment.SpecialFolder.MyPictures, Strings.Pictures),
            (Environment.SpecialFolder.MyMusic, Strings.Music),
        })
        {
            var path = Environment.GetFolderPath(folder);
            if (path.Length > 0 && Directory.Exists(path))
                yield return Shortcut(path, label);
        }
    }

    // ----- file operations -----

    private Window? Owner => Window.GetWindow(this);

    private void NewFolder()
    {
        // Needs a real folder, because This PC cannot hold new items.
        if (CurrentPath.Length == 0) return;
        var name = FlowInputDialog.Prompt(Strings.Common_EnterFolderName, Strings.Common_NewFolder, Strings.Common_NewFolder, owner: Owner);
        // Prompt returns null on cancel. The trimmed name is checked for invalid characters and
        // for existing items before anything is created.
        if (name is null || !CheckName(name.Trim(), null)) return;
        var path = Path.Combine(CurrentPath, name.Trim());
        // On success the new folder is selected by Reload; on failure Run has already shown the
        // error.
        if (Run(() => Directory.CreateDirectory(path))) Reload(path);
    }

    private void NewTextDocument()
    {
        if (CurrentPath.Length == 0) return;
        // The default name ends in .txt. WriteAllText with empty text creates an empty file.
        var name = FlowInputDialog.Prompt(Strings.Explorer_EnterFileName, Strings.Explorer_NewTextDocument,
            Strings.Explorer_NewTextDocumentDefaultName + ".txt", owner: Owner);
        if (name is null || !CheckName(name.Trim(), null)) return;
        var path = Path.Combine(CurrentPath, name.Trim());
        if (Run(() => File.WriteAllText(path, string.Empty))) Reload(path);
    }

    private void Rename(FileEntry entry)
    {
        // Drive and share roots are never renamed, whether by key, menu or dialog.
        if (IsProtectedRoot(entry)) return;
        var folder = Path.GetDirectoryName(entry.FullPath) ?? string.Empty;
        void Commit(string newName)
        {
            var target = Path.Combine(folder, newName.Trim());
            // The preview pane is asked to release the item before it is moved.
            _preview?.ReleaseForFileOperation();
            // Directory.Move and File.Move are used according to the kind of entry. After a
            // successful move the renamed item is selected.
            if (Run(() =>
            {
                if (entry.IsDirectory) Directory.Move(entry.FullPath, target);
                else File.Move(entry.FullPath, target);
            }))
                Reload(target);
        }

        // ContainerFromItem returns null when the row is virtualized away, which leads to the
        // dialog below.
        var row = _list?.ItemContainerGenerator.ContainerFromItem(entry) as FrameworkElement;
        // The inline editor checks each name with NameError against the old name and calls Commit
        // with the accepted text. IsFileName is set for files only.
        if (row is not null && FlowInlineRename.Begin(row, entry.Name, Commit, n => NameError(n, entry.Name),
                new FlowInlineRenameOptions { IsFileName = !entry.IsDirectory }))
            return;
        // No row to edit over (scrolled away, or no adorner layer): ask in a dialog instead.
        var typed = FlowInputDialog.Prompt(Strings.Explorer_EnterNewName, Strings.Common_Rename, entry.Name, owner: Owner);
        // An unchanged name does nothing. The comparison is case-sensitive, so a change of case
        // still goes to CheckName, which accepts it as the same item.
        if (typed is not null && typed.Trim() != entry.Name && CheckName(typed.Trim(), entry.Name)) Commit(typed);
    }

    private void Duplicate(FileEntry entry)
    {
        var folder = Path.GetDirectoryName(entry.FullPath) ?? string.Empty;
        // The copy keeps the stem and the extension and adds a counter between them.
        var stem = Path.GetFileNameWithoutExtension(entry.Name);
        var ext = Path.GetExtension(entry.Name);
        string target;
        int n = 2;
        // Example: "report.txt" becomes "report (2).txt", or "report (3).txt" if that already
        // exists. Both files and folders are checked against each candidate.
        do target = Path.Combine(folder, $"{stem} ({n++}){ext}");
        while (File.Exists(target) || Directory.Exists(target));
        // File.Copy without an overwrite argument throws if the target appears in the meantime,
        // and Run reports that.
        if (Run(() => File.Copy(entry.FullPath, target))) Reload(target);
    }

    private void Delete(IReadOnlyList<FileEntry> targets, bool permanently)
    {
        // An empty selection, or one that contains a drive or share root, is refused as a whole,
        // before any confirmation is shown.
        if (targets.Count == 0 || targets.Any(IsProtectedRoot)) return;
        var message = targets.Count == 1
            ? string.Format(Strings.Explorer_DeleteOneConfirmFormat, targets[0].Name)
            : string.Format(Strings.Explorer_DeleteManyConfirmFormat, targets.Count);
        // Only an explicit Yes continues; any other answer leaves the items in place.
        if (FlowMessageBox.ConfirmDestructive(message, permanently ? Strings.Explorer_DeletePermanently : Strings.Common_Delete, Owner) != FlowDialogResult.Yes)
            return;
        _preview?.ReleaseForFileOperation();
        // Plain Delete sends items to the Recycle Bin; the permanent variant removes them
        // outright.
        var recycle = permanently ? Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently : Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin;
        foreach (var entry in targets)
        {
            bool ok = Run(() =>
            {
                // OnlyErrorDialogs suppresses the shell's progress dialogs but still shows its
                // error dialogs.
                if (entry.IsDirectory)
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(entry.FullPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, recycle);
                else
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(entry.FullPath, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, recycle);
            });
            // Stops at the first failure. Items deleted before it stay deleted, and the rest are
            // not attempted.
            if (!ok) break;
        }
        // Reloads even after a failure, so the list shows what is actually left.
        Reload();
    }

    /// <summary>Null when <paramref name="name"/> may be used in the current folder, else why not.</summary>
    private string? NameError(string name, string? original)
    {
        // A non-null result from ValidateFileName means the name itself is not allowed.
        if (FlowInlineRename.ValidateFileName(name) is not null)
            return string.Format(Strings.Explorer_InvalidNameFormat, name);
        // The new name is checked against the current folder, for both files and folders of that
        // name.
        var path = Path.Combine(CurrentPath, name);
        // A change of case only is a rename of the same item.
        bool sameItem = original is not null && string.Equals(name, original, StringComparison.OrdinalIgnoreCase);
        return !sameItem && (File.Exists(path) || Directory.Exists(path))
            ? string.Format(Strings.Explorer_NameAlreadyExistsFormat, name)
            : null;
    }

    private bool CheckName(string name, string? original)
    {
        // Returns true for a usable name. Otherwise it warns with the reason from NameError and
        // returns false.
        if (NameError(name, original) is not { } error) return true;
        FlowMessageBox.Warning(error, owner: Owner);
        return false;
    }

    /// <summary>
    /// Only the listed exception types become an error box and a false result; any other exception
    /// propagates to the caller.
    /// </summary>
    private bool Run(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or OperationCanceledException)
        {
            FlowMessageBox.Error(string.Format(Strings.Explorer_ActionFailedFormat, ex.Message), owner: Owner);
            return false;
        }
    }

    private void Report(bool ok, string? error)
    {
        // On failure, the supplied error text, which may be just a path, is shown inside the
        // generic action-failed message.
        if (!ok)
            FlowMessageBox.Error(string.Format(Strings.Explorer_ActionFailedFormat, error), owner: Owner);
    }

    private void OpenWith(string path) =>
        Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path));

    private void OpenTerminal(string folder)
    {
        // Windows Terminal when installed, else the console host.
        if (!TryStart(new ProcessStartInfo("wt.exe", $"-d \"{folder}\"") { UseShellExecute = true }, out _))
            Start(new ProcessStartInfo("cmd.exe") { WorkingDirectory = folder, UseShellExecute = true });
    }

    private void ShowProperties(string path)
    {
        // With SHOP_FILEPATH the shell opens the Properties sheet for the given path, without an
        // owner window. A false result is reported with the path as the error text.
        if (!SHObjectProperties(IntPtr.Zero, SHOP_FILEPATH, path, null))
            Report(false, path);
    }

    private void Start(ProcessStartInfo info)
    {
        // Launch failures are shown in an error box; the caller learns nothing more.
        if (!TryStart(info, out var error)) Report(false, error);
    }

    private static bool TryStart(ProcessStartInfo info, out string? error)
    {
        try
        {
            // Dispose releases only this process's handle; the started program keeps running.
            Process.Start(info)?.Dispose();
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Tells SHObjectProperties that the object name is a file-system path.
    /// </summary>
    private const uint SHOP_FILEPATH = 0x2;

    /// <summary>
    /// Unicode marshalling passes the path as a wide string. The return value is marshalled as a
    /// BOOL that reports whether the sheet was shown.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SHObjectProperties(IntPtr hwnd, uint type, string objectName, string? page);
}

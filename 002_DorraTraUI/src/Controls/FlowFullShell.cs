/*
 * Holds the file explorer's saved view settings and a catalog that maps each view to its menu
 * position, shortcut, label, icon size and cell size. It also holds FlowFileLogView, a log viewer.
 * The viewer seeds its list from the tail of a log file. A dispatcher timer then calls Pump, which
 * reads bytes appended past _offset and drains lines queued by AppendRawLine. Every line passes
 * through AddParsed, which applies the minimum level and the session-start filter, and
 * TrimOverflow then caps the list. Changing the minimum level resets the read position, partial
 * line, session flag and queue before seeding again.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using DorraTra.Core.Time;

namespace DorraTra.UI.Controls;

/// <summary>文件管理器为某个文件夹记住的显示方式，按那个文件夹自己的路径对应。</summary>
public sealed class FlowFolderViewEntry
{
    public string Path { get; set; } = string.Empty;

    public FlowFileExplorerView View { get; set; }
}

/// <summary>文件管理器关掉之后还记着的显示方式，关掉再打开仍然用得上；除了全局的几项，每个文件夹另有一份
/// <see cref="FlowFolderViewEntry"/>。</summary>
public sealed class FlowFileExplorerViewState
{
    public FlowFileExplorerView View { get; set; } = FlowFileExplorerView.Details;

    public bool ShowHidden { get; set; }

    public double PaneWidth { get; set; } = 320d;

    /// <summary>窗格的样式，所有文件夹共用一份，不进按文件夹保存的表。</summary>
    public FlowFileExplorerPane Pane { get; set; }

    /// <summary>文件名要不要带扩展名显示出来：全局的一份，不按文件夹保存。</summary>
    public bool ShowFileExtensions { get; set; } = true;

    /// <summary>按文件夹保存的那一份显示方式。<see cref="ShowHidden"/> 不在里面，那是全局的一份。</summary>
    public List<FlowFolderViewEntry> FolderViews { get; set; } = new();
}

/// <summary>文件管理器显示方式的目录：菜单顺序、快捷键、名称、图标尺寸与格子尺寸都读这一份。</summary>
internal static class FlowFileExplorerViewCatalog
{
    /// <summary>从上到下的菜单顺序，也是快捷键编号的顺序：Ctrl+Shift+数字，依次递增，和这张表上的顺序一致。</summary>
    internal static readonly FlowFileExplorerView[] MenuOrder =
    {
        FlowFileExplorerView.ExtraLargeIcons, FlowFileExplorerView.LargeIcons,
        FlowFileExplorerView.MediumIcons, FlowFileExplorerView.SmallIcons,
        FlowFileExplorerView.List, FlowFileExplorerView.Details,
        FlowFileExplorerView.Tiles, FlowFileExplorerView.Content,
    };

    /// <summary>滚轮走动时的顺序（从最小到最大），和菜单顺序无关：平铺和“内容”不参与。</summary>
    internal static readonly FlowFileExplorerView[] WheelOrder =
    {
        FlowFileExplorerView.Details, FlowFileExplorerView.List, FlowFileExplorerView.SmallIcons,
        FlowFileExplorerView.MediumIcons, FlowFileExplorerView.LargeIcons, FlowFileExplorerView.ExtraLargeIcons,
    };

    /// <summary>
    /// The number is the view's position in MenuOrder plus one, so Details at index 5 gives
    /// "Ctrl+Shift+6".
    /// </summary>
    internal static string Gesture(FlowFileExplorerView view) => "Ctrl+Shift+" + (Array.IndexOf(MenuOrder, view) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Details and any value not listed here share the Details label.
    /// </summary>
    internal static string Label(FlowFileExplorerView view) => view switch
    {
        FlowFileExplorerView.ExtraLargeIcons => Resources.Strings.Explorer_View_ExtraLargeIcons,
        FlowFileExplorerView.LargeIcons => Resources.Strings.Explorer_View_LargeIcons,
        FlowFileExplorerView.MediumIcons => Resources.Strings.Explorer_View_MediumIcons,
        FlowFileExplorerView.SmallIcons => Resources.Strings.Explorer_View_SmallIcons,
        FlowFileExplorerView.List => Resources.Strings.Explorer_View_List,
        FlowFileExplorerView.Tiles => Resources.Strings.Explorer_View_Tiles,
        FlowFileExplorerView.Content => Resources.Strings.Explorer_View_Content,
        _ => Resources.Strings.Explorer_View_Details,
    };

    /// <summary>这个显示方式自己的图标尺寸。</summary>
    internal static double IconSize(FlowFileExplorerView view) => view switch
    {
        FlowFileExplorerView.ExtraLargeIcons => 256d,
        FlowFileExplorerView.LargeIcons => 96,
        // 中等图标、平铺、内容都读同一档 48 像素。
        FlowFileExplorerView.MediumIcons or FlowFileExplorerView.Tiles or FlowFileExplorerView.Content => 48d,
        // 小图标 / 列表 / 详细信息读 16 像素那份。
        _ => 16d,
    };

    /// <summary>沿着滚轮顺序挪一格（两头钉住）。当前方式不在这张表里就从<see cref="WheelOrder"/>里的中等图标开始挪。</summary>
    internal static FlowFileExplorerView Step(FlowFileExplorerView current, bool larger)
    {
        // Example: Details is at index 0, so stepping larger gives List and stepping smaller stays
        // on Details. Tiles is not in the ring, so it starts from MediumIcons at index 3 and
        // stepping larger gives LargeIcons.
        var ring = WheelOrder;
        var index = Array.IndexOf(ring, current);
        if (index < 0) index = Array.IndexOf(ring, FlowFileExplorerView.MediumIcons);
        return ring[Math.Clamp(index + (larger ? 1 : -1), 0, ring.Length - 1)];
    }

    /// <summary>键盘直达：Ctrl+Shift+数字（1–8）切到菜单上对应的那一项；Alt+P 切到预览窗格，Alt+Shift+P 切到详细信息窗格。</summary>
    internal static (FlowFileExplorerView? View, FlowFileExplorerPane? Pane) ParseShortcut(Key key, ModifierKeys mods)
    {
        // The modifiers must match exactly, so Ctrl+Shift+Alt+3 is ignored. The digit keys D1 to
        // D8 are consecutive in the Key enum, so Ctrl+Shift+3 maps to index 2, which is
        // MediumIcons.
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && key is >= Key.D1 and <= Key.D8)
            return (MenuOrder[key - Key.D1], null);

        // Plain Alt+P and Alt+Shift+P are told apart only by the exact modifier comparison.
        if (key == Key.P && mods == ModifierKeys.Alt)
            return (null, FlowFileExplorerPane.Preview);

        if (key == Key.P && mods == (ModifierKeys.Alt | ModifierKeys.Shift))
            return (null, FlowFileExplorerPane.Details);

        // Neither member is set when the key is not a view or pane shortcut.
        return (null, null);
    }

    /// <summary>每一格的宽、高和格内的排列方向。</summary>
    internal static (double CellWidth, double CellHeight, Orientation Item) CellSize(FlowFileExplorerView view, double fontSize)
    {
        // 格子必须放得下两行名称加上图标与间距，不然名称会被裁掉。
        var nameLine = Math.Ceiling(Math.Max(9d, fontSize) * 1.4);
        // Font sizes below 9 are treated as 9. Example: fontSize 12 gives nameLine = ceil(16.8) =
        // 17, so LargeIcons is 124 wide and 108 + 34 + 10 = 152 high.
        return view switch
        {
            FlowFileExplorerView.ExtraLargeIcons => (276d, 270d + 2d * nameLine + 10d, Orientation.Horizontal),
            FlowFileExplorerView.LargeIcons => (124d, 108d + 2d * nameLine + 10d, Orientation.Horizontal),
            FlowFileExplorerView.MediumIcons => (96d, 58d + 2d * nameLine + 8d, Orientation.Horizontal),
            FlowFileExplorerView.SmallIcons => (220d, Math.Max(26d, nameLine + 10d), Orientation.Horizontal),
            FlowFileExplorerView.List => (260d, Math.Max(26d, nameLine + 10d), Orientation.Vertical),
            // 平铺：格子要放得下三行文字。
            FlowFileExplorerView.Tiles => (280d, Math.Max(68d, 3 * nameLine + 16d), Orientation.Horizontal),
            _ => (0d, 0d, Orientation.Vertical),     // 详细信息和“内容”不走这套参数。
        };
    }

    /// <summary>详细信息和“内容”视图不用换行面板。</summary>
    internal static bool UsesWrapPanel(FlowFileExplorerView view) => view is not (FlowFileExplorerView.Details or FlowFileExplorerView.Content);
}

/// <summary>跟读一个日志文件并在日志面板里显示的控件，可以挂到停靠面板上。</summary>
public class FlowFileLogView : System.Windows.Controls.UserControl, IFlowDockContent
{
    /// <summary>
    /// Matches a bracketed year-month-day hour:minute:second timestamp with an optional " KST"
    /// suffix, then a padded level word, a bracketed category and the rest as the message. Lines
    /// that do not match are handled as continuation lines in AddParsed.
    /// </summary>
    private static readonly Regex LogLineRegex = new(@"^\[(?<ts>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})(?: KST)?\] \[\s*(?<lvl>\w+)\s*\] \[(?<cat>[^\]]+)\] (?<msg>.*)$", RegexOptions.Compiled);

    /// <summary>
    /// The list bound to the panel. Lines are appended in file order and trimmed from the front.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FlowLogEntry> _entries = new();
    /// <summary>
    /// In-progress task rows shown above the log. Each row is removed when its Completed event
    /// fires.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FlowLogLiveEntry> _liveTasks = new();
    private readonly FlowLogPanel _panel;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly string _logPath;

    /// <summary>是否从文件里跟读新行；关掉时只接外部推进来的文本（见 <see cref="AppendRawLine"/>）。</summary>
    private readonly bool _followFile;
    /// <summary>
    /// Never below 100; a requested 50 becomes 100.
    /// </summary>
    private readonly int _maxEntries;
    private FlowLogLevel _minLevel;
    /// <summary>
    /// The cut-off in KstClock time. Null means no session filtering.
    /// </summary>
    private readonly DateTime? _sessionStart;

    /// <summary>首次加载时从文件末尾读的行数；改最低级别重新加载时也用这个数。</summary>
    private readonly int _initialTailLines;
    /// <summary>
    /// Byte position in the log file that has already been read; the next tick starts reading here.
    /// </summary>
    private long _offset;

    /// <summary>已经收起：停掉轮询，不再接新行。</summary>
    private bool _detached;

    /// <summary>按启动时刻筛选时，是否已经读到这次启动的第一行；在那之前不带时间戳的行一律丢掉。</summary>
    private bool _inSession;

    /// <summary>启动时刻拿不到时的降级提示，见 <see cref="FlowFileLogView"/> 构造函数。</summary>
    private bool _sessionFilterFailed;

    /// <summary>最低显示级别的下拉框。</summary>
    private FlowComboBox _levelBox;

    private const double LevelBoxWidth = 78.0;
    private DockPanel _bar;             // 日志上方的工具行，挂到停靠面板上时收起
    private FlowButton _dockOpenButton; // 停靠面板标题栏上的打开文件按钮

    /// <summary>
    /// Text after the last newline from the previous read, kept until its line is finished.
    /// </summary>
    private string _carry = string.Empty;
    /// <summary>
    /// Level of the last timestamped line, inherited by indented continuation lines.
    /// </summary>
    private FlowLogLevel _lastLevel = FlowLogLevel.Info;
    /// <summary>
    /// Filled by AppendRawLine and drained on the timer tick, so pushed text is never added to
    /// _entries directly.
    /// </summary>
    private readonly ConcurrentQueue<string> _pushed = new();

    public FlowFileLogView(string logPath, string title, string statusText, string searchPlaceholder, int initialTailLines = 300, int maxEntries = 2000, TimeSpan? pollInterval = null, FlowLogLevel minLevel = FlowLogLevel.Info, bool currentSessionOnly = true, DateTime? sessionStartUtc = null, bool followFile = true)
    {
        _logPath = logPath ?? throw new ArgumentNullException(nameof(logPath));
        _followFile = followFile;
        // The clamps below keep the overflow cap and the tail ring buffer at usable sizes.
        _maxEntries = Math.Max(100, maxEntries);
        _minLevel   = minLevel;
        _initialTailLines = Math.Max(1, initialTailLines);
        if (currentSessionOnly)
        {
            // 只显示这一次启动的行：优先用记下的启动时刻，拿不到时退回进程的启动时间。
            if (!sessionStartUtc.HasValue) sessionStartUtc = DorraTra.Core.Time.AppSession.StartedUtc;
            // The recorded start time is converted to KstClock time so it compares directly with
            // the parsed timestamps.
            if (sessionStartUtc.HasValue)
            {
                // 少放一秒的余量，保证启动那一刻附近的行不会因为时钟取整落在筛选外侧。
                _sessionStart = DorraTra.Core.Time.KstClock.ToKst(sessionStartUtc.Value).AddSeconds(-1);
            }
            else
            {
                try
                {
                    // Uptime is clamped at zero in case the clock reads earlier than the process
                    // start. A two-second margin is then subtracted from now.
                    var uptime = System.DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
                    if (uptime < TimeSpan.Zero) uptime = TimeSpan.Zero;
                    _sessionStart = DorraTra.Core.Time.KstClock.Now - uptime - TimeSpan.FromSeconds(2);
                }
                catch (Exception ex)
                {
                    // 两个来源都拿不到启动时刻：不筛，但在列表顶上提示一行。
                    DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFileLogView), $"세션 시작 시각 확인 실패: {ex.Message}");
                    _sessionStart = null;
                    // The flag adds a warning row after seeding instead of filtering anything.
                    _sessionFilterFailed = true;
                }
            }
        }

        // The panel shows the same collections this control fills, so adding to _entries updates
        // the view.
        _panel = new FlowLogPanel
        {
            Title             = title,
            StatusText        = statusText,
            SearchPlaceholder = searchPlaceholder,
            Entries           = _entries,
            LiveEntries       = _liveTasks,
        };
        // Clear empties only the display and leaves _offset alone, so cleared lines do not come
        // back on the next tick.
        _panel.ClearRequested  += (_, _) => _entries.Clear();
        _panel.ExportRequested += OnExportRequested;

        // The toolbar is built before seeding, and the warning is inserted at index 0 after
        // seeding so it stays first.
        Content = BuildRoot();
        SeedFromTail(initialTailLines);
        if (_sessionFilterFailed) _entries.Insert(0, new FlowLogEntry { Level = FlowLogLevel.Warning, Category = "log", Message = DorraTra.UI.Resources.Strings.LogPanel_SessionFilterFailed });

        // Polls every 500 ms unless an interval is given.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = pollInterval ?? TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Pump();
        _timer.Start();

        // 卸载时停掉轮询，重新加载时（未收起的话）再开。
        Unloaded += (_, _) => { try { _timer.Stop(); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFileLogView), $"timer pause: {ex.Message}"); } };
        // On reload the timer restarts unless the view was detached, and Pump runs at once to
        // catch up on what was written while unloaded.
        Loaded += (_, _) => { if (!_detached && !_timer.IsEnabled) { _timer.Start(); Pump(); } };
    }

    /// <summary>轮询的每一拍：先跟读文件里的新行，再接上外部推进来的文本。</summary>
    private void Pump()
    {
        if (_detached) return;
        // Without following the file, only pushed text reaches the list.
        if (_followFile) PumpIncremental();
        DrainPushed();
    }

    /// <summary>把外部推进来的行接上日志，再裁掉溢出的部分。</summary>
    private void DrainPushed()
    {
        // Skipping an empty queue avoids a TrimOverflow pass on every idle tick.
        if (_pushed.IsEmpty) return;
        while (_pushed.TryDequeue(out var line)) AddParsed(line);
        TrimOverflow();
    }

    /// <summary>从外部推一段原始日志文本进来：多行的按行拆开、空行丢掉，下一拍轮询时接上。队列最多留 <see cref="_maxEntries"/> 行，多出来的丢掉最旧的。</summary>
    public void AppendRawLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        // Single-line text is queued as is; multi-line text is split on newlines, with trailing
        // carriage returns and blank parts dropped.
        if (line.IndexOf('\n') < 0)
        {
            _pushed.Enqueue(line);
        }
        else
        {
            foreach (var part in line.Split('\n'))
            {
                var trimmed = part.TrimEnd('\r');
                if (!string.IsNullOrWhiteSpace(trimmed)) _pushed.Enqueue(trimmed);
            }
        }

        // Caps the queue from the oldest end. With a cap of 2000 and 2500 queued lines, the first
        // 500 are dropped.
        while (_pushed.Count > _maxEntries && _pushed.TryDequeue(out _)) { }
    }

    /// <summary>开一条进行中的任务行，完成时自动移除。</summary>
    public FlowLogLiveEntry StartLiveTask(string title, string category, bool canCancel = false)
    {
        var entry = new FlowLogLiveEntry(title, category, canCancel);
        // Subscribing before adding means a task that completes at once is still removed.
        entry.Completed += OnLiveTaskCompleted;
        _liveTasks.Add(entry);
        return entry;
    }

    /// <summary>Completed 可能在别的线程上触发：在 UI 线程上就直接移除，否则转到 UI 线程。</summary>
    private void OnLiveTaskCompleted(FlowLogLiveEntry entry)
    {
        // BeginInvoke queues the removal without blocking the completing thread.
        if (Dispatcher.CheckAccess()) _liveTasks.Remove(entry);
        else Dispatcher.BeginInvoke(() => _liveTasks.Remove(entry), System.Array.Empty<object>());
    }

    /// <summary>建日志上方的工具行：最低级别下拉框挂到面板筛选栏的最前面，打开文件按钮放在这一行。</summary>
    private DockPanel BuildRoot()
    {
        // LastChildFill is off so the open button keeps its natural width instead of stretching
        // across the row.
        var row = new DockPanel { Margin = new Thickness(8, 6, 8, 0), LastChildFill = false };

        _levelBox = new FlowComboBox
        {
            Width             = LevelBoxWidth,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip           = DorraTra.UI.Resources.Strings.LogPanel_MinLevel,
        };
        AutomationProperties.SetName(_levelBox, DorraTra.UI.Resources.Strings.LogPanel_MinLevel);
        // The combo box lists only these four levels, in ascending order, and each item's Tag
        // carries its level.
        foreach (var lvl in new[] { FlowLogLevel.Debug, FlowLogLevel.Info, FlowLogLevel.Warning, FlowLogLevel.Error })
            _levelBox.Items.Add(new ComboBoxItem { Content = lvl.ToString(), Tag = lvl });
        _levelBox.SelectedIndex = Array.IndexOf(new[] { FlowLogLevel.Debug, FlowLogLevel.Info, FlowLogLevel.Warning, FlowLogLevel.Error }, _minLevel);
        // A minimum level outside the four falls back to Info at index 1. The selection is set
        // before the handler is attached, so it does not trigger a Reload during construction.
        if (_levelBox.SelectedIndex < 0) _levelBox.SelectedIndex = 1;
        _levelBox.SelectionChanged += (_, _) =>
        {
            if (_levelBox.SelectedItem is ComboBoxItem i && i.Tag is FlowLogLevel lvl)
            {
                _minLevel = lvl;
                // Entries already filtered out cannot be brought back, so the list is rebuilt from
                // the file under the new level.
                Reload();
            }
        };
        // The level box goes into the panel's filter bar, not the toolbar row, so it stays visible
        // when the row is hidden on docking.
        _panel.FilterBarLeading = _levelBox;

        var openButton = new Button
        {
            Content  = DorraTra.UI.Resources.Strings.LogPanel_OpenFile,
            FontSize = 11,
            Padding  = new Thickness(8, 2, 8, 2),
            ToolTip  = DorraTra.UI.Resources.Strings.LogPanel_OpenFileHint,
        };
        openButton.Click += (_, _) => OpenLogFile();
        DockPanel.SetDock(openButton, Dock.Left);
        row.Children.Add(openButton);

        var root = new DockPanel();
        // The row docks to the top and the log panel, as the last child, fills the remaining
        // space.
        DockPanel.SetDock(row, Dock.Top);
        root.Children.Add(row);
        root.Children.Add(_panel);
        _bar = row;
        return root;
    }

    /// <summary>最低显示级别的下拉框：Debug/Info/Warning/Error 四项在建时固定。</summary>
    internal System.Windows.Controls.ComboBox LevelBox => _levelBox;
    internal FlowLogPanel Panel => _panel;


    private void Reload()
    {
        // Every piece of read state is reset so SeedFromTail starts as if the view were new.
        _entries.Clear();
        _offset    = 0;
        _carry     = string.Empty;
        _inSession = false;
        _lastLevel = FlowLogLevel.Info;
        // Queued pushed lines that were not yet shown are discarded rather than mixed into the
        // reloaded tail.
        while (_pushed.TryDequeue(out _)) { }
        SeedFromTail(_initialTailLines);
    }

    private void OpenLogFile()
    {
        try
        {
            // A missing log file makes the button do nothing.
            if (!File.Exists(_logPath))
            {
                return;
            }
            DorraTra.Platform.Shell.ShellLauncher.TryOpenFile(_logPath, out _);
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFileLogView), $"로그 파일 열기 실패: {ex.Message}");
        }
    }

    /// <summary>收起时停掉轮询，之后不再接新行。</summary>
    public virtual void Detach()
    {
        if (_detached) return;
        // The flag is set before stopping the timer; Pump, PumpIncremental and the Loaded handler
        // all check it, so a detached view stays stopped.
        _detached = true;
        try { _timer.Stop(); } catch (Exception ex) { DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFileLogView), $"timer stop: {ex.Message}"); }
    }

    /// <summary>直接加一条已经解析好的记录；低于最低显示级别的丢掉。</summary>
    public void Append(FlowLogEntry entry)
    {
        // Entries added here skip the session filter and are checked only against the minimum
        // level.
        if (entry == null) return;
        if (entry.Level < _minLevel) return;
        _entries.Add(entry);
        TrimOverflow();
    }

    /// <summary>读文件末尾的若干行作为初始内容，并把读取位置移到文件末尾。</summary>
    private void SeedFromTail(int lines)
    {
        if (lines <= 0) lines = 1;
        try
        {
            if (!File.Exists(_logPath)) return;
            // FileShare.ReadWrite lets the file be opened while another writer still has it open.
            using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // A ring buffer of the last lines lines. Example: lines = 3 and the file has 5 lines
            // L0..L4, so the ring ends as [L3, L4, L2] with total = 5.
            var ring  = new string[lines];
            var kept  = 0;
            var total = 0;
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                ring[total % lines] = line;
                total++;
                kept = Math.Min(kept + 1, lines);
            }

            // Continuing the example, first = 5 % 3 = 2, so the lines come out as L2, L3, L4 in
            // file order.
            var first = total <= lines ? 0 : total % lines;
            for (var i = 0; i < kept; i++) AddParsed(ring[(first + i) % lines]);
            // Moving to the end means the first tick reads only text written after seeding.
            _offset = stream.Length;
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFileLogView), $"seed 실패: {ex.Message}");
        }
    }

    /// <summary>从上次读到的位置接着读新写进来的内容；不完整的最后一行留到下一拍再接。</summary>
    private void PumpIncremental()
    {
        if (_detached) return;
        try
        {
            if (!File.Exists(_logPath)) return;
            using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // When the file is now shorter than the saved position, reading starts again from the
            // beginning.
            if (stream.Length < _offset) _offset = 0;     // 文件变短了：从头读
            if (stream.Length == _offset) return;

            stream.Seek(_offset, SeekOrigin.Begin);
            // Reads every byte appended since the last tick in one go.
            var buffer   = new byte[stream.Length - _offset];
            var read     = stream.Read(buffer, 0, buffer.Length);
            var text     = _carry + System.Text.Encoding.UTF8.GetString(buffer, 0, read);
            // Example: carry "abc" plus new bytes "def\nghi" gives "abcdef\nghi", which does not
            // end in a newline. Only "abcdef" is added, and "ghi" becomes the new carry.
            var complete = text.EndsWith('\n');
            var parts    = text.Split('\n');
            var count    = complete ? parts.Length : parts.Length - 1;
            for (var i = 0; i < count; i++) AddParsed(parts[i].TrimEnd('\r'));

            _carry   = complete ? string.Empty : parts[^1];
            // The offset moves by the bytes read, not the characters, to stay in step with the
            // stream.
            _offset += read;
            TrimOverflow();
        }
        catch (IOException)
        {
        }
        catch (Exception ex)
        {
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFileLogView), $"tail 실패: {ex.Message}");
        }
    }

    /// <summary>解析一行日志并加进列表。不带时间戳的行是上一条的续行（缩进的沿用上一条的级别）；按启动时刻筛选时，这次启动之前的行丢掉。</summary>
    private void AddParsed(string line)
    {
        // Blank lines are dropped. Callers run TrimOverflow after adding.
        if (string.IsNullOrWhiteSpace(line)) return;

        var match = LogLineRegex.Match(line);
        if (!match.Success)
        {
            // While session filtering is on, untimestamped lines before the first in-session
            // timestamped line are dropped.
            if (_sessionStart.HasValue && !_inSession) return;
            // A two-space indent marks a continuation of the previous entry; it takes that entry's
            // level and loses its indent. Other unmatched lines count as Info.
            var continuation = line.StartsWith("  ", StringComparison.Ordinal);
            var level = continuation ? _lastLevel : FlowLogLevel.Info;
            if (level < _minLevel) return;
            _entries.Add(new FlowLogEntry { Message = continuation ? line.TrimStart() : line, Category = "", Level = level });
            return;
        }

        var parsedLevel = ParseLevel(match.Groups["lvl"].Value);
        // An Info line in the Trace category is demoted to Debug, so at the default minimum level
        // of Info it is hidden.
        if (parsedLevel == FlowLogLevel.Info && IsTraceBridgeCategory(match.Groups["cat"].Value))
            parsedLevel = FlowLogLevel.Debug;
        // _lastLevel is recorded before the level check, so continuations of a hidden entry are
        // hidden as well.
        _lastLevel = parsedLevel;
        if (parsedLevel < _minLevel) return;

        // An unparseable timestamp falls back to the current time, which keeps the line inside the
        // session.
        var timestamp = DateTime.TryParse(match.Groups["ts"].Value, out var parsed) ? parsed : DorraTra.Core.Time.KstClock.Now;
        if (_sessionStart.HasValue)
        {
            if (timestamp < _sessionStart.Value) return;
            // Once one line passes the cut-off, later untimestamped lines are accepted until
            // Reload resets the flag.
            _inSession = true;
        }

        _entries.Add(new FlowLogEntry
        {
            Timestamp = timestamp,
            Level     = parsedLevel,
            Category  = match.Groups["cat"].Value,
            Message   = match.Groups["msg"].Value,
        });
    }

    /// <summary>
    /// Level words are compared case-insensitively; any unknown word counts as Info.
    /// </summary>
    private static FlowLogLevel ParseLevel(string raw) => raw.ToUpperInvariant() switch
    {
        "ERR" or "ERROR" or "FATAL" or "CRIT" or "CRITICAL" => FlowLogLevel.Error,
        "WARN" or "WARNING" => FlowLogLevel.Warning,
        "DBG" or "TRC" or "DEBUG" or "TRACE" => FlowLogLevel.Debug,
        _ => FlowLogLevel.Info,
    };

    /// <summary>“Trace” 类别的 Info 行按 Debug 对待。</summary>
    internal static bool IsTraceBridgeCategory(string category)
        => string.Equals(category?.Trim(), "Trace", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes from the front, so the oldest entries go first.
    /// </summary>
    private void TrimOverflow()
    {
        while (_entries.Count > _maxEntries) _entries.RemoveAt(0);
    }

    /// <summary>导出当前显示的条目（没有给出时导出全部），文件名带日志名和当前时刻。</summary>
    private void OnExportRequested(object? sender, IReadOnlyList<FlowLogEntry> shown)
    {
        // When the panel passes no list, every loaded entry is exported.
        var items = shown ?? _entries;
        if (items.Count == 0)
            DorraTra.Core.Logging.DiagLog.Warn(nameof(FlowFileLogView), "로그 내보내기 — 현재 필터에 걸린 항목이 0건이라 저장하지 않았습니다.");

        // The file name is the log's base name plus the current KstClock time as yyyyMMdd-HHmmss.
        var fileName = $"{Path.GetFileNameWithoutExtension(_logPath)}-{DorraTra.Core.Time.KstClock.Now:yyyyMMdd-HHmmss}";
        FlowLogPanel.ExportEntries(items, fileName, Window.GetWindow(this), null, null);
    }

    /// <summary>挂到停靠面板上时：标题栏放打开文件按钮和面板自己的按钮，收起上方的工具行。</summary>
    public object? AttachToDock(FlowDockPanel panel)
    {
        // The button is created once and reused each time the view is docked.
        if (_dockOpenButton == null)
        {
            _dockOpenButton = new FlowButton
            {
                Icon = FlowIcons.Folder,
                ToolTip = DorraTra.UI.Resources.Strings.LogPanel_OpenFileHint,
            };
            _dockOpenButton.SetResourceReference(FrameworkElement.StyleProperty, "FlowAreaIconButton");
            AutomationProperties.SetName(_dockOpenButton, DorraTra.UI.Resources.Strings.LogPanel_OpenFile);
            _dockOpenButton.Click += (_, _) => OpenLogFile();
        }

        var elements = new List<UIElement> { _dockOpenButton };
        // The panel's own title-bar elements follow the open button, but only when they come back
        // as UI elements.
        if (_panel.AttachToDock(panel) is IEnumerable<UIElement> inner)
            elements.AddRange(inner);

        // The toolbar row is hidden because its open button now sits in the title bar.
        if (_bar != null) _bar.Visibility = Visibility.Collapsed;
        return elements;
    }

    /// <summary>从停靠面板上取下时把上方的工具行放回来。</summary>
    public void DetachFromDock(FlowDockPanel panel)
    {
        _panel.DetachFromDock(panel);

        // Showing the row again restores the in-control open button.
        if (_bar != null) _bar.Visibility = Visibility.Visible;
    }
}

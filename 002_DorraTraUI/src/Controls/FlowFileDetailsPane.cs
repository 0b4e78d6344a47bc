/*
 * Details panel that summarises the current selection. With nothing selected it shows the folder
 * name and item count; with several items, their total file size and newest modified date; with
 * one item, its name, type, size and modified date. For a single item, Show also starts a
 * cancellable background load: after a short delay it reads the creation time and shell media info
 * off the UI thread, then appends extra rows on the dispatcher if the same entry is still shown.
 * _cts holds the pending load and is cancelled by every Show, by CancelPending and by Unloaded.
 * Loaded may restart the load if Unloaded cut it short.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;
using UiShellPropertyReader = DorraTra.UI.Services.ShellPropertyReader;

namespace DorraTra.UI.Controls;

public class FlowFileDetailsPane : Control
{
    /// <summary>
    /// Non-null from StartLoadMore until the next Show, CancelPending or Unloaded; HasPendingLoad
    /// reports exactly this.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by Unloaded when a load source was still present, so the next Loaded knows to restart
    /// it.
    /// </summary>
    private bool _reloadOnLoad;

    /// <summary>
    /// The wait gives quick selection changes time to cancel before any disk or shell work begins.
    /// </summary>
    internal static readonly TimeSpan ExtraRowsDelay = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Null unless exactly one item is shown. LoadMoreAsync compares against it to discard results
    /// for an entry that is no longer displayed.
    /// </summary>
    private static readonly DependencyPropertyKey EntryPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Entry), typeof(FileEntry), typeof(FlowFileDetailsPane),
            new PropertyMetadata(null));

    public static readonly DependencyProperty EntryProperty = EntryPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey TitlePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Title), typeof(string), typeof(FlowFileDetailsPane),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TitleProperty = TitlePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey SubtitlePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Subtitle), typeof(string), typeof(FlowFileDetailsPane),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty = SubtitlePropertyKey.DependencyProperty;

    static FlowFileDetailsPane()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowFileDetailsPane),
            new FrameworkPropertyMetadata(typeof(FlowFileDetailsPane)));
    }

    public FlowFileDetailsPane()
    {
        Rows = new ObservableCollection<FlowDetailRow>();
        Unloaded += (_, _) =>
        {
            if (_cts is not null)
            {
                _reloadOnLoad = true;
            }

            _cts?.Cancel();
            _cts = null;
        };
        Loaded += (_, _) =>
        {
            if (!_reloadOnLoad)
            {
                return;
            }

            _reloadOnLoad = false;
            // Restarts only while at most two rows exist, the most that Show adds for a single
            // item.
            if (Entry is { } entry && Rows.Count <= 2)
            {
                StartLoadMore(entry);
            }
        };
    }

    private void StartLoadMore(FileEntry entry)
    {
        var cts = new CancellationTokenSource();
        _cts = cts;
        // Fire-and-forget call; LoadMoreAsync absorbs its own cancellation.
        _ = LoadMoreAsync(entry, cts.Token);
    }

    public ObservableCollection<FlowDetailRow> Rows { get; }

    public FileEntry? Entry
    {
        get => (FileEntry?)GetValue(EntryProperty);
        private set => SetValue(EntryPropertyKey, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        private set => SetValue(TitlePropertyKey, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        private set => SetValue(SubtitlePropertyKey, value);
    }

    public void Show(IReadOnlyList<FileEntry> selection, string folderPath, int folderItemCount,
        string folderLabel, string folderTypeLabel)
    {
        // Cancels any pending extra-row load before the rows are rebuilt.
        _cts?.Cancel();
        _cts = null;
        Rows.Clear();

        if (selection.Count == 0)
        {
            Entry = null;
            // Falls back to folderLabel for an empty path. For a root such as "C:\", GetFileName
            // returns "", so the full path is shown instead.
            Title = string.IsNullOrEmpty(folderPath)
                ? folderLabel
                : Path.GetFileName(folderPath) is { Length: > 0 } fileName
                    ? fileName
                    : folderPath;
            Subtitle = CachedFormat.Format(Strings.Details_FolderItemsFormat, folderItemCount);
            return;
        }

        if (selection.Count > 1)
        {
            Entry = null;
            Title = CachedFormat.Format(Strings.Details_ItemsSelectedFormat, selection.Count);
            Subtitle = string.Empty;
            // Folders are excluded from the size total. Two files of 10 and 20 bytes plus one
            // folder give a total of 30 bytes and a count of 2.
            var files = selection.Where(e => !e.IsDirectory).ToList();
            if (files.Count > 0)
            {
                var total = files.Sum(e => e.Size);
                Rows.Add(new FlowDetailRow(Strings.Details_TotalSize,
                    CachedFormat.Format(Strings.Details_TotalSizeFormat,
                        FlowDialogHelpers.FormatBytes(total), files.Count)));
            }

            // The newest date covers folders too; DateTime.MinValue is treated as unknown and
            // produces no row.
            var newest = selection.Max(e => e.LastModified);
            if (newest > DateTime.MinValue)
            {
                Rows.Add(new FlowDetailRow(Strings.DateModified, FormatDate(newest)));
            }

            return;
        }

        var entry = selection[0];
        Entry = entry;
        Title = entry.Name;
        Subtitle = entry.IsDirectory ? folderTypeLabel : UiShellPropertyReader.GetTypeName(entry.FullPath, false);

        if (!entry.IsDirectory)
        {
            Rows.Add(new FlowDetailRow(Strings.Size, FlowDialogHelpers.FormatBytes(entry.Size)));
        }

        if (entry.LastModified > DateTime.MinValue)
        {
            Rows.Add(new FlowDetailRow(Strings.DateModified, FormatDate(entry.LastModified)));
        }

        // Only the single-item path starts the delayed load of extra rows.
        StartLoadMore(entry);
    }

    internal void CancelPending()
    {
        _cts?.Cancel();
        _cts = null;
    }

    internal bool HasPendingLoad => _cts is not null;

    private async Task LoadMoreAsync(FileEntry entry, CancellationToken ct)
    {
        var path = entry.FullPath;
        var isDir = entry.IsDirectory;
        // Protected roots get no extra rows, and no delay or disk access happens for them.
        if (FlowFileExplorer.IsProtectedRoot(entry))
        {
            return;
        }

        try
        {
            await Task.Delay(ExtraRowsDelay, ct).ConfigureAwait(true);
            // The file-system and shell reads run on the thread pool. Because
            // ConfigureAwait(false) may resume off the UI thread, Rows is only touched through the
            // Dispatcher afterwards.
            var (created, media) = await Task.Run(() =>
            {
                DateTime? c = null;
                try
                {
                    // Any of these failures leaves the creation time null, so no created row is
                    // produced.
                    c = isDir ? Directory.GetCreationTime(path) : File.GetCreationTime(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException)
                {
                }

                var m = isDir ? ShellMediaInfo.Empty : UiShellPropertyReader.ReadMedia(path);
                return (c, m);
            }, ct).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                // Rechecked on the UI thread, because a newer Show may have cancelled the token or
                // replaced Entry while the background read ran.
                if (ct.IsCancellationRequested || Entry != entry)
                {
                    return;
                }

                foreach (var row in BuildExtraRows(created, media))
                {
                    Rows.Add(row);
                }
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Yields rows in a fixed order: created, dimensions, duration, frame size, frame rate. Each
    /// size row needs both of its values to be present. The year check drops creation times in
    /// 1601, the Windows file-time epoch that File.GetCreationTime reports for unknown times.
    /// </summary>
    internal static IEnumerable<FlowDetailRow> BuildExtraRows(DateTime? created, ShellMediaInfo media)
    {
        if (created is { } c && c.Year > 1601)
        {
            yield return new FlowDetailRow(Strings.Details_DateCreated, FormatDate(c));
        }

        if (media.ImageWidth is { } w && media.ImageHeight is { } h)
        {
            yield return new FlowDetailRow(Strings.Details_Dimensions, FormatPixels(w, h));
        }

        if (media.Duration is { } d)
        {
            yield return new FlowDetailRow(Strings.Details_Duration, FlowFilePreviewPane.FormatTime(d));
        }

        if (media.FrameWidth is { } fw && media.FrameHeight is { } fh)
        {
            yield return new FlowDetailRow(Strings.Details_FrameSize, FormatPixels(fw, fh));
        }

        if (media.FrameRate is { } fps)
        {
            yield return new FlowDetailRow(Strings.Details_FrameRate,
                CachedFormat.Format(Strings.Details_FrameRateFormat, fps));
        }
    }

    /// <summary>
    /// Uses a fixed invariant pattern, so output does not depend on the user's culture.
    /// </summary>
    private static string FormatDate(DateTime t) =>
        t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// 1920 and 1080 give "1920 × 1080".
    /// </summary>
    private static string FormatPixels(int w, int h) =>
        string.Create(CultureInfo.InvariantCulture, $"{w} × {h}");
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Shows a Windows shell thumbnail of a filesystem entry, falling back to the entry's icon.
/// </summary>
/// <remarks>
/// Thumbnails are requested lazily and loaded off the UI thread inside
/// <see cref="ShellThumbnailService"/>; this control only keeps a cancellation source for the
/// current request so that work which is no longer needed can be stopped.
///
/// A <see cref="ThumbnailSize"/> below 32, or <see cref="IsThumbnailEnabled"/> false, shows just
/// the entry's icon and never starts a thumbnail request.
/// </remarks>
public class FlowThumbnailImage : Image
{
    public static readonly DependencyProperty EntryProperty =
        DependencyProperty.Register(
            nameof(Entry),
            typeof(FileEntry),
            typeof(FlowThumbnailImage),
            new PropertyMetadata(null, (d, _) => ((FlowThumbnailImage)d).Request()));

    public static readonly DependencyProperty ThumbnailSizeProperty =
        DependencyProperty.Register(
            nameof(ThumbnailSize),
            typeof(double),
            typeof(FlowThumbnailImage),
            new PropertyMetadata(96d, (d, _) => ((FlowThumbnailImage)d).Request()));

    public static readonly DependencyProperty IsThumbnailEnabledProperty =
        DependencyProperty.Register(
            nameof(IsThumbnailEnabled),
            typeof(bool),
            typeof(FlowThumbnailImage),
            new PropertyMetadata(true, (d, _) => ((FlowThumbnailImage)d).Request()));

    static FlowThumbnailImage()
    {
        StretchProperty.OverrideMetadata(
            typeof(FlowThumbnailImage),
            new FrameworkPropertyMetadata(Stretch.Uniform));

        // Keep downscaled previews crisp: a thumbnail can come back far larger than the cell.
        StretchDirectionProperty.OverrideMetadata(
            typeof(FlowThumbnailImage),
            new FrameworkPropertyMetadata(StretchDirection.DownOnly));

        RenderOptions.BitmapScalingModeProperty.OverrideMetadata(
            typeof(FlowThumbnailImage),
            new FrameworkPropertyMetadata(BitmapScalingMode.HighQuality));
    }

    public FlowThumbnailImage()
    {
        // A recycled control may keep its bindings without a fresh Loaded event, so the
        // Entry/Size callbacks also drive the request.
        Loaded += (_, _) => Request();

        // Stop watching the entry and cancel any pending request when the control is unloaded.
        Unloaded += (_, _) => Cancel(stopWatching: true);
    }

    public FileEntry? Entry
    {
        get => (FileEntry?)GetValue(EntryProperty);
        set => SetValue(EntryProperty, value);
    }

    public double ThumbnailSize
    {
        get => (double)GetValue(ThumbnailSizeProperty);
        set => SetValue(ThumbnailSizeProperty, value);
    }

    public bool IsThumbnailEnabled
    {
        get => (bool)GetValue(IsThumbnailEnabledProperty);
        set => SetValue(IsThumbnailEnabledProperty, value);
    }

    private CancellationTokenSource? _cts;
    private FileEntry? _watched;
    private string? _shownKey;
    private bool _iconOnly;

    /// <summary>
    /// Single entry point for Entry, size, enabled and Loaded changes. It picks the icon, a cached
    /// thumbnail, or the fallback plus an async load.
    /// </summary>
    private void Request()
    {
        var entry = Entry;
        // Subscribes before the checks below so icon updates arrive even on the icon-only path.
        Watch(entry);

        if (entry is null)
        {
            Cancel(stopWatching: false);
            Source = null;
            _shownKey = null;
            _iconOnly = false;
            return;
        }

        var pixels = ThumbnailSize;
        // An unloaded control at a thumbnail size leaves Source as it is and starts nothing;
        // Loaded will call again.
        if (!IsThumbnailEnabled || pixels < 32d
            || !IsLoaded)
        {
            if (pixels < 32d || !IsThumbnailEnabled)
            {
                // Small icon tiers skip the thumbnail cache and show the entry's own icon.
                Cancel(stopWatching: false);
                Source = entry.Icon;
                _shownKey = null;
                _iconOnly = true;
            }
            return;
        }

        var dpiScale = 1d;
        try
        {
            // GetDpi can throw when the element is not yet connected to a presentation source; the
            // scale then stays at 1.
            dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        }
        catch (InvalidOperationException)
        {
        }

        _iconOnly = false;
        // Size is converted to device pixels, at least logical size. Example: 96 at 150% scale
        // gives 144.
        var physicalPixels = (int)Math.Ceiling(pixels * Math.Max(1d, dpiScale));
        // The modification time is part of the key, so an edited file misses the cache and is
        // loaded again.
        var stamp = entry.LastModified.Ticks;
        var key = ShellThumbnailService.MakeKey(entry.FullPath, physicalPixels, stamp);

        // The same key already shown with no request in flight means there is nothing to do, which
        // avoids flicker on repeated callbacks.
        if (key == _shownKey && Source != null && _cts == null)
        {
            return;
        }

        // Drop any request still addressed to a previous tier/entry, then show a matching
        // cached thumbnail immediately if there is one.
        Cancel(stopWatching: false);
        var cached = ShellThumbnailService.TryGetCached(entry.FullPath, physicalPixels, stamp);
        if (cached != null)
        {
            Source = cached;
            _shownKey = key;
            return;
        }
        Source = Fallback(entry);
        _shownKey = null;

        var cts = new CancellationTokenSource();
        _cts = cts;
        // Fire-and-forget; all results come back through the dispatcher in LoadAsync.
        _ = LoadAsync(entry, physicalPixels, stamp, key, cts);
    }

    private async Task LoadAsync(FileEntry entry, int pixels, long stamp, string key, CancellationTokenSource cts)
    {
        BitmapSource? image = null;
        try
        {
            image = await ShellThumbnailService
                .GetThumbnailAsync(entry.FullPath, entry.IsDirectory, pixels, stamp, cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // After dispatcher shutdown InvokeAsync would never run, so the source is disposed here
        // instead.
        if (Dispatcher.HasShutdownStarted)
        {
            cts.Dispose();
            return;
        }

        // Keep _cts as the in-flight guard until this write lands. Clearing it on a background
        // thread could let a same-key Request before dispatch start a duplicate shell request.
        await Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // A cancelled request or one for a different entry is released without UI effects.
                if (cts.IsCancellationRequested || !ReferenceEquals(Entry, entry) || image == null)
                {
                    return;
                }
                Source = image;
                _shownKey = key;
            }
            finally
            {
                // A newer request may have replaced _cts; only this request's own slot is cleared.
                if (ReferenceEquals(_cts, cts))
                {
                    _cts = null;
                }
                cts.Dispose();
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private static ImageSource Fallback(FileEntry entry)
    {
        try
        {
            // Files whose icon is per-file keep entry.Icon. For others a large shell icon is
            // tried, falling back to entry.Icon on null or on the caught IO, access or argument
            // errors.
            return entry.IsDirectory
                ? ShellIconService.GetIcon(
                    entry.FullPath,
                    true,
                    ShellIconService.IconSize.Large) ?? entry.Icon
                : ShellIconService.UsesPerFileIcon(entry.FullPath)
                    ? entry.Icon
                    : (ShellIconService.GetIcon(
                           entry.FullPath,
                           false,
                           ShellIconService.IconSize.Large) ?? entry.Icon);
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            return entry.Icon;
        }
    }

    private void Cancel(bool stopWatching)
    {
        // The field is cleared before Cancel so a reentrant Request never sees a cancelled source
        // as in flight. A disposed source just means the load already finished.
        var cts = _cts;
        _cts = null;
        if (cts != null)
        {
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        if (stopWatching)
        {
            Watch(null);
        }
    }

    private void Watch(FileEntry? entry)
    {
        // Same instance: nothing changes, so no handler is added twice.
        if (ReferenceEquals(_watched, entry))
        {
            return;
        }
        if (_watched != null)
        {
            _watched.PropertyChanged -= OnEntryPropertyChanged;
        }
        _watched = entry;
        if (_watched != null)
        {
            _watched.PropertyChanged += OnEntryPropertyChanged;
        }
    }

    private void OnEntryPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The entry's icon may arrive after the first paint. Only the icon tier, or an empty
        // image with no thumbnail key, takes the new icon; a shown thumbnail is kept.
        if (e.PropertyName != nameof(FileEntry.Icon) || sender is not FileEntry entry
            || !(_iconOnly || (_shownKey == null && Source == null)))
        {
            return;
        }
        Source = entry.Icon;
    }
}

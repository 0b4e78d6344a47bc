/*
 * Shows a preview of one file entry. Any change to Entry restarts a 120 ms debounce timer, and
 * only the last change in a burst reaches LoadAsync. LoadAsync clears the previous view, sorts the
 * path into a content kind, checks off the UI thread whether the file is cloud-only, then hands
 * off to the image, text, media, folder or shell-handler path. Each async path keeps the entry and
 * cancellation token it started with, and after its awaits it drops its result if the load was
 * cancelled (most paths also check that _loadedEntry is still that entry), so a stale load cannot
 * overwrite a newer one. Results go out through read-only dependency properties, and the template
 * parts are wired in OnApplyTemplate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using DorraTra.Core.Logging;
using DorraTra.UI.Interop;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>파일 미리 보기 본문. 외곽 패널은 호출 측이 맡고, 여기는 본문만 그린다.</summary>
public class FlowFilePreviewPane : Control, IDisposable
{
    /// <summary>
    /// Upper limit on bytes read for a text preview: 262,144. Longer files are shown cut off, and
    /// the info line states this limit.
    /// </summary>
    internal const int TextPreviewBytes = 256 * 1024;
    /// <summary>
    /// Number of leading bytes (4,096) that SniffText inspects to decide whether a file of unknown
    /// type is text. It is also the buffer size of that stream.
    /// </summary>
    private const int SniffBytes = 4 * 1024;

    /// <summary>
    /// Every ScheduleLoad stops and restarts this timer, so a quick run of Entry changes starts
    /// only one LoadAsync, after the last change.
    /// </summary>
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Polls the media position every 250 ms so the slider and time text follow playback. It is
    /// started only in TogglePlay and stopped on pause, on end and in ReleaseMedia.
    /// </summary>
    private readonly DispatcherTimer _mediaTimer;
    /// <summary>
    /// Source of the current load's token. ScheduleLoad and Release cancel it, and each LoadAsync
    /// replaces it with a new one.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Entry being loaded or shown. Async continuations compare it by reference with the entry they
    /// captured, and Release sets it to null, so no earlier result can pass that check. The Loaded
    /// handler reads null as "nothing shown yet".
    /// </summary>
    private FileEntry? _loadedEntry;

    // 템플릿 파트
    private MediaElement? _media;
    /// <summary>
    /// Template parts. Any of them may be missing from the template, and every use checks for null
    /// first.
    /// </summary>
    private ButtonBase? _playButton;
    private RangeBase? _position;
    private Decorator? _handlerSlot;
    /// <summary>
    /// Created on first need in TryShowHandlerAsync, placed in _handlerSlot, and then reused for
    /// every later entry until Dispose.
    /// </summary>
    private PreviewHandlerHost? _handlerHost;
    /// <summary>
    /// True while SyncMediaPosition writes the slider value. OnPositionChanged then treats the
    /// change as coming from code rather than as a user seek.
    /// </summary>
    private bool _updatingPosition;

    // 재생 식별 (Loaded가 비동기라 Source만으로는 도착을 알 수 없음)
    private string? _mediaPath;

    /// <summary>
    /// Every change calls ScheduleLoad. Setting null clears the pane at once; any other value waits
    /// for the debounce.
    /// </summary>
    public static readonly DependencyProperty EntryProperty = DependencyProperty.Register(
        nameof(Entry), typeof(FileEntry), typeof(FlowFilePreviewPane),
        new PropertyMetadata(null, (d, _) => ((FlowFilePreviewPane)d).ScheduleLoad()));

    /// <summary>
    /// Read only inside TryShowHandlerAsync. Changing it does not reload what is already shown.
    /// </summary>
    public static readonly DependencyProperty AllowShellHandlersProperty = DependencyProperty.Register(
        nameof(AllowShellHandlers), typeof(bool), typeof(FlowFilePreviewPane), new PropertyMetadata(true));

    /// <summary>
    /// A toggle rebuilds LineNumbersText from the stored text without reading the file again.
    /// </summary>
    public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
        nameof(ShowLineNumbers), typeof(bool), typeof(FlowFilePreviewPane),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((FlowFilePreviewPane)d).UpdateLineNumbers()));

    /// <summary>
    /// Pushes the new value to the media element if one exists. OnApplyTemplate copies the current
    /// value into a newly found element.
    /// </summary>
    public static readonly DependencyProperty IsMutedProperty = DependencyProperty.Register(
        nameof(IsMuted), typeof(bool), typeof(FlowFilePreviewPane),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) =>
            {
                if (((FlowFilePreviewPane)d)._media is not null)
                {
                    ((FlowFilePreviewPane)d)._media!.IsMuted = (bool)e.NewValue;
                }
            }));

    /// <summary>
    /// Current display state of the pane. Its key is private, so only this class can change it.
    /// </summary>
    private static readonly DependencyPropertyKey ContentKindPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ContentKind), typeof(FlowPreviewContentKind),
            typeof(FlowFilePreviewPane), new PropertyMetadata(FlowPreviewContentKind.Empty));
    public static readonly DependencyProperty ContentKindProperty = ContentKindPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey TitlePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Title), typeof(string),
            typeof(FlowFilePreviewPane), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TitleProperty = TitlePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey InfoTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(InfoText), typeof(string),
            typeof(FlowFilePreviewPane), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty InfoTextProperty = InfoTextPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey ImageSourcePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ImageSource), typeof(ImageSource),
            typeof(FlowFilePreviewPane), new PropertyMetadata());
    public static readonly DependencyProperty ImageSourceProperty = ImageSourcePropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey TextContentPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(TextContent), typeof(string),
            typeof(FlowFilePreviewPane), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TextContentProperty = TextContentPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey LineNumbersTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(LineNumbersText), typeof(string),
            typeof(FlowFilePreviewPane), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty LineNumbersTextProperty = LineNumbersTextPropertyKey.DependencyProperty;

    /// <summary>
    /// Follows the play/pause requests made through TogglePlay, not the element's own state.
    /// OnMediaEnded and ReleaseMedia set it back to false.
    /// </summary>
    private static readonly DependencyPropertyKey IsPlayingPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsPlaying), typeof(bool),
            typeof(FlowFilePreviewPane), new PropertyMetadata(false));
    public static readonly DependencyProperty IsPlayingProperty = IsPlayingPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey TimeTextPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(TimeText), typeof(string),
            typeof(FlowFilePreviewPane), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TimeTextProperty = TimeTextPropertyKey.DependencyProperty;

    /// <summary>
    /// Length of the opened media in seconds. It is 0 when nothing is open or the length is
    /// unknown.
    /// </summary>
    private static readonly DependencyPropertyKey MediaDurationPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(MediaDuration), typeof(double),
            typeof(FlowFilePreviewPane), new PropertyMetadata(0.0));
    public static readonly DependencyProperty MediaDurationProperty = MediaDurationPropertyKey.DependencyProperty;

    /// <summary>
    /// Set by LoadPosterAsync once a shell thumbnail arrives. Playing, seeking or releasing the
    /// media clears it.
    /// </summary>
    private static readonly DependencyPropertyKey ShowPosterPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ShowPoster), typeof(bool),
            typeof(FlowFilePreviewPane), new PropertyMetadata(false));
    public static readonly DependencyProperty ShowPosterProperty = ShowPosterPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey PosterImagePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(PosterImage), typeof(ImageSource),
            typeof(FlowFilePreviewPane), new PropertyMetadata());
    public static readonly DependencyProperty PosterImageProperty = PosterImagePropertyKey.DependencyProperty;

    // EXIF 방향 query 경로 (JPEG, TIFF)
    private static readonly string[] OrientationQueries = { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" };

    /// <summary>
    /// Points the default style key at this type, so the theme style for FlowFilePreviewPane
    /// supplies its template and parts.
    /// </summary>
    static FlowFilePreviewPane()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowFilePreviewPane),
            new FrameworkPropertyMetadata(typeof(FlowFilePreviewPane)));
    }

    public FlowFilePreviewPane()
    {
        // Background priority lets pending input and rendering run before the load starts.
        _debounce = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        // The timer is stopped first so one schedule triggers one load. The returned task is not
        // awaited; LoadAsync handles its own failures.
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            _ = LoadAsync();
        };

        _mediaTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _mediaTimer.Tick += (_, _) => SyncMediaPosition();

        // If Entry was set while the control was detached, LoadAsync returned early and
        // _loadedEntry stayed null. The same happens after Unloaded ran Release. This handler
        // schedules the load again once the control is back in the tree.
        Loaded += (_, _) =>
        {
            if (Entry is not null && _loadedEntry is null)
            {
                ScheduleLoad();
            }
        };
        // Leaving the tree drops media, handler and content. Entry is kept, so the Loaded handler
        // can restore the preview.
        Unloaded += (_, _) => Release();
    }

    public FileEntry? Entry
    {
        get => (FileEntry?)GetValue(EntryProperty);
        set => SetValue(EntryProperty, value);
    }

    public bool AllowShellHandlers
    {
        get => (bool)GetValue(AllowShellHandlersProperty);
        set => SetValue(AllowShellHandlersProperty, value);
    }

    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    public bool IsMuted
    {
        get => (bool)GetValue(IsMutedProperty);
        set => SetValue(IsMutedProperty, value);
    }

    public FlowPreviewContentKind ContentKind
    {
        get => (FlowPreviewContentKind)GetValue(ContentKindProperty);
        private set => SetValue(ContentKindPropertyKey, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        private set => SetValue(TitlePropertyKey, value);
    }

    public string InfoText
    {
        get => (string)GetValue(InfoTextProperty);
        private set => SetValue(InfoTextPropertyKey, value);
    }

    public ImageSource? ImageSource
    {
        get => (ImageSource?)GetValue(ImageSourceProperty);
        private set => SetValue(ImageSourcePropertyKey, value);
    }

    public string TextContent
    {
        get => (string)GetValue(TextContentProperty);
        private set => SetValue(TextContentPropertyKey, value);
    }

    public string LineNumbersText
    {
        get => (string)GetValue(LineNumbersTextProperty);
        private set => SetValue(LineNumbersTextPropertyKey, value);
    }

    public bool IsPlaying
    {
        get => (bool)GetValue(IsPlayingProperty);
        private set => SetValue(IsPlayingPropertyKey, value);
    }

    public string TimeText
    {
        get => (string)GetValue(TimeTextProperty);
        private set => SetValue(TimeTextPropertyKey, value);
    }

    public double MediaDuration
    {
        get => (double)GetValue(MediaDurationProperty);
        private set => SetValue(MediaDurationPropertyKey, value);
    }

    public bool ShowPoster
    {
        get => (bool)GetValue(ShowPosterProperty);
        private set => SetValue(ShowPosterPropertyKey, value);
    }

    public ImageSource? PosterImage
    {
        get => (ImageSource?)GetValue(PosterImageProperty);
        private set => SetValue(PosterImagePropertyKey, value);
    }

    /// <summary>
    /// The old part handlers are detached first, so a template applied again leaves no old element
    /// subscribed. Missing parts stay null: media then shows Unavailable, and the shell handler
    /// path is skipped.
    /// </summary>
    public override void OnApplyTemplate()
    {
        DetachParts();
        base.OnApplyTemplate();

        _media = GetTemplateChild("PART_Media") as MediaElement;
        _playButton = GetTemplateChild("PART_PlayButton") as ButtonBase;
        _position = GetTemplateChild("PART_Position") as RangeBase;
        _handlerSlot = GetTemplateChild("PART_HandlerSlot") as Decorator;

        if (_media is not null)
        {
            // Manual lets Play, Pause and Stop drive playback. Close on unload releases the media.
            // Scrubbing keeps frames visible while seeking during a pause.
            _media.LoadedBehavior = MediaState.Manual;
            _media.UnloadedBehavior = MediaState.Close;
            _media.ScrubbingEnabled = true;
            _media.IsMuted = IsMuted;
            _media.MediaOpened += OnMediaOpened;
            _media.MediaFailed += OnMediaFailed;
            _media.MediaEnded += OnMediaEnded;
        }

        if (_playButton is not null)
        {
            _playButton.Click += OnPlayClick;
        }

        if (_position is not null)
        {
            _position.ValueChanged += OnPositionChanged;
        }
    }

    /// <summary>
    /// Removes every handler that OnApplyTemplate adds, before the fields are overwritten.
    /// </summary>
    private void DetachParts()
    {
        if (_media is not null)
        {
            _media.MediaOpened -= OnMediaOpened;
            _media.MediaFailed -= OnMediaFailed;
            _media.MediaEnded -= OnMediaEnded;
        }

        if (_playButton is not null)
        {
            _playButton.Click -= OnPlayClick;
        }

        if (_position is not null)
        {
            _position.ValueChanged -= OnPositionChanged;
        }
    }

    // ----- 로딩 파이프라인 -----

    private void ScheduleLoad()
    {
        // Cancels the running load at once, not only after the debounce, so its pending
        // continuations throw away their results during the wait.
        _loadCts?.Cancel();
        _debounce.Stop();
        // A null entry is cleared right away, without waiting for the timer.
        if (Entry is null)
        {
            Release();
            ContentKind = FlowPreviewContentKind.Empty;
            return;
        }
        _debounce.Start();
    }

    /// <summary>파일 작업 전에 미리 보기를 비우고 셸 핸들러를 동기적으로 닫는다 (최대 2초 대기).</summary>
    public void ReleaseForFileOperation()
    {
        // Release only asks the handler to close. CloseAndWait then blocks the caller until the
        // handler has closed, for at most two seconds.
        Release();
        _handlerHost?.CloseAndWait(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// The host is taken out of the slot before it is disposed and the field is cleared, so a later
    /// TryShowHandlerAsync would build a new host.
    /// </summary>
    public void Dispose()
    {
        Release();
        if (_handlerSlot is not null)
        {
            _handlerSlot.Child = null;
        }
        _handlerHost?.Dispose();
        _handlerHost = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Timer and token are stopped first, so nothing scheduled or in flight can write into the
    /// state cleared below. Entry itself is left alone.
    /// </summary>
    public void Release()
    {
        _debounce.Stop();
        _loadCts?.Cancel();
        _loadCts = null;
        _loadedEntry = null;
        ReleaseMedia();
        _handlerHost?.Close();
        ImageSource = null;
        TextContent = string.Empty;
        _fullText = string.Empty;
        LineNumbersText = string.Empty;
        InfoText = string.Empty;
        Title = string.Empty;
        ContentKind = FlowPreviewContentKind.Empty;
    }

    /// <summary>
    /// Runs on the UI thread from the debounce tick. Release first removes everything left from the
    /// previous entry.
    /// </summary>
    private async Task LoadAsync()
    {
        // Entry is captured before any await. All later checks compare against this reference, not
        // against the live property.
        var entry = Entry;
        Release();
        // A control that is not loaded does nothing. The Loaded handler starts the load later.
        if (entry is null || !IsLoaded)
        {
            return;
        }

        // Set before the first await, so the reference checks in continuations already have
        // something to match.
        _loadedEntry = entry;
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        var ct = cts.Token;

        Title = entry.Name;
        // Sorting uses the path, the directory flag and the size.
        var kind = FilePreviewClassifier.Classify(entry.FullPath, entry.IsDirectory, entry.Size);

        if (kind == FlowPreviewContentKind.Unavailable)
        {
            ShowUnavailable(null);
            return;
        }

        try
        {
            // 클라우드 전용 여부 조사는 오프스레드에서 한다
            if (kind != FlowPreviewContentKind.Folder)
            {
                ContentKind = FlowPreviewContentKind.Loading;
                var path = entry.FullPath;
                // The cloud-only check runs on the thread pool. If the token is already cancelled,
                // Task.Run throws OperationCanceledException, which the empty catch below absorbs.
                // ConfigureAwait(true) resumes on the UI thread, where the dependency properties
                // are set.
                var cloudOnly = await Task.Run(() => FilePreviewClassifier.IsCloudOnlyPath(path), ct)
                    .ConfigureAwait(true);
                // A newer load or a Release may have happened during the await. In that case this
                // load leaves the view alone.
                if (ct.IsCancellationRequested || !ReferenceEquals(_loadedEntry, entry))
                {
                    return;
                }

                if (cloudOnly)
                {
                    // 클라우드 전용 파일은 읽기·핸들러가 내려받기를 유발하므로 시도하지 않는다
                    ShowUnavailable(Strings.Preview_CloudOnly);
                    return;
                }
            }

            // Folder shows nothing more. Video and audio start at once because MediaElement opens
            // asynchronously by itself. Any other kind, including ones the classifier cannot name,
            // goes to LoadOtherAsync.
            switch (kind)
            {
                case FlowPreviewContentKind.Folder:
                    ContentKind = FlowPreviewContentKind.Folder;
                    break;
                case FlowPreviewContentKind.Image:
                    await LoadImageAsync(entry, ct).ConfigureAwait(true);
                    break;
                case FlowPreviewContentKind.Video:
                case FlowPreviewContentKind.Audio:
                    LoadMedia(entry, kind);
                    break;
                case FlowPreviewContentKind.Text:
                    await LoadTextAsync(entry, ct).ConfigureAwait(true);
                    break;
                default:
                    await LoadOtherAsync(entry, ct).ConfigureAwait(true);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures the helpers do not catch end up here. They are logged with the path, and
            // the message is shown only if this load is still current.
            DiagLog.Warn("FlowFilePreviewPane",
                $"미리 보기 실패: {ex.GetType().Name}: {ex.Message} — {entry.FullPath}");
            if (!ct.IsCancellationRequested && ReferenceEquals(_loadedEntry, entry))
            {
                ShowUnavailable(ex.Message);
            }
        }
    }

    /// <summary>현재 항목을 다시 불러온다.</summary>
    public void Reload()
    {
        // Goes through the debounce like an Entry change. With no entry it does nothing, whereas
        // setting Entry to null would clear the pane.
        if (Entry is not null)
        {
            ScheduleLoad();
        }
    }

    // ----- 이미지 (EXIF 회전 반영) -----

    private int TargetDecodePixels()
    {
        // Largest side of the control in device pixels, clamped to 512–2048. Example: a 800×600
        // pane at 150 % scale gives 1200. A pane not yet laid out (0×0) gives 512. 2000 px at 125
        // % gives 2500, clamped to 2048.
        double scale = 1.0;
        try
        {
            // When GetDpi throws InvalidOperationException, the scale stays 1.0.
            scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        }
        catch (InvalidOperationException)
        {
            // DPI를 얻지 못하면 1.0 배율로 둔다
        }

        return (int)Math.Clamp(Math.Max(ActualWidth, ActualHeight) * scale, 512, 2048);
    }

    /// <summary>
    /// The decode size is computed here on the UI thread, because ActualWidth and the DPI belong to
    /// the control; only the path and the number go to the thread pool.
    /// </summary>
    private async Task LoadImageAsync(FileEntry entry, CancellationToken ct)
    {
        ContentKind = FlowPreviewContentKind.Loading;
        var maxPixels = TargetDecodePixels();
        var path = entry.FullPath;

        try
        {
            // DecodeImage freezes what it returns, so the bitmap made on a pool thread can be
            // assigned on the UI thread.
            var (bitmap, width, height) = await Task.Run(() => DecodeImage(path, maxPixels), ct)
                .ConfigureAwait(true);
            if (ct.IsCancellationRequested || !ReferenceEquals(_loadedEntry, entry))
            {
                return;
            }

            ImageSource = bitmap;
            // The width and height shown are the full pixel size after rotation, not the smaller
            // decoded size.
            InfoText = CachedFormat.Format(Strings.Preview_ImageInfoFormat,
                new object[] { width, height, FlowDialogHelpers.FormatBytes(entry.Size) });
            ContentKind = FlowPreviewContentKind.Image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or NotSupportedException or ArgumentException
                                        or InvalidOperationException or FileFormatException
                                        or OutOfMemoryException or COMException)
        {
            // 디코드 실패(손상·형식 불명)는 핸들러로 넘긴다. 핸들러도 없으면 설명
            DiagLog.Warn("FlowFilePreviewPane",
                $"이미지 읽기 실패: {ex.GetType().Name}: {ex.Message} — {path}");
            // A cancelled load must not open a handler or show a message.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            // Corrupt or unknown image data gets a second chance through a shell handler, with the
            // decode error kept as the reason to show if none exists.
            await ShowHandlerOrUnavailableAsync(entry, ex.Message, ct).ConfigureAwait(true);
        }
    }

    /// <summary>오프스레드에서 호출한다. 긴 변만 maxPixels 이하로 줄여 디코드해 원본 비율을 유지하고,
    /// EXIF 회전은 픽셀에 반영한다. 돌려주는 크기는 회전을 반영한 원본 픽셀 크기다.</summary>
    internal static (BitmapSource Bitmap, int PixelWidth, int PixelHeight) DecodeImage(string path, int maxPixels)
    {
        // read/write/delete 공유: 다른 프로그램의 저장·이름 바꾸기를 막지 않는다.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024);

        // 원본 픽셀 크기와 EXIF는 메타데이터만 먼저 읽어 확보한다 (전체 해상도 디코드 비용을 안 치른다)
        var measure = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.None);
        // Only the first frame is measured. With DelayCreation, its size and metadata are read
        // without decoding the pixels.
        var frame = measure.Frames[0];
        int pixelWidth = frame.PixelWidth;
        int pixelHeight = frame.PixelHeight;
        int orientation = ReadExifOrientation(frame);

        // The measuring decoder has moved through the stream, so it is rewound. CacheOption OnLoad
        // decodes everything during EndInit, so the using block can close the stream when the
        // method returns.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Only the longer side gets a decode size; WPF scales the other side to keep the ratio.
        // Example: 4000×3000 with maxPixels 2048 decodes at 2048×1536; 3000×4000 sets
        // DecodePixelHeight 2048. An 800×600 image stays 800 wide because of Math.Min, so small
        // images are never enlarged.
        if (pixelWidth >= pixelHeight)
        {
            image.DecodePixelWidth = Math.Min(pixelWidth, maxPixels);
        }
        else
        {
            image.DecodePixelHeight = Math.Min(pixelHeight, maxPixels);
        }

        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the bitmap usable from the UI thread even though it was built on a pool
        // thread.
        image.Freeze();

        var transform = OrientationTransform(orientation);
        if (transform is null)
        {
            return (image, pixelWidth, pixelHeight);
        }

        var rotated = new TransformedBitmap(image, transform);
        rotated.Freeze();
        // Orientations 5–8 include a quarter turn, so width and height swap. Example: a 4000×3000
        // frame with orientation 6 reports 3000×4000.
        bool swap = orientation >= 5 && orientation <= 8;
        return (rotated, swap ? pixelHeight : pixelWidth, swap ? pixelWidth : pixelHeight);
    }

    /// <summary>EXIF 방향값(1..8)을 읽는다. 두 query 경로를 차례로 보고, 코덱마다 값형이 달라
    /// ushort/short/uint/int를 받는다. 범위 밖 값이면 다음 경로로 넘어가고, 끝내 없으면 1.</summary>
    internal static int ReadExifOrientation(BitmapFrame frame)
    {
        try
        {
            // Without readable metadata the image is treated as orientation 1, meaning no
            // correction.
            var metadata = frame.Metadata as BitmapMetadata;
            if (metadata is null)
            {
                return 1;
            }

            foreach (var query in OrientationQueries)
            {
                object? value;
                try
                {
                    // An error on one query path only skips that path. The other path is still
                    // tried.
                    value = metadata.ContainsQuery(query) ? metadata.GetQuery(query) : null;
                }
                catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException
                                                or ArgumentException or COMException)
                {
                    continue;
                }

                // The uint value is capped at 9 before the cast, so a huge value such as
                // 4294967295 cannot wrap into a negative int. It becomes 9 and is rejected by the
                // range check below.
                int orientation = value switch
                {
                    ushort u => u,
                    short s => s,
                    uint ui => (int)Math.Min(ui, 9u),
                    int i => i,
                    _ => 0
                };
                // Out-of-range values, including the 0 from a missing tag or unknown type, fall
                // through to the next query path. The result is always in 1..8.
                if (orientation >= 1 && orientation <= 8)
                {
                    return orientation;
                }
            }
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException
                                        or COMException)
        {
            // EXIF 판독 실패는 보정 생략으로 본다
        }

        // Reached when neither path gave a value in 1..8, or when reading the metadata threw.
        return 1;
    }

    /// <summary>EXIF 방향값에 대응하는 고정된 Transform. 1 또는 범위 밖이면 null</summary>
    internal static Transform? OrientationTransform(int orientation)
    {
        // 2 mirrors left to right, 3 turns 180°, 4 flips top to bottom, 6 turns 90° clockwise and
        // 8 turns 270°. For 5 and 7, the group applies the 90° turn first and then the mirror
        // (horizontal for 5, vertical for 7).
        Transform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(1, -1) } },
            8 => new RotateTransform(270),
            _ => null
        };
        // Frozen so that the TransformedBitmap built from it on a pool thread can itself be frozen
        // and passed to the UI thread.
        transform?.Freeze();
        return transform;
    }

    // ----- 텍스트 -----

    private async Task LoadTextAsync(FileEntry entry, CancellationToken ct)
    {
        // Only I/O, access, argument and unsupported-format errors are handled here. Other
        // exceptions go up to the general catch in LoadAsync.
        ContentKind = FlowPreviewContentKind.Loading;
        var path = entry.FullPath;
        try
        {
            var (text, encoding, truncated) = await Task.Run(() => ReadTextHead(path, TextPreviewBytes), ct)
                .ConfigureAwait(true);
            if (ct.IsCancellationRequested || !ReferenceEquals(_loadedEntry, entry))
            {
                return;
            }

            ShowText(text, encoding, truncated);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                        or NotSupportedException)
        {
            if (!ct.IsCancellationRequested)
            {
                ShowUnavailable(ex.Message);
            }
        }
    }

    /// <summary>앞쪽 maxBytes만 읽는다. read/write/delete 공유로 쓰는 중인 로그도 읽히게 한다.
    /// 파일 끝까지 읽지 못했으면 Truncated</summary>
    internal static (string Text, string EncodingName, bool Truncated) ReadTextHead(string path, int maxBytes)
    {
        // Shared read, write and delete access lets files that other programs are writing or
        // renaming still be read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024);
        // The length is read once at the start. Example: a 1 MB file reads 262,144 bytes and is
        // marked truncated; a 100-byte file reads all 100.
        long length = stream.Length;
        int toRead = (int)Math.Min(length, maxBytes);
        var buffer = new byte[toRead];
        int total = 0;
        // Read may return fewer bytes than asked, so the loop keeps going. A zero return, as from
        // a file that shrank, stops it early.
        while (total < toRead)
        {
            int n = stream.Read(buffer, total, toRead - total);
            if (n <= 0)
            {
                break;
            }

            total += n;
        }

        // Truncated compares the starting length with the bytes actually read. A file that shrank
        // during the read also counts as truncated. The decoder gets the real byte count, not the
        // buffer length.
        bool truncated = length > total;
        var decoded = PreviewTextDecoder.Decode(buffer, total, truncated);
        return (decoded.Text, decoded.EncodingName, truncated);
    }

    /// <summary>
    /// The text is kept in _fullText so that line numbers can be rebuilt when ShowLineNumbers
    /// changes later.
    /// </summary>
    private void ShowText(string text, string encoding, bool truncated)
    {
        _fullText = text;
        TextContent = text;
        var lines = PreviewTextDecoder.CountLines(text);

        string info = CachedFormat.Format(Strings.Preview_TextInfoFormat, new object[] { encoding, lines });
        if (truncated)
        {
            info += " · " + CachedFormat.Format(Strings.Preview_TextTruncatedFormat,
                new object[] { FlowDialogHelpers.FormatBytes(TextPreviewBytes) });
        }

        InfoText = info;
        // Line numbers are built before ContentKind changes, so the Text view shows them together
        // with the text.
        UpdateLineNumbers();
        ContentKind = FlowPreviewContentKind.Text;
    }

    /// <summary>
    /// Text behind the current preview. Release resets it, and UpdateLineNumbers reads it.
    /// </summary>
    private string _fullText = string.Empty;

    /// <summary>
    /// Builds one number per line, joined with '\n' and written with invariant digits. Example: a
    /// three-line text gives "1\n2\n3". If the option is off or there is no text, it gives an empty
    /// string.
    /// </summary>
    private void UpdateLineNumbers()
    {
        if (!ShowLineNumbers || string.IsNullOrEmpty(_fullText))
        {
            LineNumbersText = string.Empty;
            return;
        }

        var lines = PreviewTextDecoder.CountLines(_fullText);
        // Starting capacity guesses about six characters per number; the builder grows if needed.
        var sb = new StringBuilder(lines * 6);
        for (int i = 1; i <= lines; i++)
        {
            if (i > 1)
            {
                sb.Append('\n');
            }

            sb.Append(i.ToString(CultureInfo.InvariantCulture));
        }

        LineNumbersText = sb.ToString();
    }

    // ----- 기타 -----

    private async Task LoadOtherAsync(FileEntry entry, CancellationToken ct)
    {
        // 핸들러를 먼저 시도하고, 없으면 앞부분으로 텍스트인지 판별한 뒤에야 설명
        if (await TryShowHandlerAsync(entry, ct).ConfigureAwait(true))
        {
            // A true result also means the load was cancelled while the handler opened. Nothing
            // more is shown in that case.
            return;
        }

        if (ct.IsCancellationRequested)
        {
            return;
        }

        var path = entry.FullPath;
        bool looksLikeText;
        try
        {
            // Runs the file read on the thread pool and returns to the UI thread for the checks
            // below.
            looksLikeText = await Task.Run(() => SniffText(path), ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                        or NotSupportedException)
        {
            if (!ct.IsCancellationRequested)
            {
                ShowUnavailable(ex.Message);
            }
            return;
        }

        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Unknown types that look like text are read again in full through the normal text path,
        // up to TextPreviewBytes.
        if (looksLikeText)
        {
            await LoadTextAsync(entry, ct).ConfigureAwait(true);
        }
        else
        {
            ShowUnavailable(null);
        }
    }

    /// <summary>파일 앞 4 KB만 본다</summary>
    private static bool SniffText(string path)
    {
        // The buffer fits the file: a 100-byte file gets a 100-byte span, an empty file a
        // zero-length one. The span is cut to the bytes actually read before it is checked.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, SniffBytes);
        Span<byte> buffer = stackalloc byte[(int)Math.Min(SniffBytes, stream.Length)];
        int n = stream.Read(buffer);
        return FilePreviewClassifier.LooksLikeText(buffer[..n]);
    }

    /// <summary>
    /// Shared fallback for an image that could not be decoded and for media that failed to play:
    /// try a handler first, and show the reason only if none opened.
    /// </summary>
    private async Task ShowHandlerOrUnavailableAsync(FileEntry entry, string? reason, CancellationToken ct)
    {
        if (await TryShowHandlerAsync(entry, ct).ConfigureAwait(true))
        {
            return;
        }

        if (!ct.IsCancellationRequested)
        {
            ShowUnavailable(reason);
        }
    }

    /// <summary>이 확장자를 받는 셸 미리 보기 핸들러를 찾아 띄운다. 띄웠거나 로드가 취소됐으면 true,
    /// 핸들러가 없거나 열지 못하면 false — 호출자가 설명 문구를 정한다</summary>
    private async Task<bool> TryShowHandlerAsync(FileEntry entry, CancellationToken ct)
    {
        // Returns false when handlers are turned off or the template has no slot for them.
        if (!AllowShellHandlers || _handlerSlot is null)
        {
            return false;
        }

        string ext;
        try
        {
            // An ArgumentException from the extension lookup is treated as "no handler".
            ext = Path.GetExtension(entry.FullPath);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // No registered handler for the extension means false, and the caller decides what to
        // show.
        var clsid = PreviewHandlerHost.FindHandler(ext);
        if (clsid is not { } id)
        {
            return false;
        }

        if (_handlerHost is null)
        {
            _handlerHost = new PreviewHandlerHost();
            _handlerSlot.Child = _handlerHost;
        }
        // The theme colours are passed only when both resources are solid brushes; otherwise
        // SetColors is skipped.
        if (TryFindResource("SurfaceBackgroundBrush") is SolidColorBrush artwork
            && TryFindResource("TextPrimaryBrush") is SolidColorBrush text)
        {
            _handlerHost.SetColors(artwork.Color, text.Color);
        }
        // The state switches to Shell and a layout pass runs at once, before the asynchronous open
        // starts.
        ContentKind = FlowPreviewContentKind.Shell;
        UpdateLayout();

        bool opened = await _handlerHost.OpenAsync(entry.FullPath, id, ct).ConfigureAwait(true);
        // A load that went stale while opening closes the handler it just opened and returns true,
        // so the caller does not show Unavailable over a newer load.
        if (ct.IsCancellationRequested || !ReferenceEquals(_loadedEntry, entry))
        {
            _handlerHost.Close();
            // 취소된 로드는 뷰 정리가 끝나 있으므로 자리 표시자를 띄우지 않는다
            return true;
        }

        // A handler that failed to open is closed and the pane goes back to Loading. False then
        // lets the caller show the reason.
        if (!opened)
        {
            _handlerHost.Close();
            ContentKind = FlowPreviewContentKind.Loading;
        }

        return opened;
    }

    /// <summary>
    /// A null or blank reason clears the info text, so Unavailable appears without an explanation.
    /// </summary>
    private void ShowUnavailable(string? reason)
    {
        InfoText = string.IsNullOrWhiteSpace(reason) ? string.Empty : reason!;
        ContentKind = FlowPreviewContentKind.Unavailable;
    }

    // ----- 미디어 -----

    private void LoadMedia(FileEntry entry, FlowPreviewContentKind kind)
    {
        // Without a media element in the template, media cannot be played at all.
        if (_media is null)
        {
            ShowUnavailable(null);
            return;
        }

        ContentKind = FlowPreviewContentKind.Loading;
        // The requested kind is kept so that OnMediaOpened can decide between video and audio.
        // Setting _mediaPath marks that a source is in use.
        _mediaKind = kind;
        _mediaPath = entry.FullPath;
        // Cleared so that a poster arriving for this entry may still be shown.
        _posterDismissed = false;

        if (kind == FlowPreviewContentKind.Video)
        {
            // 셸 대표 프레임을 포스터로 겹친다 — 재생 시작 전까지 검은 화면 대신 보이게
            _ = LoadPosterAsync(entry, _loadCts?.Token ?? CancellationToken.None);
        }

        try
        {
            // A path that cannot form an absolute URI throws here and is shown as Unavailable.
            _media.Source = new Uri(entry.FullPath, UriKind.Absolute);
            // Loaded behavior = Manual — 첫 프레임을 위해 Pause로 연다
            _media.Pause();
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException or ArgumentException)
        {
            ShowUnavailable(ex.Message);
        }
    }

    /// <summary>
    /// Kind asked for by LoadMedia. It is used only once the media has opened.
    /// </summary>
    private FlowPreviewContentKind _mediaKind;
    /// <summary>
    /// Set on play, seek and release. A poster that arrives afterwards is discarded.
    /// </summary>
    private bool _posterDismissed;

    /// <summary>셸 대표 프레임을 포스터 이미지로 깐다. 표시 픽셀의 절반을 256..1024로 제한해 요청한다.</summary>
    private async Task LoadPosterAsync(FileEntry entry, CancellationToken ct)
    {
        // Asks for half the display size, clamped to 256–1024. Example: 1200 gives 600, 512 gives
        // 256, 2048 gives 1024. The entry's modification time in ticks is passed as the content
        // tag.
        var pixels = TargetDecodePixels();
        const int posterMaxPixels = 1024;
        long contentTag = entry.LastModified.Ticks;
        try
        {
            var bitmap = await ShellThumbnailService.GetThumbnailAsync(entry.FullPath, false,
                    Math.Clamp(pixels / 2, 256, posterMaxPixels), contentTag, ct)
                .ConfigureAwait(true);
            // 그사이 다른 항목으로 바뀌었거나 재생·탐색으로 포스터를 치웠으면 버린다
            if (ct.IsCancellationRequested || !ReferenceEquals(_loadedEntry, entry) || bitmap is null || _posterDismissed)
            {
                return;
            }

            // The poster is shown only while the entry is current and nobody has played or seeked
            // yet.
            PosterImage = bitmap;
            ShowPoster = true;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Hides the poster and marks it dismissed, so a poster still loading is not shown later.
    /// </summary>
    private void HidePoster()
    {
        ShowPoster = false;
        _posterDismissed = true;
    }

    /// <summary>
    /// A null _mediaPath means the media was released after the open started, so this late event is
    /// ignored.
    /// </summary>
    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        if (_media is null || _mediaPath is null)
        {
            return;
        }

        // Media without a known length reports 0 seconds.
        var duration = _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan : TimeSpan.Zero;
        MediaDuration = duration.TotalSeconds;
        // Moves back to the start so that position, slider and time text begin at 0.
        _media.Position = TimeSpan.Zero;

        string info = _media.HasVideo
            ? CachedFormat.Format(Strings.Preview_VideoInfoFormat,
                new object[] { _media.NaturalVideoWidth, _media.NaturalVideoHeight, FormatTime(duration) })
            : FormatTime(duration);
        InfoText = info;
        // If there is a video stream, the kind is Video. A file requested as video but without a
        // video stream becomes Audio. Otherwise the requested kind is kept.
        ContentKind = _media.HasVideo ? FlowPreviewContentKind.Video
            : _mediaKind == FlowPreviewContentKind.Video ? FlowPreviewContentKind.Audio : _mediaKind;
        // Shows the starting time, for example "0:00 / 3:25", before playback begins.
        SyncMediaPosition();
    }

    private void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // 재생이 실패하면 핸들러를 시도하고, 없으면 설명
        var entry = _loadedEntry;
        // The reason text is built before ReleaseMedia resets the media state.
        string reason = CachedFormat.Format(Strings.Preview_MediaFailedFormat,
            new object[] { e.ErrorException?.Message ?? string.Empty });
        DiagLog.Warn("FlowFilePreviewPane", "재생 실패: " + e.ErrorException?.Message + " — " + _mediaPath);
        // Clearing _mediaPath here makes play, seek and open events for the failed source do
        // nothing.
        ReleaseMedia();
        if (entry is null)
        {
            return;
        }
        // The current load's token is used, so a new Entry cancels the handler fallback.
        var ct = _loadCts?.Token ?? CancellationToken.None;
        _ = ShowHandlerOrUnavailableAsync(entry, reason, ct);
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        if (_media is null)
        {
            return;
        }
        // At the end the media is paused and moved back to the start, ready to play again with one
        // click.
        _media.Pause();
        _media.Position = TimeSpan.Zero;
        IsPlaying = false;
        _mediaTimer.Stop();
        SyncMediaPosition();
    }

    private void OnPlayClick(object sender, RoutedEventArgs e) => TogglePlay();

    /// <summary>재생과 일시 정지를 전환한다</summary>
    public void TogglePlay()
    {
        // Does nothing until LoadMedia has set a source.
        if (_media is null || _mediaPath is null)
        {
            return;
        }

        // The poster goes away for good once playback is touched, even when pausing.
        HidePoster();
        if (IsPlaying)
        {
            _media.Pause();
            IsPlaying = false;
            _mediaTimer.Stop();
        }
        else
        {
            _media.Play();
            IsPlaying = true;
            _mediaTimer.Start();
        }
        SyncMediaPosition();
    }

    private void OnPositionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes that SyncMediaPosition makes and any change while no source is set, so
        // only user seeks move the media.
        if (_updatingPosition || _media is null || _mediaPath is null)
        {
            return;
        }

        HidePoster();
        _media.Position = TimeSpan.FromSeconds(e.NewValue);
        // The time text takes the slider value directly, without waiting for the next timer tick.
        UpdateTimeText(TimeSpan.FromSeconds(e.NewValue));
    }

    /// <summary>재생 위치를 슬라이더와 시간 문자열에 반영한다</summary>
    private void SyncMediaPosition()
    {
        if (_media is null)
        {
            return;
        }

        var position = _media.Position;
        // The guard is reset in finally, so an exception from a ValueChanged handler cannot leave
        // seeking blocked.
        _updatingPosition = true;
        try
        {
            if (_position is not null)
            {
                // The value is capped at the slider's Maximum, because the media position can go
                // past it.
                _position.Value = Math.Min(position.TotalSeconds, _position.Maximum);
            }
        }
        finally
        {
            _updatingPosition = false;
        }

        UpdateTimeText(position);
    }

    private void UpdateTimeText(TimeSpan position)
    {
        // Example: 75 s into a 3,725 s file gives "1:15 / 1:02:05".
        TimeText = $"{FormatTime(position)} / {FormatTime(TimeSpan.FromSeconds(MediaDuration))}";
    }

    /// <summary>
    /// Hours appear only from one hour up. Example: 3,725 s gives "1:02:05", 75 s gives "1:15".
    /// </summary>
    internal static string FormatTime(TimeSpan t) => t.TotalHours >= 1
        ? t.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
        : t.ToString(@"m\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The playback properties are reset even when there is no media element, so bound controls
    /// always clear.
    /// </summary>
    private void ReleaseMedia()
    {
        _mediaTimer.Stop();
        IsPlaying = false;
        MediaDuration = 0;
        TimeText = string.Empty;
        _mediaPath = null;
        ShowPoster = false;
        // Marked dismissed so a poster request still running finds the flag set and drops its
        // result.
        _posterDismissed = true;
        PosterImage = null;
        if (_media is null)
        {
            return;
        }

        try
        {
            // Stop and Close release the opened media, and clearing Source means no reload
            // happens. A failure here is only logged, so Release can still finish.
            _media.Stop();
            _media.Close();
            _media.Source = null;
        }
        catch (InvalidOperationException ex)
        {
            DiagLog.Warn("FlowFilePreviewPane", "재생기 닫기 실패: " + ex.Message);
        }
    }
}

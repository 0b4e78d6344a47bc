/*
 * Previews a byte buffer or a file on disk inside a templated WPF control, and picks text, image
 * or hex rendering from the file name's extension. PreviewFileAsync reads the file off the UI
 * thread and hands the bytes to PreviewCoreAsync, which PreviewAsync also calls. That method
 * rejects empty or oversized input, decodes text or renders hex on the thread pool, and then a
 * Show method fills a template part and sets Kind. A shared counter, _previewToken, is bumped by
 * every preview call and by Clear, and a result is dropped unless its captured value is still the
 * latest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DorraTra.Core.Logging;
using DorraTra.Core.Text;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

public class FlowFilePreview : Control
{
    /// <summary>
    /// Template part names looked up in OnApplyTemplate; a template that lacks a part, or supplies
    /// it as another element type, leaves the matching field null and that kind of preview simply
    /// renders nothing.
    /// </summary>
    private const string PartTextView = "PART_TextView";
    private const string PartImageView = "PART_ImageView";
    private const string PartHexView = "PART_HexView";

    /// <summary>
    /// Matched against Path.GetExtension, which keeps the leading dot, with case ignored, so
    /// "Report.JSON" counts as text; a name with no extension yields "" and falls through to the
    /// hex view.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new( StringComparer.OrdinalIgnoreCase )
    {
        ".txt", ".log", ".csv", ".json", ".xml", ".html", ".htm", ".css", ".js", ".cs", ".py",
        ".java", ".cpp", ".c", ".h", ".md", ".yaml", ".yml", ".ini", ".cfg", ".conf", ".bat",
        ".sh", ".ps1", ".sql", ".gitignore",
    };

    /// <summary>
    /// Image extensions are exempt from the MaxPreviewBytes check in PreviewCoreAsync, so a large
    /// picture is still decoded.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new( StringComparer.OrdinalIgnoreCase )
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".ico", ".webp",
    };

    // Cancels stale preview tasks: each preview request increments this so any in-flight
    // task whose captured token no longer matches the current value short-circuits.
    private long _previewToken;

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof( CornerRadius ),
            typeof( CornerRadius ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( new CornerRadius( 0 ) ) );

    public static readonly DependencyProperty ShowHeaderProperty =
        DependencyProperty.Register(
            nameof( ShowHeader ),
            typeof( bool ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( true ) );

    public static readonly DependencyProperty FileNameProperty =
        DependencyProperty.Register(
            nameof( FileName ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( string.Empty ) );

    /// <summary>
    /// The default 2_097_152 is 2 × 1024 × 1024 bytes.
    /// </summary>
    public static readonly DependencyProperty MaxPreviewBytesProperty =
        DependencyProperty.Register(
            nameof( MaxPreviewBytes ),
            typeof( int ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( 2_097_152 ) );

    public static readonly DependencyProperty HexMaxBytesProperty =
        DependencyProperty.Register(
            nameof( HexMaxBytes ),
            typeof( int ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( 8192 ) );

    /// <summary>
    /// Kind is read-only to outside code: only the private key can set it, and the key is used only
    /// through the private Kind setter in this class.
    /// </summary>
    private static readonly DependencyPropertyKey KindPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof( Kind ),
            typeof( FlowFilePreviewKind ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( FlowFilePreviewKind.Empty ) );

    public static readonly DependencyProperty KindProperty = KindPropertyKey.DependencyProperty;

    public static readonly DependencyProperty StatusMessageProperty =
        DependencyProperty.Register(
            nameof( StatusMessage ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( string.Empty ) );

    /// <summary>
    /// These message defaults come from the resource strings, so a host can override any single
    /// message on one instance while the rest keep the resource text.
    /// </summary>
    public static readonly DependencyProperty EmptyFileMessageProperty =
        DependencyProperty.Register(
            nameof( EmptyFileMessage ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( DorraTra.UI.Resources.Strings.EmptyFile ) );

    /// <summary>
    /// Used as a composite format in PreviewCoreAsync with one argument, the size already turned
    /// into text by FormatBytes.
    /// </summary>
    public static readonly DependencyProperty TooLargeMessageFormatProperty =
        DependencyProperty.Register(
            nameof( TooLargeMessageFormat ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( DorraTra.UI.Resources.Strings.FilePreview_TooLarge ) );

    public static readonly DependencyProperty ReadFailedPrefixProperty =
        DependencyProperty.Register(
            nameof( ReadFailedPrefix ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( DorraTra.UI.Resources.Strings.ReadFailed ) );

    public static readonly DependencyProperty AccessDeniedPrefixProperty =
        DependencyProperty.Register(
            nameof( AccessDeniedPrefix ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( DorraTra.UI.Resources.Strings.AccessDenied ) );

    public static readonly DependencyProperty EmptyStateMessageProperty =
        DependencyProperty.Register(
            nameof( EmptyStateMessage ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( DorraTra.UI.Resources.Strings.PickAFile ) );

    public static readonly DependencyProperty UnsupportedHeaderProperty =
        DependencyProperty.Register(
            nameof( UnsupportedHeader ),
            typeof( string ),
            typeof( FlowFilePreview ),
            new PropertyMetadata( DorraTra.UI.Resources.Strings.PreviewUnavailable ) );

    private TextBox? _textView;
    private Image? _imageView;
    private TextBox? _hexView;

    /// <summary>
    /// Runs once, before the first instance exists: it points the control at its default style so
    /// the theme template applies, and runs the encoding detector's setup ahead of any DecodeText
    /// call.
    /// </summary>
    static FlowFilePreview()
    {
        DefaultStyleKeyProperty.OverrideMetadata( typeof( FlowFilePreview ), new FrameworkPropertyMetadata( typeof( FlowFilePreview ) ) );
        TextEncodingDetector.EnsureCodePagesRegistered();
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue( CornerRadiusProperty );
        set => SetValue( CornerRadiusProperty, value );
    }

    public bool ShowHeader
    {
        get => (bool)GetValue( ShowHeaderProperty );
        set => SetValue( ShowHeaderProperty, value );
    }

    public string FileName
    {
        get => (string)GetValue( FileNameProperty );
        private set => SetValue( FileNameProperty, value );
    }

    /// <summary>Maximum file size (in bytes) that will be previewed. Non-image files larger than this are rejected.
    /// Default is 2 MB.</summary>
    public int MaxPreviewBytes
    {
        get => (int)GetValue( MaxPreviewBytesProperty );
        set => SetValue( MaxPreviewBytesProperty, value );
    }

    /// <summary>Number of bytes shown by the binary Hex View fallback. Default is 8 KB.</summary>
    public int HexMaxBytes
    {
        get => (int)GetValue( HexMaxBytesProperty );
        set => SetValue( HexMaxBytesProperty, value );
    }

    /// <summary>Active rendering mode (Empty / Text / Image / Hex / Unsupported).</summary>
    public FlowFilePreviewKind Kind
    {
        get => (FlowFilePreviewKind)GetValue( KindProperty );
        private set => SetValue( KindPropertyKey, value );
    }

    /// <summary>Footer message (e.g. "Total N bytes", more-bytes hint). Empty when there's nothing to say.</summary>
    public string StatusMessage
    {
        get => (string)GetValue( StatusMessageProperty );
        private set => SetValue( StatusMessageProperty, value );
    }

    public string EmptyFileMessage
    {
        get => (string)GetValue( EmptyFileMessageProperty );
        set => SetValue( EmptyFileMessageProperty, value );
    }

    public string TooLargeMessageFormat
    {
        get => (string)GetValue( TooLargeMessageFormatProperty );
        set => SetValue( TooLargeMessageFormatProperty, value );
    }

    public string ReadFailedPrefix
    {
        get => (string)GetValue( ReadFailedPrefixProperty );
        set => SetValue( ReadFailedPrefixProperty, value );
    }

    public string AccessDeniedPrefix
    {
        get => (string)GetValue( AccessDeniedPrefixProperty );
        set => SetValue( AccessDeniedPrefixProperty, value );
    }

    public string EmptyStateMessage
    {
        get => (string)GetValue( EmptyStateMessageProperty );
        set => SetValue( EmptyStateMessageProperty, value );
    }

    public string UnsupportedHeader
    {
        get => (string)GetValue( UnsupportedHeaderProperty );
        set => SetValue( UnsupportedHeaderProperty, value );
    }

    /// <summary>
    /// Part fields are refreshed every time a template is applied; the as casts turn a missing or
    /// mistyped part into null, and each method that writes to a view checks for that.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _textView = GetTemplateChild( PartTextView ) as TextBox;
        _imageView = GetTemplateChild( PartImageView ) as Image;
        _hexView = GetTemplateChild( PartHexView ) as TextBox;
    }

    /// <summary>
    /// Bumping the token before resetting state makes any preview still waiting on a decode or a
    /// disk read see itself as stale and return without writing over the cleared control.
    /// </summary>
    public void Clear()
    {
        Interlocked.Increment( ref _previewToken );
        FileName = string.Empty;
        StatusMessage = string.Empty;
        Kind = FlowFilePreviewKind.Empty;
        if ( _textView is not null )
        {
            _textView.Text = string.Empty;
        }
        if ( _hexView is not null )
        {
            _hexView.Text = string.Empty;
        }
        if ( _imageView is not null )
        {
            _imageView.Source = null;
        }
    }

    /// <summary>
    /// Loads and renders a file preview from an in-memory byte buffer.
    /// </summary>
    /// <param name="data">File contents.</param>
    /// <param name="fileName">File name used for extension detection and the placeholder display.</param>
    /// <param name="ct">Cancellation token observed during async encoding decode and hex render.</param>
    public Task PreviewAsync( byte[] data, string fileName, CancellationToken ct = default )
    {
        // Increment returns the new value, which becomes this call's identity: call A takes 1, a
        // later call B takes 2, and when A's decode finishes IsCurrent(1) is false, so A leaves
        // B's output alone.
        var token = Interlocked.Increment( ref _previewToken );
        return PreviewCoreAsync( data, fileName, token, ct );
    }

    /// <summary>
    /// Shared body for both public entry points; token is the value the caller already claimed, so
    /// PreviewFileAsync keeps the token it took before its disk read.
    /// </summary>
    private async Task PreviewCoreAsync( byte[] data, string fileName, long token, CancellationToken ct )
    {
        // Name and state are reset at once, before any token check, so the header updates
        // immediately while content is still loading.
        FileName = fileName;
        Kind = FlowFilePreviewKind.Empty;
        StatusMessage = string.Empty;

        // An empty buffer shows EmptyFileMessage instead of a blank text box or a hex dump with no
        // rows.
        if ( data.Length == 0 )
        {
            if ( IsCurrent( token ) )
            {
                ShowUnsupported( EmptyFileMessage );
            }
            return;
        }

        var extension = Path.GetExtension( fileName );
        var isImage = ImageExtensions.Contains( extension );
        var isText = TextExtensions.Contains( extension );

        // The size limit applies to text and hex only. With the default 2_097_152, a
        // 3,000,000-byte .log is refused with its formatted size, while a 3,000,000-byte .png goes
        // on to ShowImage.
        if ( !isImage && data.Length > MaxPreviewBytes )
        {
            if ( IsCurrent( token ) )
            {
                ShowUnsupported( string.Format( CultureInfo.CurrentCulture, TooLargeMessageFormat, FormatBytes( data.Length ) ) );
            }
            return;
        }

        try
        {
            if ( isText )
            {
                // Decode on a thread-pool thread so the UI does not freeze while a large file
                // is decoded; only the TextBox.Text assignment runs back on the dispatcher.
                var text = await Task.Run( () => DecodeText( data ), ct );
                // The await resumes on the calling context, so when called from the UI thread this
                // check and ShowText run there; a newer call made during the decode makes this one
                // return here.
                if ( !IsCurrent( token ) )
                {
                    return;
                }
                ShowText( text );
                return;
            }

            // Unlike text and hex, image decoding runs synchronously inside ShowImage on the
            // current thread.
            if ( isImage )
            {
                if ( !IsCurrent( token ) )
                {
                    return;
                }
                ShowImage( data );
                return;
            }

            // Unknown extension: render a generic Hex View.
            var hexLimit = Math.Min( HexMaxBytes, data.Length );
            // hexLimit caps the dump: with HexMaxBytes at 8192, a 3,000-byte file dumps all 3,000
            // bytes, while a 10,000-byte file dumps 8,192 and gets a trailer line. ct only stops a
            // task that has not yet started, because the delegate itself never checks it.
            var hex = await Task.Run( () => RenderHex( data, hexLimit, extension ), ct );
            if ( !IsCurrent( token ) )
            {
                return;
            }
            ShowHex( hex, data.Length );
        }
        catch ( OperationCanceledException )
        {
            // Caller cancelled the preview (e.g. user clicked another row);
            // leave the previous content intact and exit cleanly.
        }
        catch ( IOException exception )
        {
            // Failures are shown only while this call is still current, so a stale preview that
            // fails cannot overwrite a newer one's output.
            if ( IsCurrent( token ) )
            {
                ShowUnsupported( ReadFailedPrefix + ": " + exception.Message );
            }
        }
        catch ( UnauthorizedAccessException exception )
        {
            if ( IsCurrent( token ) )
            {
                ShowUnsupported( AccessDeniedPrefix + ": " + exception.Message );
            }
        }
        catch ( Exception exception ) when ( exception is OutOfMemoryException or ArgumentException or InvalidOperationException or FormatException or NotSupportedException )
        {
            // The filter limits this catch to the listed types. One example is a
            // NotSupportedException from BitmapImage when bytes with an image extension cannot be
            // decoded; those failures are logged as well as shown.
            DiagLog.Warn( nameof( FlowFilePreview ), exception.GetType().Name + ": " + exception.Message );
            if ( IsCurrent( token ) )
            {
                ShowUnsupported( ReadFailedPrefix + ": " + exception.Message );
            }
        }
    }

    /// <summary>Returns <see langword="true"/> if <paramref name="token"/> matches the most recently
    /// issued preview call, i.e. has not been invalidated by a newer <see cref="PreviewAsync"/>/<see cref="PreviewFileAsync"/>/<see cref="Clear"/>.</summary>
    private bool IsCurrent( long token ) => token == Interlocked.Read( ref _previewToken );

    /// <summary>
    /// Loads and renders a file preview from a filesystem path, choosing between text, image and
    /// binary rendering based on the extension (case-insensitive).
    /// </summary>
    public async Task PreviewFileAsync( string path, CancellationToken ct = default )
    {
        // Claim a token immediately so a later Clear or another PreviewFileAsync call can cancel
        // a slow disk read before its bytes reach the UI.
        var token = Interlocked.Increment( ref _previewToken );

        try
        {
            // File.ReadAllBytes runs on the thread pool so a slow disk does not block the UI; ct
            // only keeps the read from starting if it is already cancelled.
            var bytes = await Task.Run( () => File.ReadAllBytes( path ), ct );
            // Checked again before handing off, so the bytes are discarded if a Clear or a newer
            // preview was issued during the read.
            if ( !IsCurrent( token ) )
            {
                return;
            }
            // Path.GetFileName strips the directory, so only the bare name is shown and used for
            // extension matching.
            await PreviewCoreAsync( bytes, Path.GetFileName( path ), token, ct );
        }
        catch ( IOException exception )
        {
            // A missing file or directory surfaces from ReadAllBytes as an IOException subtype and
            // is reported with ReadFailedPrefix; a permission failure takes the next catch.
            if ( IsCurrent( token ) )
            {
                ShowUnsupported( ReadFailedPrefix + ": " + exception.Message );
            }
        }
        catch ( UnauthorizedAccessException exception )
        {
            if ( IsCurrent( token ) )
            {
                ShowUnsupported( AccessDeniedPrefix + ": " + exception.Message );
            }
        }
    }

    private void ShowText( string text )
    {
        Kind = FlowFilePreviewKind.Text;
        // Kind switches to Text even when the text part is missing.
        if ( _textView is not null )
        {
            _textView.Text = text;
        }
    }

    private void ShowImage( byte[] data )
    {
        if ( _imageView is null )
        {
            return;
        }

        // Clearing first means that if decoding below throws, the view is left empty rather than
        // still showing the previous file's picture.
        _imageView.Source = null;

        using var stream = new MemoryStream( data );
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad makes EndInit read the whole stream into the bitmap, so the using block can
        // dispose the MemoryStream when the method returns; Freeze then makes the bitmap immutable
        // and usable from other threads.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();

        _imageView.Source = bitmap;
        // Kind is set only after a successful decode; an exception above leaves it at the Empty
        // value set by PreviewCoreAsync.
        Kind = FlowFilePreviewKind.Image;
    }

    private void ShowHex( string hex, int totalBytes )
    {
        if ( _hexView is not null )
        {
            _hexView.Text = hex;
        }
        // The footer reports the full buffer length, not the dumped count: a 10,000-byte file
        // reports 10,000 even though the dump stops at HexMaxBytes.
        StatusMessage = CachedFormat.Format( DorraTra.UI.Resources.Strings.FilePreview_TotalBytesFormat, [totalBytes] );
        Kind = FlowFilePreviewKind.Hex;
    }

    private void ShowUnsupported( string reason )
    {
        // The reason string goes to the footer (empty file, too large, or a read or access failure
        // with its exception message).
        StatusMessage = reason;
        Kind = FlowFilePreviewKind.Unsupported;
    }

    private static string DecodeText( byte[] data )
    {
        // Called through Task.Run, so it runs on a thread-pool thread and must not touch the
        // control or its dependency properties.
        return TextEncodingDetector.Decode( data );
    }

    private static string RenderHex( byte[] data, int limit, string ext )
    {
        // A full row is 76 characters: an 8-digit offset plus two spaces (10), sixteen "XX " cells
        // (48), the gap after the eighth byte (1), a separator space (1) and 16 ASCII characters.
        // The estimate reserves 72 per 16 bytes plus 256 for the header; with limit 8192 that is
        // 512 × 72 + 256 = 37,120.
        var sb = new StringBuilder( limit / 16 * 72 + 256 );
        sb.AppendLine( CultureInfo.InvariantCulture, $"Hex View | {ext} | {data.Length:N0} bytes" );
        sb.AppendLine( new string( '\u2500', 76 ) );
        sb.AppendLine( "Offset    00 01 02 03 04 05 06 07  08 09 0A 0B 0C 0D 0E 0F  ASCII" );
        sb.AppendLine( new string( '\u2500', 76 ) );

        // For limit 20 the loop runs at i = 0 and i = 16; the second row prints four byte cells
        // and pads the other twelve with three spaces each, so the ASCII column still lines up,
        // then prints four ASCII characters.
        for ( var i = 0; i < limit; i += 16 )
        {
            sb.Append( CultureInfo.InvariantCulture, $"{i:X8}  " );
            for ( var j = 0; j < 16; j++ )
            {
                if ( j == 8 )
                {
                    sb.Append( ' ' );
                }
                if ( i + j < limit )
                {
                    // Two uppercase hex digits and a trailing space per byte, e.g. 0x4A becomes
                    // "4A ".
                    sb.Append( CultureInfo.InvariantCulture, $"{data[i + j]:X2} " );
                }
                else
                {
                    sb.Append( "   " );
                }
            }

            sb.Append( ' ' );
            for ( var j = 0; j < 16 && i + j < limit; j++ )
            {
                var b = data[i + j];
                // Only printable ASCII, 32 through 126, appears as itself; anything else becomes
                // '.', e.g. 0x41 gives 'A' and 0x0A gives '.'.
                sb.Append( b is >= 32 and < 127 ? (char)b : '.' );
            }

            sb.AppendLine();
        }

        // The trailer is added only when the dump was cut short, and it is passed both the dumped
        // count and the full length.
        if ( data.Length > limit )
        {
            sb.AppendLine( CachedFormat.Format( DorraTra.UI.Resources.Strings.FilePreview_PreviewBytesFormat, [limit, data.Length] ) );
        }

        return sb.ToString();
    }

    private static string FormatBytes( long bytes )
    {
        // Delegates to FlowDialogHelpers.FormatBytes; the int length passed from PreviewCoreAsync
        // widens to long on the call.
        return FlowDialogHelpers.FormatBytes( bytes );
    }
}

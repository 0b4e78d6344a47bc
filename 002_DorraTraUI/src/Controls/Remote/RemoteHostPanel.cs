/*
 * A user control that builds its whole tree in code from an IRemoteHostPanelSource: badges, then
 * either the unavailable reason or the screen, input, clipboard and viewers cards its capability
 * flags allow. Setting Source rebuilds and drops any shown image. Refresh rebuilds but carries
 * over the image, its info text and the secure badge. Screen captures run from the capture button,
 * and _captureGen makes late results from an earlier source, build or unload vanish. Every other
 * button hands its action to the source's async methods; the panel itself keeps no remote state.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorraTra.Platform.I18n;

namespace DorraTra.UI.Controls.Remote;

public sealed class RemoteHostPanel : UserControl
{
    /// <summary>
    /// The change callback runs the parameterless Rebuild, which bumps the capture generation and
    /// does not keep the image.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(IRemoteHostPanelSource), typeof(RemoteHostPanel),
        new PropertyMetadata(null, (d, _) => ((RemoteHostPanel)d).Rebuild()));

    public IRemoteHostPanelSource Source
    {
        get => (IRemoteHostPanelSource)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    /// <summary>
    /// Looks up a localized string by resource key.
    /// </summary>
    private static string T(string key) => LocalizedStrings.Instance[key];

    private Image _image;
    private TextBlock _imageInfo;
    private FlowBadge _secureBadge;
    private FlowButton _captureButton;
    /// <summary>
    /// Bumped by every capture start, on unload and on Source change; a capture that completes under an older value
    /// is dropped so a stale image never replaces a newer one.
    /// </summary>
    private int _captureGen;

    public RemoteHostPanel()
    {
        // Bumping the generation on unload means a capture still in flight is ignored when it
        // returns, and the image is released.
        Unloaded += (_, _) => { _captureGen++; ClearImage(); };
    }

    public void Refresh() { Rebuild(keepImage: true); }

    private void Rebuild() { _captureGen++; Rebuild(keepImage: false); }

    private void Rebuild(bool keepImage)
    {
        var src = Source;
        // The old image, text and badge state are read before the fields are reset below, since
        // the rebuild replaces those controls.
        var keepSource = keepImage ? _image?.Source               : null;
        var keepInfo   = keepImage ? _imageInfo?.Text             : null;
        var keepSecure = keepImage && _secureBadge?.Visibility == Visibility.Visible;

        // The new content replaces the old tree. The fields are nulled so that, when no screen
        // card is built, ShowCapture and CaptureAsync find null and return early.
        var host = new StackPanel();
        Content = host;
        _image = null;
        _imageInfo = null;
        _secureBadge = null;
        _captureButton = null;

        if (src == null)
            return;

        // Badges are shown even when the source reports a reason it is unavailable.
        if (src.Badges.Count > 0)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var b in src.Badges)
                row.Children.Add(new FlowBadge
                {
                    Content = b,
                    Variant = FlowBadgeVariant.Info,
                    Margin = new Thickness(0, 0, 6, 4),
                });
            host.Children.Add(row);
        }

        // A non-empty reason ends the build after the badges, so no action cards appear.
        if (!string.IsNullOrEmpty(src.UnavailableReason))
        {
            host.Children.Add(new FlowEmptyStateLite(src.UnavailableReason));
            return;
        }

        // Cards are added in this fixed order, each only when its flag allows. The clipboard card
        // needs either clipboard flag, and the viewers card needs kick or close-app.
        if (src.CanPreview) host.Children.Add(BuildScreenCard(src, keepSource, keepInfo, keepSecure));
        if (src.CanInput)   host.Children.Add(BuildInputCard(src));
        if (src.CanClipboardSend || src.CanClipboardRead) host.Children.Add(BuildClipboardCard(src));
        if (src.CanKick || src.CanCloseApp) host.Children.Add(BuildViewersCard(src));
    }

    private static FlowAreaCard Card(FlowAreaHue hue, Geometry icon, string titleKey)
        => new()
        {
            Area = hue,
            Icon = icon,
            Header = T(titleKey),
            IsCollapsible = false,
            Margin = new Thickness(0, 0, 0, 10),
        };

    private static StackPanel Body()
        => new() { Margin = new Thickness(12, 10, 12, 12) };

    private FlowAreaCard BuildScreenCard(
        IRemoteHostPanelSource src, ImageSource keep, string keepInfo, bool keepSecure)
    {
        var card = Card(FlowAreaHue.Lavender, FlowIcons.Monitor, "RHost_Section_Screen");
        var body = Body();

        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6),
        };

        // The label reads Capture when there is no kept image, and Recapture otherwise.
        _captureButton = new FlowButton
        {
            Content = T(keep == null ? "RHost_Capture" : "RHost_Recapture"),
            Variant = FlowButtonVariant.PrimarySoft,
            Size = FlowControlSize.Small,
            Icon = FlowIcons.Camera,
        };
        // The handler holds the src from build time. A capture started before a Source change
        // still runs, but its result is dropped by the generation check.
        _captureButton.Click += async (_, _) => await CaptureAsync(src);
        bar.Children.Add(_captureButton);

        _secureBadge = new FlowBadge
        {
            Content = T("RHost_Badge_Secure"),
            Variant = FlowBadgeVariant.Warning,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = keepSecure ? Visibility.Visible : Visibility.Collapsed,
        };
        bar.Children.Add(_secureBadge);

        body.Children.Add(bar);

        _image = new Image
        {
            Stretch = Stretch.Uniform,
            MaxHeight = 360,
            HorizontalAlignment = HorizontalAlignment.Left,
            Source = keep,
        };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);

        body.Children.Add(new Border
        {
            Child = _image,
            BorderThickness = new Thickness(1),
            MinHeight = 60,
        });
        // Takes back the Border just added so its brush can be bound by resource reference, which
        // follows later changes to that resource.
        var border = (Border)body.Children[^1];
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

        _imageInfo = new TextBlock
        {
            Text = keepInfo ?? T("RHost_PreviewNotSaved"),
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        _imageInfo.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        body.Children.Add(_imageInfo);

        card.Content = body;
        return card;
    }

    private async System.Threading.Tasks.Task CaptureAsync(IRemoteHostPanelSource src)
    {
        // Nothing to do when the current build has no screen card.
        if (_captureButton == null) return;

        // Each capture takes a new generation. A later capture, Rebuild or unload raises
        // _captureGen, so this result no longer matches and is dropped.
        var gen = ++_captureGen;
        _captureButton.IsLoading = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which ShowCapture and the button
            // updates need.
            var cap = await src.CaptureAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
            // A null capture leaves the current image as it is.
            if (cap == null || gen != _captureGen) return;
            ShowCapture(cap);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Uses the field as it is now, which may be null or a newer button after a rebuild.
            if (_captureButton != null)
            {
                _captureButton.IsLoading = false;
                _captureButton.Content = T("RHost_Recapture");
            }
        }
    }

    /// <summary>
    /// Public so callers can push a capture directly. This path does no generation check and does
    /// nothing when no screen card exists.
    /// </summary>
    public void ShowCapture(RemoteHostPanelCapture cap)
    {
        ArgumentNullException.ThrowIfNull(cap);
        if (_image == null) return;

        var bmp = new BitmapImage();
        // OnLoad decodes the PNG bytes fully inside EndInit, so the stream can be disposed right
        // after. Freeze then makes the bitmap read-only.
        using (var ms = new MemoryStream(cap.Png, writable: false))
        {
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
        }
        bmp.Freeze();

        _image.Source = bmp;

        if (_secureBadge != null)
            _secureBadge.Visibility = cap.SecureDesktop ? Visibility.Visible : Visibility.Collapsed;

        if (_imageInfo != null)
        {
            var key = cap.SecureDesktop ? "RHost_SecureShownFormat" : "RHost_ScreenShownFormat";
            // The localized format receives the local time as HH:mm:ss (for example 14:05:09) and
            // cap.Info as its two arguments. The not-saved notice is then appended after a
            // separator.
            _imageInfo.Text = string.Format(
                CultureInfo.CurrentCulture,
                T(key),
                cap.AtLocal.ToString("HH:mm:ss", CultureInfo.CurrentCulture),
                cap.Info) + " · " + T("RHost_PreviewNotSaved");
        }
    }

    private void ClearImage()
    {
        if (_image != null)
            _image.Source = null;
    }

    private static FlowAreaCard BuildInputCard(IRemoteHostPanelSource src)
    {
        var card = Card(FlowAreaHue.Blue, FlowIcons.Keyboard, "RHost_Section_Input");
        var body = Body();

        var keysRow = new WrapPanel();
        // Each quick key sends its combo together with its label when clicked.
        foreach (var (combo, label) in src.QuickKeys)
        {
            var btn = new FlowButton
            {
                Content = label,
                Variant = FlowButtonVariant.Secondary,
                Size = FlowControlSize.Small,
                Margin = new Thickness(0, 0, 6, 6),
            };
            btn.Click += async (_, _) => await src.SendKeyAsync(combo, label);
            keysRow.Children.Add(btn);
        }
        body.Children.Add(keysRow);

        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var box = new FlowTextBox { Placeholder = T("RHost_TypeTextTitle") };
        var send = new FlowButton
        {
            Content = T("RHost_Send"),
            Variant = FlowButtonVariant.PrimarySoft,
            Size = FlowControlSize.Small,
            Icon = FlowIcons.Send,
            Margin = new Thickness(6, 0, 0, 0),
        };
        send.Click += async (_, _) =>
        {
            var t = box.Text;
            // Empty text is not sent. The box is cleared only after the send task completes.
            if (string.IsNullOrEmpty(t)) return;
            await src.SendTextAsync(t);
            box.Text = "";
        };
        Grid.SetColumn(send, 1);

        row.Children.Add(box);
        row.Children.Add(send);
        body.Children.Add(row);

        card.Content = body;
        return card;
    }

    private static FlowAreaCard BuildClipboardCard(IRemoteHostPanelSource src)
    {
        var card = Card(FlowAreaHue.Mint, FlowIcons.Clipboard, "RHost_Section_Clipboard");
        var body = Body();

        var box = new FlowTextBox
        {
            Placeholder = T("RHost_ClipboardPlaceholder"),
            AcceptsReturn = true,
            MinHeight = 56,
            TextWrapping = TextWrapping.Wrap,
        };
        body.Children.Add(box);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Only the buttons whose flags are set are added. The text box is always there.
        if (src.CanClipboardSend)
        {
            var send = new FlowButton
            {
                Content = T("RHost_ClipboardSendButton"),
                Variant = FlowButtonVariant.PrimarySoft,
                Size = FlowControlSize.Small,
                Icon = FlowIcons.ClipboardCopy,
                Margin = new Thickness(0, 0, 6, 0),
            };
            send.Click += async (_, _) =>
            {
                // With an empty box, the local clipboard text is sent instead. Nothing is sent
                // when both are empty.
                var t = string.IsNullOrEmpty(box.Text) ? FlowClipboard.TryGetText() : box.Text;
                if (!string.IsNullOrEmpty(t))
                    await src.SendClipboardAsync(t);
            };
            actions.Children.Add(send);
        }
        if (src.CanClipboardRead)
        {
            var get = new FlowButton
            {
                Content = T("RHost_ClipboardGetButton"),
                Variant = FlowButtonVariant.Secondary,
                Size = FlowControlSize.Small,
                Icon = FlowIcons.ClipboardPaste,
            };
            get.Click += async (_, _) =>
            {
                // A null result leaves the box and the local clipboard untouched. Otherwise the
                // remote text goes into both.
                var remote = await src.GetClipboardAsync();
                if (remote == null) return;
                box.Text = remote;
                FlowClipboard.TrySetText(remote);
            };
            actions.Children.Add(get);
        }
        body.Children.Add(actions);

        card.Content = body;
        return card;
    }

    /// <summary>
    /// A plain wrapped text block used to show the unavailable reason.
    /// </summary>
    private sealed class FlowEmptyStateLite : TextBlock
    {
        public FlowEmptyStateLite(string text)
        {
            Text = text;
            TextWrapping = TextWrapping.Wrap;
            Margin = new Thickness(4, 8, 4, 8);
            SetResourceReference(ForegroundProperty, "TextSecondaryBrush");
        }
    }

    private static FlowAreaCard BuildViewersCard(IRemoteHostPanelSource src)
    {
        var card = Card(FlowAreaHue.Amber, FlowIcons.Users, "RHost_Section_Viewers");
        var body = Body();

        // With no viewers, a notice is shown and the kick-all button below is skipped.
        if (src.Viewers.Count == 0)
        {
            var empty = new TextBlock { Text = T("RHost_NoViewers") };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            body.Children.Add(empty);
        }
        else
        {
            foreach (var v in src.Viewers)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock
                {
                    Text = v.Name + (string.IsNullOrEmpty(v.Detail) ? "" : " · " + v.Detail),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                row.Children.Add(label);

                // A per-viewer kick button needs both the kick capability and a non-empty viewer
                // id.
                if (src.CanKick && !string.IsNullOrEmpty(v.Id))
                {
                    var kick = new FlowButton
                    {
                        Content = T("RHost_KickOne"),
                        Variant = FlowButtonVariant.DangerSoft,
                        Size = FlowControlSize.Small,
                    };
                    kick.Click += async (_, _) => await src.KickAsync(v.Id);
                    Grid.SetColumn(kick, 1);
                    row.Children.Add(kick);
                }

                body.Children.Add(row);
            }
        }

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0),
        };
        if (src.CanKick && src.Viewers.Count > 0)
        {
            var kickAll = new FlowButton
            {
                Content = T("RHost_Menu_Kick"),
                Variant = FlowButtonVariant.DangerSoft,
                Size = FlowControlSize.Small,
                Margin = new Thickness(0, 0, 6, 0),
            };
            // Passing a null id asks the source to kick every viewer.
            kickAll.Click += async (_, _) => await src.KickAsync(null);
            footer.Children.Add(kickAll);
        }
        // The close-app button is added whenever the flag is set, even with no viewers.
        if (src.CanCloseApp)
        {
            var close = new FlowButton
            {
                Content = T("RHost_Menu_CloseApp"),
                Variant = FlowButtonVariant.Secondary,
                Size = FlowControlSize.Small,
                Icon = FlowIcons.Stop,
            };
            close.Click += async (_, _) => await src.CloseAppAsync();
            footer.Children.Add(close);
        }
        body.Children.Add(footer);

        card.Content = body;
        return card;
    }
}

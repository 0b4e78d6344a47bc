/*
 * Code-behind for a file-features demo tab. The constructor loads the XAML and then adds explorer
 * view and pane buttons built from the view catalog. Preview handlers make sample content in
 * memory (UTF-8 source text, a rendered PNG, a byte ramp) and pass it with a file name to
 * PreviewDemo. A failure is logged and shown as an error box only while the tab is still loaded.
 * Dialog handlers call the themed and OS pickers and write the chosen paths, or the cancelled
 * string, into DialogResultLabel. The drop-zone handler lists the dropped files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorraTra.Core.Diagnostics;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Views.Showcase;

/// <summary>Demo tab: every FlowFile* wrapper. Buttons call the static wrapper API directly.</summary>
public partial class ShowcaseFile : UserControl
{
    /// <summary>
    /// Filter shared by both themed open dialogs. It is an expression-bodied property, so the
    /// resource string is read on each use.
    /// </summary>
    private static string DemoFilter => Strings.ImagesPngJpgJpegBmpGif_2;

    public ShowcaseFile()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because ExplorerViewButtons and ExplorerDemo are
        // elements created from the XAML.
        BuildExplorerViewButtons();
    }

    private void BuildExplorerViewButtons()
    {
        // One secondary button per view, in catalog menu order, with the catalog's label as
        // content and its gesture text as tooltip.
        foreach (FlowFileExplorerView view in FlowFileExplorerViewCatalog.MenuOrder)
        {
            var button = new FlowButton
            {
                Content = FlowFileExplorerViewCatalog.Label(view),
                ToolTip = FlowFileExplorerViewCatalog.Gesture(view),
                Variant = FlowButtonVariant.Secondary,
            };
            // SetResourceReference binds the margin to the GapItemSM resource key instead of
            // copying a fixed value.
            button.SetResourceReference(FrameworkElement.MarginProperty, "GapItemSM");
            // Each click handler captures its own copy of the view for its button.
            var captured = view;
            button.Click += (_, _) => ExplorerDemo.SetView(captured);
            ExplorerViewButtons.Children.Add(button);
        }

        // Side-pane toggles. Variant=Ghost so they read as
        // secondary to the view buttons above.
        (string Label, FlowFileExplorerPane Pane)[] paneToggles =
        {
            (Strings.Explorer_DetailsPane, FlowFileExplorerPane.Details),
            (Strings.Explorer_PreviewPane, FlowFileExplorerPane.Preview),
        };
        // Pane toggles go into the same panel after the view buttons and call TogglePane instead
        // of SetView.
        foreach (var (label, pane) in paneToggles)
        {
            var button = new FlowButton { Content = label, Variant = FlowButtonVariant.Ghost };
            button.SetResourceReference(FrameworkElement.MarginProperty, "GapItemSM");
            var captured = pane;
            button.Click += (_, _) => ExplorerDemo.TogglePane(captured);
            ExplorerViewButtons.Children.Add(button);
        }
    }

    /// <summary>
    /// Exceptions are caught inside this async void handler, so a failed preview does not escape
    /// the event handler.
    /// </summary>
    private async void OnPreviewText(object sender, RoutedEventArgs e)
    {
        try
        {
            const string sample = "using System;\n\nnamespace Demo;\n\npublic class Greeter\n{\n    public string Greet(string name) => $\"안녕하세요, {name}님!\";\n}";
            // Each preview handler pairs one kind of content with a matching file name: source
            // text here, a PNG image, and raw bytes.
            await PreviewDemo.PreviewAsync(Encoding.UTF8.GetBytes(sample), "Greeter.cs");
            if (!IsLoaded) return;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("ShowcaseFile.Preview", $"{ex}");
            // The warning is always logged, but the error box appears only if the tab is still
            // loaded.
            if (IsLoaded)
                FlowMessageBox.Error(FriendlyExceptionMessage.Describe(ex));
        }
    }

    private async void OnPreviewImage(object sender, RoutedEventArgs e)
    {
        try
        {
            // Build a small gradient PNG inline so the sample doesn't need a
            // bundled asset, which keeps the showcase file zero-IO.
            var bytes = BuildDemoImage();
            await PreviewDemo.PreviewAsync(bytes, "demo.png");
            if (!IsLoaded) return;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("ShowcaseFile.Preview", $"{ex}");
            if (IsLoaded)
                FlowMessageBox.Error(FriendlyExceptionMessage.Describe(ex));
        }
    }

    /// <summary>
    /// Draws a 320×180 gradient rectangle with white "DorraTra.UI" text at (44, 70), renders it
    /// into a bitmap of the same size and returns the PNG-encoded bytes.
    /// </summary>
    private byte[] BuildDemoImage()
    {
        // The monitor's PixelsPerDip is used only to lay out the text. The bitmap below is fixed
        // at 96 dpi, so 320×180 device-independent units map to 320×180 pixels.
        var dpi = VisualTreeHelper.GetDpi(this);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The gradient runs at a 45° angle from the first colour to the second.
            var g = new LinearGradientBrush(
                Color.FromRgb(0x7C, 0xC8, 0xBC),
                Color.FromRgb(0xAF, 0xA2, 0xD9),
                45);
            dc.DrawRectangle(g, null, new Rect(0, 0, 320, 180));
            var text = new FormattedText(
                "DorraTra.UI",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                32,
                Brushes.White,
                dpi.PixelsPerDip);
            dc.DrawText(text, new Point(44, 70));
        }
        // The size matches the drawn rectangle, so the whole gradient fills the image with no
        // empty border.
        var bmp = new RenderTargetBitmap(320, 180, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // ToArray copies the encoded bytes out before the stream is disposed at the end of the
        // method.
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private async void OnPreviewHex(object sender, RoutedEventArgs e)
    {
        try
        {
            // Byte i holds the value i, so the 256-byte buffer contains each value from 0x00 to
            // 0xFF exactly once, in order.
            byte[] bytes = new byte[256];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)i;
            await PreviewDemo.PreviewAsync(bytes, "sequence.bin");
            if (!IsLoaded) return;
        }
        catch (Exception ex)
        {
            DiagLog.Warn("ShowcaseFile.Preview", $"{ex}");
            if (IsLoaded)
                FlowMessageBox.Error(FriendlyExceptionMessage.Describe(ex));
        }
    }

    private void OnPreviewClear(object sender, RoutedEventArgs e) => PreviewDemo.Clear();

    private void OnOpenThemedFile(object sender, RoutedEventArgs e)
    {
        var path = FlowFileDialog.PickOpenFile(Strings.OpenFileThemed, DemoFilter,
            owner: Window.GetWindow(this));
        // A null path means the dialog was cancelled.
        DialogResultLabel.Text = path ?? Strings.Cancelled;
    }

    private void OnOpenThemedFiles(object sender, RoutedEventArgs e)
    {
        var paths = FlowFileDialog.PickOpenFiles(Strings.OpenMultipleFilesThemed, DemoFilter,
            owner: Window.GetWindow(this));
        // A multi-select result is shown one path per line; null again means cancelled.
        DialogResultLabel.Text = paths != null ? string.Join("\n", paths) : Strings.Cancelled;
    }

    private void OnSaveThemedFile(object sender, RoutedEventArgs e)
    {
        var path = FlowFileDialog.PickSaveFile(
            Strings.SaveThemed,
            Strings.TextTxtMarkdownMdAllFiles,
            defaultFileName: "new.txt",
            owner: Window.GetWindow(this));
        DialogResultLabel.Text = path ?? Strings.Cancelled;
    }

    private void OnPickThemedFolder(object sender, RoutedEventArgs e)
    {
        var path = FlowFolderDialog.PickFolder(
            Strings.PickFolderThemed,
            owner: Window.GetWindow(this));
        DialogResultLabel.Text = path ?? Strings.Cancelled;
    }

    /// <summary>
    /// Unlike the themed dialogs above, the OS pickers get only a title: no filter and no owner.
    /// </summary>
    private void OnOpenOsFile(object sender, RoutedEventArgs e)
    {
        var path = FlowFilePicker.PickOpenFile(Strings.OpenOSFile_2);
        DialogResultLabel.Text = path ?? Strings.Cancelled;
    }

    private void OnPickOsFolder(object sender, RoutedEventArgs e)
    {
        var path = FlowFolderPicker.PickFolder(Strings.PickOSFolder_2);
        DialogResultLabel.Text = path ?? Strings.Cancelled;
    }

    private void OnDropZoneFiles(object? sender, FlowDropZoneFilesEventArgs e)
    {
        // An empty file list shows the EmptyDrop text; otherwise the label gets the count and then
        // one file per line.
        if (e.Files.Count == 0)
            DropZoneResultLabel.Text = Strings.EmptyDrop;
        else
            DropZoneResultLabel.Text = $"드롭됨 ({e.Files.Count}개):\n" + string.Join("\n", e.Files);
    }
}

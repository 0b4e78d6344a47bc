using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorraTra.UI.Services;

namespace DorraTra.Installer;

/// <summary>
/// The WPF application an installer runs in: DorraTra.UI's control styles and palette, and PNG
/// snapshots of its windows.
/// </summary>
public static class InstallerHost
{
    private static ThemeManager? _theme;

    /// <summary>
    /// Makes the application once, with DorraTra.UI's Generic dictionary merged, and applies
    /// <paramref name="theme"/>. It shuts down only when told to, so windows made, shot and closed
    /// one after another (snapshots, self-tests) don't end it; a caller that runs it sets its own
    /// <see cref="Application.ShutdownMode"/>.
    /// </summary>
    public static Application Ensure(AppTheme theme)
    {
        var app = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        if (_theme is null)
        {
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/DorraTra.UI;component/Themes/Generic.xaml", UriKind.Absolute),
            });
            _theme = new ThemeManager();
        }
        _theme.ApplyTheme(theme);
        return app;
    }

    /// <summary>
    /// Renders <paramref name="w"/> to a PNG at <paramref name="path"/>. A window that was never
    /// shown is shown off screen first, without activation or a taskbar button, so that it has a
    /// layout; the caller closes it.
    /// </summary>
    public static void Snapshot(Window w, string path)
    {
        if (!w.IsVisible)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = w.Top = -32000;
            w.ShowInTaskbar = false;
            w.ShowActivated = false;
            w.Show();
        }
        w.UpdateLayout();
        // Lets Loaded handlers and pending layout and render work run before the picture is taken.
        w.Dispatcher.Invoke(() => { }, DispatcherPriority.ContextIdle);
        var dpi = VisualTreeHelper.GetDpi(w);
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w.ActualWidth * dpi.DpiScaleX),
            (int)Math.Ceiling(w.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bmp.Render(w);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var file = File.Create(path);
        png.Save(file);
    }
}

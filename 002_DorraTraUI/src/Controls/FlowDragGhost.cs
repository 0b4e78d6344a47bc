using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// A small label that follows the cursor during a drag-and-drop: <see cref="Show"/> opens it,
/// <see cref="UpdatePosition"/> (from GiveFeedback, since mouse events stop during the drag loop)
/// moves it to the cursor, and <see cref="Close"/> removes it. It never takes focus or input.
/// </summary>
public sealed class FlowDragGhost
{
    /// <summary>
    /// Distance right of and below the cursor in DIPs, so the ghost never sits under the pointer
    /// and the drop target under the cursor keeps receiving the drag events.
    /// </summary>
    private const double CursorOffset = 14;

    private readonly Window _window;

    private FlowDragGhost(string label)
    {
        var text = new TextBlock { Text = label ?? string.Empty, Margin = new Thickness(10, 4, 10, 4) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        var border = new Border
        {
            Child = text,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Opacity = 0.9,
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceElevatedBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderDefaultBrush");

        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.Manual,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Focusable = false,
            IsHitTestVisible = false,
            // Opened off screen; UpdatePosition moves it once the window has a DPI transform.
            Left = -10000,
            Top = -10000,
            Content = border,
        };
    }

    /// <summary>Opens a ghost showing <paramref name="label"/> next to the cursor.</summary>
    public static FlowDragGhost Show(string label)
    {
        var ghost = new FlowDragGhost(label);
        ghost._window.Show();
        ghost.UpdatePosition();
        return ghost;
    }

    /// <summary>Moves the ghost next to the current cursor position.</summary>
    public void UpdatePosition()
    {
        if (!GetCursorPos(out var cursor) || PresentationSource.FromVisual(_window) is not { CompositionTarget: { } target })
        {
            return;
        }

        // The cursor is in device pixels; the window is placed in DIPs.
        var at = target.TransformFromDevice.Transform(new Point(cursor.X, cursor.Y));
        _window.Left = at.X + CursorOffset;
        _window.Top = at.Y + CursorOffset;
    }

    public void Close() => _window.Close();

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out POINT point);
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DorraTra.UI.Services;

/// <summary>
/// Scroll chaining for the whole assembly: a nested <see cref="ScrollViewer"/> that has nothing
/// left to scroll in the wheel's direction hands the wheel to the scroller around it, instead of
/// swallowing it as WPF does. Shift and Ctrl wheels are left to the controls.
/// </summary>
internal static class FlowScroll
{
    /// <summary>Offsets closer than this to an end count as at the end.</summary>
    private const double EndTolerance = 0.01;

    private static bool _registered;

    /// <summary>Installs the class handler; called once by the module initializer.</summary>
    internal static void Register()
    {
        if (_registered) return;
        _registered = true;

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0 || Keyboard.Modifiers != ModifierKeys.None || sender is not ScrollViewer viewer)
        {
            return;
        }

        // The preview tunnels from the outermost viewer down, so only the viewer nearest the
        // pointer decides.
        if (!ReferenceEquals(NearestViewer(e.OriginalSource as DependencyObject), viewer))
        {
            return;
        }

        // Content that scrolls itself sideways on the wheel (a column-major panel) keeps it.
        if (viewer.ScrollableHeight <= 0 && viewer.ScrollableWidth > 0 && viewer.CanContentScroll)
        {
            return;
        }

        bool canMove = e.Delta > 0
            ? viewer.VerticalOffset > EndTolerance
            : viewer.VerticalOffset < viewer.ScrollableHeight - EndTolerance;
        if (canMove || ParentOf(viewer) is not UIElement parent)
        {
            return;
        }

        e.Handled = true;
        // Re-raised as the bubbling MouseWheel from the parent, so the next scroller out sees it.
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = viewer,
        });
    }

    private static ScrollViewer? NearestViewer(DependencyObject? node)
    {
        for (; node is not null; node = ParentOf(node))
        {
            if (node is ScrollViewer viewer)
            {
                return viewer;
            }
        }

        return null;
    }

    /// <summary>Visual parent, or the logical one for content elements such as a Run.</summary>
    private static DependencyObject? ParentOf(DependencyObject node) =>
        node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
}

using System.Windows;
using System.Windows.Threading;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// Button states demo: IsLoading is a timing-visual state only a live tick can show. A
/// named pair — one action button whose Click flips ITS OWN IsLoading for two seconds, plus a
/// second button that never flips.
/// </summary>
public partial class ShowcaseButton
{
    public ShowcaseButton()
    {
        InitializeComponent();
    }

    private void OnAsyncActionClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FlowButton btn) return;
        // The loading state is set on the clicked button, never the ghost button.
        btn.IsLoading = true;
        // Each click starts a separate timer, so repeated clicks during loading each clear
        // IsLoading two seconds after their own click.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            // Stopped before clearing so the tick fires only once.
            timer.Stop();
            btn.IsLoading = false;
        };
        timer.Start();
    }
}

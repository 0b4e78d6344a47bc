using System.Windows;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// Display controls demo: FlowCard IsInteractive + a live Click counter (the host owns the
/// reaction; the card itself only raises Click), plus two FlowTextBox samples.
/// </summary>
public partial class ShowcaseDisplay
{
    private int _clickCount;

    public ShowcaseDisplay()
    {
        InitializeComponent();
    }

    private void OnInteractiveCardClicked(object sender, RoutedEventArgs e)
    {
        // The counter lives in this host; the card only raises Click, so it counts clicks since
        // this view was created.
        _clickCount++;
        InteractiveCard.Description = $"클릭 {_clickCount}회 — Click 이벤트가 발생하면 IsInteractive=True가 정상 동작 중입니다.";
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 모듈의 상위 화면에서 통계·데이터·실행·설정을 가르는 탭 줄. 탭 머리글 더블클릭으로
/// 내용물을 접는 기능을 더한 <see cref="TabControl"/>.
/// </summary>
public class FlowRibbon : TabControl
{
    public static readonly DependencyProperty IsCollapsedProperty =
        DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(FlowRibbon),
            new PropertyMetadata(false));

    static FlowRibbon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRibbon),
            new FrameworkPropertyMetadata(typeof(FlowRibbon)));
    }

    /// <summary>
    /// 내용물을 접은(축약) 상태. 탭 머리글 더블클릭으로 바뀐다.
    /// </summary>
    public bool IsCollapsed
    {
        get => (bool)GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    /// <summary>
    /// 탭 머리글(TabItem) 더블클릭으로 내용물 접힘(축약 상태)을 토글한다.
    /// 탭 머리글 밖에서의 더블클릭은 무시한다.
    /// </summary>
    protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
    {
        // Tunneling preview, so the toggle happens even if an inner header control handles the
        // double-click.
        base.OnPreviewMouseDoubleClick(e);
        if (e.OriginalSource is not DependencyObject d)
        {
            return;
        }

        // Walks up from the clicked element; reaching this ribbon first means the click was
        // outside any tab header.
        for (DependencyObject? cur = d; cur is not null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (cur is TabItem)
            {
                // Handled stops the double-click from reaching content inside the header.
                IsCollapsed = !IsCollapsed;
                e.Handled = true;
                return;
            }

            // Stops at this ribbon so TabItems of an outer ribbon are not counted as hits.
            if (ReferenceEquals(cur, this))
            {
                return;
            }
        }
    }
}

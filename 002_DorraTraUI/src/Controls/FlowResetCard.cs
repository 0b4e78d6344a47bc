using System.Windows;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// 기능 설정에 붙는 "되돌리기" 카드. 누르면 확인을 한 번 거친 뒤
/// 화면 구성이나 설정을 되돌린다. 회색 영역을 쓴다.
/// </summary>
public class FlowResetCard : FlowAreaCard
{
    static FlowResetCard()
    {
        // Reuses the FlowAreaCard template instead of needing its own style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowResetCard),
            new FrameworkPropertyMetadata(typeof(FlowAreaCard)));
    }

    public FlowResetCard()
    {
        Area = FlowAreaHue.Gray;
        Icon = FlowIcons.Undo;
        Header = ResetStrings.RD_SectionTitle;
        // A reset card is never folded, so its buttons stay reachable.
        IsCollapsible = false;

        Section = new FlowResetSection();
        // A resource reference, so theme changes to the spacing apply live.
        Section.SetResourceReference(MarginProperty, "GapAllSM");
        Content = Section;
    }

    /// <summary>본문. 카드 바깥에서 동작·표시 상태를 맞출 때 쓴다.</summary>
    public FlowResetSection Section { get; }
}

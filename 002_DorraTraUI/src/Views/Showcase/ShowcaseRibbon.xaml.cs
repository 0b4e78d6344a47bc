/*
 * Handles the events of a ribbon demo screen and reports each action as a time-stamped line in the
 * status label. The swatch handlers keep the text-color split button's brush and dropdown state in
 * step, and three toggles mirror their checked state onto the ribbon's collapse, contextual-tab
 * and group-summary properties. The template test strips and reapplies the format group's template
 * three times. It then clicks the regenerated launcher part with a temporary counter attached, to
 * check that exactly one launcher notification arrives.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views.Showcase;

/// <summary>
/// 목업에 걸린 <see cref="FlowRibbon"/>·<see cref="FlowRibbonGroup"/>·
/// <see cref="FlowRibbonToggle"/>·<see cref="FlowRibbonSplitButton"/>를 직접 다뤄 본다.
/// </summary>
public partial class ShowcaseRibbon : UserControl
{
    public ShowcaseRibbon() => InitializeComponent();

    // ── 공용 ────────────────────────────────────────────────────────────

    private void Say(string message)
    {
        // Uses local time in 24-hour form, so a message at 2:05:09 PM reads "[14:05:09] …".
        StatusLabel.Text = $"[{DateTime.Now:HH:mm:ss}] {message}";
    }

    /// <summary>
    /// 누른 자리의 이름을 사람이 읽는 말로 꺼낸다. 리본 단추와 토글은 이름표로,
    /// 글자를 담은 컨트롤은 그 글자로, 이름이 붙은 요소는 그 이름으로, 그 밖의
    /// 컨트롤은 자기 타입 이름으로 갈음한다.
    /// </summary>
    private static string DescribeSender(object sender)
    {
        // The first matching arm wins. A ribbon button or toggle with a blank label falls through
        // to the later arms, ending at the type name.
        return sender switch
        {
            FlowRibbonButton b when !string.IsNullOrWhiteSpace(b.Label) => b.Label,
            FlowRibbonToggle t when !string.IsNullOrWhiteSpace(t.Label) => t.Label,
            ContentControl { Content: string s } when !string.IsNullOrWhiteSpace(s) => s,
            FrameworkElement f when !string.IsNullOrEmpty(f.Name) => f.Name,
            _ => sender.GetType().Name,
        };
    }

    // ── 명령과 드롭다운 ────────────────────────────────────────────────

    private void OnDemoCommand(object sender, RoutedEventArgs e)
    {
        Say($"{DescribeSender(sender)} 눌림");
    }

    private void OnApplySwatch(object sender, RoutedEventArgs e)
    {
        // Anything other than a solid brush, including null, is shown as "(없음)". A solid red brush
        // prints as "#FFFF0000".
        var which = TextColorSplit.SwatchBrush is SolidColorBrush b
            ? b.Color.ToString(CultureInfo.InvariantCulture)
            : "(없음)";
        Say($"글자 색 바로 적용 — {which}");
    }

    private void OnPickSwatch(object sender, RoutedEventArgs e)
    {
        // Only elements carrying a string Tag act as swatches; anything else returns early and
        // leaves the dropdown open.
        if (sender is not FrameworkElement { Tag: string color }) return;
        try
        {
            // An unparsable Tag lands in the catch below, and the previous swatch stays in place.
            TextColorSplit.SwatchBrush = (Brush)new BrushConverter().ConvertFromString(color)!;
            Say($"글자 색 고름 — {color}");
        }
        catch (FormatException fe)
        {
            DiagLog.Warn("ShowcaseRibbon.OnPickSwatch", $"{color} — {fe.Message}");
            Say($"색 값을 읽지 못했습니다 — {color}");
        }
        // Closes the dropdown whether or not the color parsed.
        TextColorSplit.IsDropdownOpen = false;
    }

    private void OnClearSwatch(object sender, RoutedEventArgs e)
    {
        // Stores null rather than a fallback brush, so the swatch slot is left blank.
        TextColorSplit.SwatchBrush = null!;
        TextColorSplit.IsDropdownOpen = false;
        Say("글자 색 지움 — 견본 자리는 비워 두고 흰색으로 칠하지 않는다");
    }

    private void OnDropdownOpening(object sender, RoutedEventArgs e)
    {
        Say($"{DescribeSender(sender)} 드롭다운 열림 — 여기서 목록을 그때그때 채울 수 있다");
    }

    private void OnLauncherClick(object sender, RoutedEventArgs e)
    {
        // If the sender is not a group or has no caption, the message falls back to "묶음".
        Say($"{(sender as FlowRibbonGroup)?.Caption ?? "묶음"} 자세히 설정(런처) 눌림");
    }

    // ── 접기 · 상황 탭 · 묶음 접기 ─────────────────────────────────────

    private void OnCollapseChanged(object sender, RoutedEventArgs e)
    {
        // The nullable check maps an unchecked or indeterminate state to false.
        DemoRibbon.IsCollapsed = CollapseToggle.IsChecked == true;
        Say(DemoRibbon.IsCollapsed
            ? "리본 접힘 — 탭 줄은 남는다(통째로 감추면 다시 펼 길이 사라진다)"
            : "리본 펼침");
    }

    private void OnContextualChanged(object sender, RoutedEventArgs e)
    {
        TableToolsTab.IsAvailable = ContextualToggle.IsChecked == true;
        Say(TableToolsTab.IsAvailable
            ? "상황 탭 '표 도구' 나타남"
            : "상황 탭 '표 도구' 사라짐 — 할 수 없는 일이면 비활성 탭을 남기지 않는다");
    }

    private void OnSummarizeChanged(object sender, RoutedEventArgs e)
    {
        FormatGroup.IsSummarized = SummarizeToggle.IsChecked == true;
        Say(FormatGroup.IsSummarized
            ? "서식 묶음 접힘 — 폭이 모자랄 때 묶음이 단추 하나로 줄어든다"
            : "서식 묶음 펼침");
    }

    // ── 템플릿 재적용 ───────────────────────────────────────────────────

    /// <summary>
    /// 서식 묶음의 템플릿을 세 번 벗기고 다시 입힌 뒤, 새로 만들어진
    /// <c>PART_Launcher</c>를 눌러 런처 알림이 꼭 한 번만 오는지 확인한다.
    /// </summary>
    private void OnReapplyTemplate(object sender, RoutedEventArgs e)
    {
        var fired = 0;
        RoutedEventHandler counter = (_, _) => fired++;
        // Kept so that every round can restore the same template; the null case is handled before
        // any stripping starts.
        var original = FormatGroup.Template;
        if (original is null)
        {
            ReapplyResult.Text = "템플릿이 아직 적용되지 않았습니다 — 화면이 그려진 뒤 다시 누르세요.";
            return;
        }
        try
        {
            // 템플릿을 세 차례 벗기고 다시 입힌다.
            for (var i = 0; i < 3; i++)
            {
                // Each round applies an empty template and then the original, so the group's parts
                // are torn down and rebuilt.
                FormatGroup.Template = null!;
                FormatGroup.ApplyTemplate();
                FormatGroup.Template = original;
                FormatGroup.ApplyTemplate();
                // Forces a layout pass so each rebuilt tree is measured before the next round.
                FormatGroup.UpdateLayout();
            }
        }
        catch (InvalidOperationException ex)
        {
            DiagLog.Warn("ShowcaseRibbon.OnReapplyTemplate", $"{ex}");
            ReapplyResult.Text = $"실패 — 템플릿 재적용에서 예외: {ex.Message}";
            return;
        }

        // 다시 만들어진 PART_Launcher를 눌러 런처 알림이 몇 번 오는지 센다.
        // 세는 처리기는 잠깐만 걸었다가 곧바로 뺀다.
        FormatGroup.LauncherClick += counter;
        try
        {
            // The part is looked up in the group's current template instance, which is the one
            // built by the last round.
            if (FormatGroup.Template.FindName("PART_Launcher", FormatGroup) is ButtonBase newLauncher)
            {
                // Raises Click in code, with no mouse input, and counts the LauncherClick
                // notifications the group passes on.
                newLauncher.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            else
            {
                ReapplyResult.Text = $"{3}회 재적용은 통과. 다만 PART_Launcher 를 찾지 못해 발화 횟수는 세지 못했습니다.";
                return;
            }
        }
        finally
        {
            // Detaches the counter even if raising the event throws, so repeated presses never
            // stack counters.
            FormatGroup.LauncherClick -= counter;
        }

        // Zero notifications and more than one both count as failure.
        ReapplyResult.Text = fired == 1
            ? $"통과 — {3}회 재적용 후에도 예외 없음, 런처 발화 {fired}회(기대 1회)"
            : $"실패 — 런처가 {fired}회 발화했습니다(기대 1회). 구독 해제가 빠졌을 수 있습니다.";
        Say($"템플릿 {3}회 재적용 — 런처 발화 {fired}회");
    }
}

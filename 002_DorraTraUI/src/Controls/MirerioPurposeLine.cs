using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// 화면이 "여기서 무엇을 하나 + (필요하면) 보통 순서"를 답하는 줄.
/// 라벨 알약 + 목적 한 줄, 순서가 주어지면 그 아래에 작은 글씨로 한 줄을 더한다.
/// </summary>
public static class MirerioPurposeLine
{
    /// <summary>첫 줄 라벨(기본 "여기서 하는 일"). 호출부가 label 을 주지 않을 때 쓰인다.</summary>
    public static string DefaultLabel { get; set; } = "여기서 하는 일";

    /// <summary>목적 줄을 만들고 목적 문장을 AutomationProperties.Name 으로 건다. 순서가 있으면 두 번째 줄로 붙인다.</summary>
    public static FrameworkElement Create(string what, string? how = null, string? label = null)
    {
        // 라벨은 BrandSubtleBrush 알약 안의 텍스트로 둔다.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            // 첫 줄 라벨은 기본값 또는 호출부 지정 값이다.
            Child = new TextBlock { Text = label ?? DefaultLabel, FontSize = 11, FontWeight = FontWeights.SemiBold }
        };
        badge.SetResourceReference(Border.BackgroundProperty, "BrandSubtleBrush");
        ((TextBlock)badge.Child!).SetResourceReference(TextBlock.ForegroundProperty, "BrandTextBrush");
        var whatText = new TextBlock { Text = what, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        whatText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        // The badge is docked left and added first; with LastChildFill the purpose text takes the
        // rest of the row and wraps there.
        DockPanel.SetDock(badge, Dock.Left);
        var row = new DockPanel { LastChildFill = true };
        row.Children.Add(badge);
        row.Children.Add(whatText);

        var line = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 2, 0, 8),
            Child = row
        };
        line.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        line.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

        // Screen readers announce the purpose sentence as the name of the whole line rather than
        // reading the badge label.
        AutomationNameFor(line, what);

        // Blank or whitespace-only order text returns just the bordered line, so callers get a
        // Border or a StackPanel depending on input.
        if (string.IsNullOrWhiteSpace(how))
            return line;

        var stack = new StackPanel { Children = { line } };
        var howText = new TextBlock
        {
            Text = how,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, -4, 0, 8),
            FontSize = 11
        };
        howText.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
        stack.Children.Add(howText);
        return stack;
    }

    /// <summary>화면 문장을 (목적, 보통 순서) 두 줄로 — 목적 머리말("여기서 하는 일: " 등)은 떼어 낸다. 순서가 없으면 순서 값은 null.</summary>
    public static (string What, string? How) Split(string s)
    {
        // Every matching header is stripped in turn, so stacked headers come off too, but only
        // when they start the string.
        foreach (var lead in new[] { "여기서 하는 일: ", "What this does: ", "What you do here: " })
            if (s.StartsWith(lead, StringComparison.Ordinal))
                s = s[lead.Length..];
        // " 보통 순서:" is checked before " 순서:", which it contains, so the longer header wins. Only a
        // leading space counts, and a header at index 0 is ignored.
        foreach (var pat in new[] { " 보통 순서:", " 순서:", " Usual order:", " Order:" })
        {
            var i = s.IndexOf(pat, StringComparison.Ordinal);
            if (i > 0)
                // 앞 공백만 떼고 순서 머리말은 둘째 줄에 남긴다.
                return (s[..i].TrimEnd(), s[(i + 1)..].Trim());
        }
        return (s, null);
    }

    /// <summary>UIA Name 에 목적 문장을 건다.</summary>
    private static void AutomationNameFor(DependencyObject d, string text) => AutomationProperties.SetName(d, text);
}

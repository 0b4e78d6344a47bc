/*
 * Vertical label that rebuilds its Content on each Text change. A string containing any Hangul,
 * kana or CJK character becomes a centered column with one TextBlock per text element and spacers
 * for whitespace. Anything else, including non-string content, is shown in a ContentPresenter
 * rotated 90 degrees.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

public class FlowVerticalText : ContentControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(object), typeof(FlowVerticalText), new PropertyMetadata(null, delegate (DependencyObject d, DependencyPropertyChangedEventArgs _)
    {
        ((FlowVerticalText)d).Rebuild();
    }));

    /// <summary>
    /// A plain property, not a dependency property, so changing it does not trigger a rebuild; it
    /// takes effect at the next Text change.
    /// </summary>
    public double SpaceGap { get; set; } = 4.0;

    public object? Text
    {
        get => (object?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    static FlowVerticalText()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(FlowVerticalText), new FrameworkPropertyMetadata(false));
        Control.IsTabStopProperty.OverrideMetadata(typeof(FlowVerticalText), new FrameworkPropertyMetadata(false));
    }

    public FlowVerticalText()
    {
        // 스택 컴포넌트가 가운데에 오도록 중앙 정렬
        HorizontalContentAlignment = HorizontalAlignment.Center;
    }

    /// <summary>
    /// 세로 스택 렌더 여부 판정. 한글·CJK는 90도 회전 시 기울어진 글리프가 되어
    /// 가독성이 낮으므로 요소별 세로 스택으로 바꾼다. 그 외 텍스트는 90도 회전한다.
    /// </summary>
    public static bool ShouldStack(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // One matching character anywhere is enough, e.g. "OK 확인" stacks.
        foreach (char ch in text)
        {
            // Each test subtracts the range start and compares as unsigned, so a character below
            // the start wraps to a huge value and fails. For example, 0xAC00 gives 0 and matches,
            // while 0xABFF wraps and does not.
            if ((uint)(ch - 0xAC00) <= 0x2BAFu    // 한글 음절
                || (uint)(ch - 0x1100) <= 0x00FFu  // 한글 자모
                || (uint)(ch - 0x3130) <= 0x005Fu  // 한글 호환 자모
                || (uint)(ch - 0x3040) <= 0x00BFu  // 일본어
                || (uint)(ch - 0x3400) <= 0x19BFu  // CJK 확장 A
                || (uint)(ch - 0x4E00) <= 0x51FFu  // CJK 통합 한자 본체
                || (uint)(ch - 0xF900) <= 0x01FFu) // CJK 호환 한자
            {
                return true;
            }
        }
        return false;
    }

    private void Rebuild()
    {
        if (Text is string text && ShouldStack(text))
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Text elements keep surrogate pairs and combining sequences in one cell, and trimming
            // first drops leading and trailing spaces. Example: "가 나" yields "가", a Border
            // SpaceGap high, then "나".
            foreach (string element in Elements(StringInfo.GetTextElementEnumerator(text.Trim())))
            {
                if (string.IsNullOrWhiteSpace(element))
                {
                    panel.Children.Add(new Border { Height = SpaceGap });
                }
                else
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = element,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center
                    });
                }
            }

            Content = panel;
            return;
        }

        // A LayoutTransform rather than a RenderTransform, so layout measures the rotated size.
        Content = new ContentPresenter
        {
            Content = Text,
            HorizontalAlignment = HorizontalAlignment.Center,
            LayoutTransform = new RotateTransform(90.0)
        };
    }

    /// <summary>
    /// Adapts the enumerator to a sequence; enumerating it consumes the enumerator.
    /// </summary>
    private static IEnumerable<string> Elements(TextElementEnumerator e)
    {
        while (e.MoveNext())
        {
            yield return e.GetTextElement();
        }
    }
}

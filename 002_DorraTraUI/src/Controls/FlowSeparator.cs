/*
 * A Separator whose only code points the default style key at its own type, so a theme style keyed
 * by FlowSeparator applies.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// 細分隔線 — 使用自己預設樣式的 <see cref="Separator"/>。
/// </summary>
public class FlowSeparator : Separator
{
    static FlowSeparator()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowSeparator),
            new FrameworkPropertyMetadata(typeof(FlowSeparator))
        );
    }
}

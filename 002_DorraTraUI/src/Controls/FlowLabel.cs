using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// A localized text caption attached to a field — the <see cref="Label"/> counterpart to
/// <see cref="FlowButton"/>. A skinnable subclass rather than generic content styling: its
/// <see cref="Size"/> axis tracks the sibling control it captions, so a Sm field reads with a
/// smaller label instead of being forced to one global caption size.
/// </summary>
public class FlowLabel : Label
{
    /// <summary>
    /// Defaults to Base; the default style decides what each size actually changes.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowLabel),
            new PropertyMetadata(FlowControlSize.Base));

    static FlowLabel()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowLabel),
            new FrameworkPropertyMetadata(typeof(FlowLabel)));
    }

    public FlowControlSize Size
    {
        get => (FlowControlSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
}

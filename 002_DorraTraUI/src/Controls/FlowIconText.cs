using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Text elements that can carry one of the smooth FlowIcon line icons. Prefer Flow vector geometry over
/// an emoji or substituted font glyph: several UI fonts do not contain emoji status marks at all.
/// </summary>
public class FlowIconText : StackPanel
{
    /// <summary>
    /// Starts collapsed, because Sync shows it only when there is a geometry to draw. Its margin of
    /// 6 spaces it from the text.
    /// </summary>
    private readonly FlowIcon _icon = new()
    {
        Size = 14,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 6, 0),
        Visibility = Visibility.Collapsed
    };
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center };
    public FlowIconText()
    {
        Orientation = Orientation.Horizontal;
        Children.Add(_icon);
        Children.Add(_text);
    }

    public TextBlock TextBlock => _text;
    public string? Text { get => (string?)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Geometry? Icon { get => (Geometry?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public FlowStatusKind? Status { get => (FlowStatusKind?)GetValue(StatusProperty); set => SetValue(StatusProperty, value); }
    public FlowIconTone Tone { get => (FlowIconTone)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }
    public double IconSize { get => (double)GetValue(IconSizeProperty); set => SetValue(IconSizeProperty, value); }
    public TextWrapping TextWrapping { get => (TextWrapping)GetValue(TextWrappingProperty); set => SetValue(TextWrappingProperty, value); }

    void Sync()
    {
        // A null Text becomes an empty string.
        _text.Text = Text ?? string.Empty;
        // An explicit Icon wins over the status icon.
        var icon = Icon ?? IconFor(Status);
        _icon.Data = icon;
        // An explicit Tone wins. Otherwise the tone comes from the status, and with no status it
        // stays Auto, so the icon's own layers decide.
        _icon.Tone = Tone != FlowIconTone.Auto ? Tone : ToneFor(Status);
        // Collapsed when there is no geometry, so the empty icon takes no space and leaves no
        // margin before the text.
        _icon.Visibility = icon is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Semantic vector icon for a run status.</summary>
    public static Geometry? IconFor(FlowStatusKind? kind) => kind switch
    {
        FlowStatusKind.Success => FlowIcons.Success,
        FlowStatusKind.Error => FlowIcons.Error,
        FlowStatusKind.Warning => FlowIcons.Warning,
        FlowStatusKind.Info => FlowIcons.Info,
        _ => null
    };

    /// <summary>
    /// Maps an inline status/notification icon to a <see cref="FlowIconTone"/> so it keeps its own hue — green
    /// pass, amber caution, blue info — instead of recoloring with whatever surface it sits near. Plain icon
    /// rows (no status) stay neutral (<see cref="FlowIconTone.Auto"/>).
    /// </summary>
    public static FlowIconTone ToneFor(FlowStatusKind? kind) => kind switch
    {
        FlowStatusKind.Success => FlowIconTone.Green,
        FlowStatusKind.Error => FlowIconTone.Rose,
        FlowStatusKind.Warning => FlowIconTone.Amber,
        FlowStatusKind.Info => FlowIconTone.Blue,
        _ => FlowIconTone.Auto
    };

    /// <summary>
    /// Replace a TextBlock's inlines with an optional smooth FlowIcon status/action glyph + tone-colored text.
    /// </summary>
    public static void Apply(TextBlock target, FlowStatusKind? kind, string? text)
    {
        // The status sets both the glyph and its hue. A null status gives text only.
        Apply(target, IconFor(kind), text, ToneFor(kind));
    }

    /// <summary>
    /// Replace a TextBlock's inlines with an optional FlowIcon vector + tone-colored text.
    /// </summary>
    public static void Apply(TextBlock target, Geometry? icon, string? text, FlowIconTone tone = FlowIconTone.Auto)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Clears all existing inlines, including text set earlier or any other content.
        target.Inlines.Clear();
        if (icon != null)
        {
            var vec = new FlowIcon
            {
                Data = icon,
                Tone = tone,
                Size = Math.Round(target.FontSize + 2),
                Margin = new Thickness(0, 0, 5, 0)
            };
            // Center baseline alignment lines the icon up with the middle of the text line, not
            // its baseline.
            target.Inlines.Add(new InlineUIContainer(vec) { BaselineAlignment = BaselineAlignment.Center });
        }
        target.Inlines.Add(new Run(text ?? string.Empty));
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(FlowIconText),
            new PropertyMetadata(null, (d, _) => ((FlowIconText)d).Sync()));
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowIconText),
            new PropertyMetadata(null, (d, _) => ((FlowIconText)d).Sync()));
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(FlowStatusKind?), typeof(FlowIconText),
            new PropertyMetadata(null, (d, _) => ((FlowIconText)d).Sync()));
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(FlowIconTone), typeof(FlowIconText),
            new PropertyMetadata(FlowIconTone.Auto, (d, _) => ((FlowIconText)d).Sync()));
    /// <summary>
    /// Sets the inner icon's Size directly, without Sync, because size does not affect the choice
    /// of icon or tone.
    /// </summary>
    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(FlowIconText),
            new PropertyMetadata(14.0, (d, e) => ((FlowIconText)d)._icon.Size = (double)e.NewValue));
    public static readonly DependencyProperty TextWrappingProperty =
        DependencyProperty.Register(nameof(TextWrapping), typeof(TextWrapping), typeof(FlowIconText),
            new PropertyMetadata(TextWrapping.NoWrap, (d, e) => ((FlowIconText)d)._text.TextWrapping = (TextWrapping)e.NewValue));
}

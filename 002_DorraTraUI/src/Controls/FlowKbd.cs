using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>One element of a keyboard-shortcut sequence: either a <b>key cap</b> (e.g.
/// "Ctrl") or a <b>separator</b> between caps (e.g. "+").</summary>
/// <param name="Text">The label to display.</param>
/// <param name="IsSeparator">true for the connector between caps; false for a key cap.</param>
public sealed record KbdToken(string Text, bool IsSeparator);

/// <summary>
/// The <b>Kbd family — keyboard shortcut display</b>: a repeated horizontal pattern
/// — keycap, separator, keycap, separator, keycap.
/// </summary>
/// <remarks>
/// <para>A shortcut's shape (how many caps, how many separators) is <i>content</i>, not a fixed
/// layout — "Ctrl+S" is two caps and one separator; "Ctrl+Shift+Alt+F5" is four caps and three
/// separators.</para>
/// <para>This control therefore parses the <see cref="Shortcut"/> string into an alternating
/// <see cref="KbdToken"/> list (cap, sep, cap, sep, …) and renders it through a standard
/// <see cref="ItemsControl"/> — so no cap count is hardcoded anywhere, and an empty shortcut
/// simply shows nothing.</para>
/// </remarks>
public class FlowKbd : ItemsControl
{
    /// <summary>The characters recognised when splitting <see cref="Shortcut"/>: "+", "·"
    /// (U+00B7), space and tab.</summary>
    private static readonly char[] ShortcutSeparators = ['+', '·', ' ', '\t'];

    /// <summary>The raw shortcut string (e.g. "Ctrl+S", "Ctrl+Shift+Alt+F5"). Splits into
    /// alternating cap/separator <see cref="KbdToken"/>s on '+' (or whitespace). Empty ⇒ nothing
    /// renders.</summary>
    public static readonly DependencyProperty ShortcutProperty =
        DependencyProperty.Register(
            nameof(Shortcut), typeof(string), typeof(FlowKbd),
            new PropertyMetadata(string.Empty, OnShortcutChanged));

    /// <summary>The connector glyph between caps. Default "+"; some UIs use "·" (U+00B7) instead.
    /// Changing it rebuilds the parsed token list.</summary>
    public static readonly DependencyProperty SeparatorProperty =
        DependencyProperty.Register(
            nameof(Separator), typeof(string), typeof(FlowKbd),
            new PropertyMetadata("+", OnSeparatorChanged));

    static FlowKbd()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowKbd),
            new FrameworkPropertyMetadata(typeof(FlowKbd)));
    }

    /// <summary>Shortcut string to render, e.g. "Ctrl+S".</summary>
    public string Shortcut
    {
        get => (string)GetValue(ShortcutProperty);
        set => SetValue(ShortcutProperty, value);
    }

    /// <summary>Separator glyph placed between caps. Default "+"; some UIs use "·".</summary>
    public string Separator
    {
        get => (string)GetValue(SeparatorProperty);
        set => SetValue(SeparatorProperty, value);
    }

    /// <summary>The token list derives from <see cref="Shortcut"/> and <see cref="Separator"/>
    /// alone, so it is rebuilt whenever either changes.</summary>
    private static void OnShortcutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Both callbacks rebuild the whole list. ItemsSource is replaced, not mutated, so item
        // containers are regenerated.
        if (d is FlowKbd kbd) kbd.RebuildTokens();
    }

    private static void OnSeparatorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowKbd kbd) kbd.RebuildTokens();
    }

    /// <summary>Splits <see cref="Shortcut"/> on <see cref="ShortcutSeparators"/>, trims each
    /// piece, and emits the alternating cap / separator / cap / … token list wired to
    /// <c>ItemsSource</c>. The inserted separator text is the live <see cref="Separator"/> value,
    /// not the character the chord used — so "Ctrl·S" still renders "+" when
    /// <see cref="Separator"/> is left at its default.</summary>
    private void RebuildTokens()
    {
        // A binding can push null despite the default, so null is treated as empty.
        var shortcut = Shortcut ?? string.Empty;
        var separatorText = Separator ?? "+";
        var tokens = new List<KbdToken>();

        if (!string.IsNullOrWhiteSpace(shortcut))
        {
            // Mixed or repeated separators collapse, because empty pieces are removed. For
            // example, "Ctrl + +S" gives two caps and one separator. A literal "+" key therefore
            // cannot be shown as a cap.
            var parts = shortcut.Split(ShortcutSeparators,
                StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < parts.Length; i++)
            {
                // A separator is placed only between caps, so there are never leading or trailing
                // separators and the list length is always 2n−1 for n caps.
                if (i > 0) tokens.Add(new KbdToken(separatorText, true));
                // The trim is a precaution, because space and tab are already split points.
                tokens.Add(new KbdToken(parts[i].Trim(), false));
            }
        }

        // An empty list, not null, keeps ItemsSource set, so the control shows no items rather
        // than falling back to the Items collection.
        ItemsSource = tokens;
    }

    /// <summary>Hands back a <see cref="FlowKbdKey"/> as the container for each item.</summary>
    protected override DependencyObject GetContainerForItemOverride() => new FlowKbdKey();

    /// <summary>Mirror of <see cref="GetContainerForItemOverride"/> — an item that already is a
    /// <see cref="FlowKbdKey"/> is not wrapped again.</summary>
    protected override bool IsItemItsOwnContainerOverride(object item) => item is FlowKbdKey;
}

/// <summary>The container FlowKbd creates for each token; its look comes from its default
/// style.</summary>
public sealed class FlowKbdKey : ContentControl
{
    /// <summary>
    /// Defaults to square corners; any rounding is left to the style or the caller.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(FlowKbdKey),
            new PropertyMetadata(new CornerRadius(0)));

    static FlowKbdKey()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowKbdKey),
            new FrameworkPropertyMetadata(typeof(FlowKbdKey)));
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

/// <summary>Picks the cap template for <see cref="KbdToken.IsSeparator"/> false and the separator
/// template for true.</summary>
public sealed class KbdTokenTemplateSelector : DataTemplateSelector
{
    /// <summary>Template applied to a key token (cap).</summary>
    public DataTemplate? KeyTemplate { get; set; }

    /// <summary>Template applied to a separator token (connector glyph).</summary>
    public DataTemplate? SeparatorTemplate { get; set; }

    /// <summary>Discriminator is <see cref="KbdToken.IsSeparator"/>, nothing else; a missing
    /// template falls back to the base selector.</summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container) =>
        item is KbdToken { IsSeparator: true } ? (SeparatorTemplate ?? base.SelectTemplate(item, container))
                                               : (KeyTemplate ?? base.SelectTemplate(item, container));
}

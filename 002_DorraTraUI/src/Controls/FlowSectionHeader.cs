/*
 * A lookless Control that only exposes Title, Subtitle, Icon and Variant for its default style to
 * render. No property has a change callback, and the class contains no logic beyond pointing its
 * default style key at its own type, so all layout and the differences between variants come from
 * the theme.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 區塊標題條 — 一個圖示 + 標題文字 + (可選 subtitle)。
/// 外觀由預設樣式依 <see cref="Variant"/> 決定。
/// </summary>
public class FlowSectionHeader : Control
{
    /// <summary>
    /// Defaults to an empty string rather than null, so template bindings always get a string.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(FlowSectionHeader), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Also defaults to empty. Nothing in this class reacts to it, so whether an empty subtitle is
    /// hidden is decided by the style.
    /// </summary>
    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(FlowSectionHeader), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Defaults to null; the class does no drawing itself and leaves the geometry to the template.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(Geometry), typeof(FlowSectionHeader), new PropertyMetadata(null));

    /// <summary>款式 — 預設「AccentBar」。</summary>
    public static readonly DependencyProperty VariantProperty = DependencyProperty.Register(
        nameof(Variant), typeof(FlowSectionHeaderVariant), typeof(FlowSectionHeader),
        new PropertyMetadata(FlowSectionHeaderVariant.AccentBar));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>圖示 geometry（StreamGeometry / Geometry 都可）。null → 不畫。</summary>
    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>款式：`AccentBar`（預設）或其他 <see cref="FlowSectionHeaderVariant"/>。</summary>
    public FlowSectionHeaderVariant Variant
    {
        get => (FlowSectionHeaderVariant)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    /// <summary>
    /// Redirects DefaultStyleKey so the theme style keyed by FlowSectionHeader applies instead of
    /// the one for Control.
    /// </summary>
    static FlowSectionHeader()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowSectionHeader),
            new FrameworkPropertyMetadata(typeof(FlowSectionHeader))
        );
    }
}

/*
 * An Expander adds extra header slots (Count, Meta, HeaderActions, HeaderToolTip) and shape
 * properties for its template. It starts expanded and is not focusable itself. Keyboard toggling
 * is attached to the templated header ToggleButton, where OnApplyTemplate moves a PreviewKeyDown
 * handler from any previous header part to the new one. Enter flips the state, Left collapses and
 * Right expands. ColorChangedEventArgs carries a single Color for a color-change event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

[TemplatePart(Name = HeaderSitePartName, Type = typeof(ToggleButton))]
public class FlowCollapsibleSection : Expander
{
    /// <summary>
    /// This name is used both by the TemplatePart attribute and by the lookup in OnApplyTemplate,
    /// so the template's toggle button must carry it for keyboard handling to attach.
    /// </summary>
    public const string HeaderSitePartName = "HeaderSite";

    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(
            nameof(Count),
            typeof(object),
            typeof(FlowCollapsibleSection),
            new PropertyMetadata(null));

    public static readonly DependencyProperty MetaProperty =
        DependencyProperty.Register(
            nameof(Meta),
            typeof(object),
            typeof(FlowCollapsibleSection),
            new PropertyMetadata(null));

    public static readonly DependencyProperty HeaderActionsProperty =
        DependencyProperty.Register(
            nameof(HeaderActions),
            typeof(object),
            typeof(FlowCollapsibleSection),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius),
            typeof(CornerRadius),
            typeof(FlowCollapsibleSection),
            new PropertyMetadata(new CornerRadius(0)));

    public static readonly DependencyProperty HeaderPaddingProperty =
        DependencyProperty.Register(
            nameof(HeaderPadding),
            typeof(Thickness),
            typeof(FlowCollapsibleSection),
            new PropertyMetadata(new Thickness(0)));

    public static readonly DependencyProperty HeaderToolTipProperty =
        DependencyProperty.Register(
            nameof(HeaderToolTip),
            typeof(object),
            typeof(FlowCollapsibleSection),
            new PropertyMetadata(null));

    private ToggleButton? _headerSite;

    /// <summary>
    /// IsExpanded defaults to true and binds two-way by default. Focusable is false, so the section
    /// itself takes no focus and key handling relies on the header part.
    /// </summary>
    static FlowCollapsibleSection()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowCollapsibleSection),
            new FrameworkPropertyMetadata(typeof(FlowCollapsibleSection)));

        // Sections start expanded.
        IsExpandedProperty.OverrideMetadata(
            typeof(FlowCollapsibleSection),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        FocusableProperty.OverrideMetadata(
            typeof(FlowCollapsibleSection),
            new FrameworkPropertyMetadata(false));
    }

    public object? Count
    {
        get => GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public object? Meta
    {
        get => GetValue(MetaProperty);
        set => SetValue(MetaProperty, value);
    }

    public object? HeaderActions
    {
        get => GetValue(HeaderActionsProperty);
        set => SetValue(HeaderActionsProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public Thickness HeaderPadding
    {
        get => (Thickness)GetValue(HeaderPaddingProperty);
        set => SetValue(HeaderPaddingProperty, value);
    }

    public object? HeaderToolTip
    {
        get => GetValue(HeaderToolTipProperty);
        set => SetValue(HeaderToolTipProperty, value);
    }

    /// <summary>
    /// Null until a template is applied, and also null if the template has no ToggleButton under
    /// HeaderSitePartName.
    /// </summary>
    public ToggleButton? HeaderSite => _headerSite;

    public override void OnApplyTemplate()
    {
        // The handler is detached from the old part before base.OnApplyTemplate, so a re-applied
        // template does not leave a stale or doubled subscription.
        if (_headerSite is not null)
            _headerSite.PreviewKeyDown -= OnHeaderKeyDown;

        base.OnApplyTemplate();
        _headerSite = GetTemplateChild(HeaderSitePartName) as ToggleButton;

        if (_headerSite is not null)
            _headerSite.PreviewKeyDown += OnHeaderKeyDown;
    }

    /// <summary>
    /// Left and Right are marked handled only when they change the state. Left on a collapsed
    /// section or Right on an expanded one stays unhandled and keeps its default behaviour.
    /// </summary>
    private void OnHeaderKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                IsExpanded = !IsExpanded;
                e.Handled = true;
                break;
            case Key.Left when IsExpanded:
                IsExpanded = false;
                e.Handled = true;
                break;
            case Key.Right when !IsExpanded:
                IsExpanded = true;
                e.Handled = true;
                break;
        }
    }
}

/// <summary>
/// Immutable: NewColor is set only through the constructor.
/// </summary>
public sealed class ColorChangedEventArgs : EventArgs
{
    public Color NewColor { get; }
    public ColorChangedEventArgs(Color newColor) => NewColor = newColor;
}

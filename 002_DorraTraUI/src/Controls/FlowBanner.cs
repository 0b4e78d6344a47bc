/*
 * Defines a templated banner whose content, action labels, commands and look are exposed as
 * dependency properties for a style to bind to. Visibility is driven by IsOpen, which defaults to
 * true and binds two-way, so the host's source follows the banner. When the template supplies a
 * PART_CloseButton, its click sets IsOpen to false. The IsOpen change callback turns every
 * transition to false into one Dismissed notification, whether it comes from that button, a setter
 * or a binding. The close button only works after OnApplyTemplate has run, since that is where its
 * click handler is wired.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorraTra.UI.Controls;

/// <summary>
/// Notification banner with a variant, title/description, and primary/secondary action slots.
/// A close control and the <see cref="Dismissed"/> notification handle dismissal.
/// </summary>
public class FlowBanner : ContentControl
{
    /// <summary>
    /// Variant falls back to Info when never set; the string properties below default to empty
    /// strings rather than null, so templates can bind them without null handling.
    /// </summary>
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(FlowBannerVariant), typeof(FlowBanner),
            new PropertyMetadata(FlowBannerVariant.Info));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowBanner),
            new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowBanner),
            new PropertyMetadata(string.Empty));
    /// <summary>
    /// Defaults are IsDismissible false and ShowIcon true; this class only stores these values and
    /// never reads them itself.
    /// </summary>
    public static readonly DependencyProperty IsDismissibleProperty =
        DependencyProperty.Register(nameof(IsDismissible), typeof(bool), typeof(FlowBanner), new PropertyMetadata(false));
    public static readonly DependencyProperty ShowIconProperty =
        DependencyProperty.Register(nameof(ShowIcon), typeof(bool), typeof(FlowBanner), new PropertyMetadata(true));
    /// <summary>** TWO-WAY** show/hide; notifies <see cref="Dismissed"/> on close.</summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(FlowBanner),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));
    public static readonly DependencyProperty PrimaryActionTextProperty =
        DependencyProperty.Register(nameof(PrimaryActionText), typeof(string), typeof(FlowBanner),
            new PropertyMetadata(string.Empty));
    /// <summary>
    /// Both command properties default to null, and this class never executes them, so running them
    /// is left to whatever the template binds them to.
    /// </summary>
    public static readonly DependencyProperty PrimaryActionCommandProperty =
        DependencyProperty.Register(nameof(PrimaryActionCommand), typeof(System.Windows.Input.ICommand), typeof(FlowBanner),
            new PropertyMetadata(null));
    public static readonly DependencyProperty SecondaryActionTextProperty =
        DependencyProperty.Register(nameof(SecondaryActionText), typeof(string), typeof(FlowBanner),
            new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty SecondaryActionCommandProperty =
        DependencyProperty.Register(nameof(SecondaryActionCommand), typeof(System.Windows.Input.ICommand), typeof(FlowBanner),
            new PropertyMetadata(null));
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowBanner),
            new PropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// The template must give its close button this name for OnApplyTemplate to find it; any
    /// ButtonBase qualifies.
    /// </summary>
    private const string PartCloseButton = "PART_CloseButton";

    /// <summary>
    /// Remembers the currently wired close button so a later template change can unhook it; stays
    /// null when the template has no matching part.
    /// </summary>
    private ButtonBase? _closeButton;

    static FlowBanner()
    {
        // Points the default style lookup at FlowBanner, so the theme style keyed on this type
        // supplies the template.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowBanner),
            new FrameworkPropertyMetadata(typeof(FlowBanner)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Unhook the previous button first; otherwise a re-applied template would leave the old
        // button still closing the banner, and reusing the same button would subscribe the handler
        // twice.
        if (_closeButton != null) _closeButton.Click -= OnCloseClick;
        _closeButton = GetTemplateChild(PartCloseButton) as ButtonBase;
        if (_closeButton != null) _closeButton.Click += OnCloseClick;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // SetCurrentValue changes the value without replacing a binding on IsOpen, so the two-way
        // binding pushes false back to its source and the banner can be reopened from there.
        SetCurrentValue(IsOpenProperty, false);
        e.Handled = true;
    }

    /// <summary>Semantic variant the whole bar adopts.</summary>
    public FlowBannerVariant Variant
    {
        get => (FlowBannerVariant)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
    public bool IsDismissible
    {
        get => (bool)GetValue(IsDismissibleProperty);
        set => SetValue(IsDismissibleProperty, value);
    }
    public bool ShowIcon
    {
        get => (bool)GetValue(ShowIconProperty);
        set => SetValue(ShowIconProperty, value);
    }

    /// <summary>Whether the banner is shown. Setting false (including via the close control) fires <see cref="Dismissed"/>.</summary>
    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a real change reaches this callback, so setting false while already closed raises
        // nothing, and reopening with true raises nothing either.
        if (d is FlowBanner banner && (bool)e.NewValue == false)
            banner.Dismissed?.Invoke(banner, EventArgs.Empty);
    }

    /// <summary>Notifies the host that the banner was closed (transition of <see cref="IsOpen"/> to false).</summary>
    public event EventHandler? Dismissed;
    /// <summary>Label of the optional primary action.</summary>
    public string PrimaryActionText
    {
        get => (string)GetValue(PrimaryActionTextProperty);
        set => SetValue(PrimaryActionTextProperty, value);
    }
    /// <summary>Invoked when the primary action is clicked.</summary>
    public System.Windows.Input.ICommand? PrimaryActionCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(PrimaryActionCommandProperty);
        set => SetValue(PrimaryActionCommandProperty, value);
    }
    /// <summary>Label of the optional secondary action.</summary>
    public string SecondaryActionText
    {
        get => (string)GetValue(SecondaryActionTextProperty);
        set => SetValue(SecondaryActionTextProperty, value);
    }
    /// <summary>Invoked when the secondary action is clicked.</summary>
    public System.Windows.Input.ICommand? SecondaryActionCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(SecondaryActionCommandProperty);
        set => SetValue(SecondaryActionCommandProperty, value);
    }
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

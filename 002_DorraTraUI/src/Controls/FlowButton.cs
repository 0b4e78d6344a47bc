/*
 * A WPF button that adds variant, size, icon, loading and corner-radius properties for its default
 * style to render, keeps MinWidth from exceeding an explicit Width or, for icon-only buttons, the
 * Height, ignores clicks while loading, and gives icon-only buttons an automation name taken from
 * the ToolTip. Changes to Width, Height, Icon or Content each re-run the MinWidth coercion, so the
 * result stays correct whichever of them is set last.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

public class FlowButton : Button
{
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(FlowButtonVariant), typeof(FlowButton),
            new PropertyMetadata(FlowButtonVariant.Secondary));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowButton),
            new PropertyMetadata(FlowControlSize.Base));

    /// <summary>
    /// A new or cleared Icon can change IsIconOnly, so MinWidth is coerced again to apply or drop
    /// the Height cap.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowButton),
            new PropertyMetadata(null, (d, _) => d.CoerceValue(MinWidthProperty)));

    public static readonly DependencyProperty IconSizeProperty =
        DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(FlowButton),
            new PropertyMetadata(14.0));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(FlowButton),
            new PropertyMetadata(false));

    /// <summary>
    /// Each button gets a default corner radius of 4 on all corners unless the style or caller sets
    /// another.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowButton),
            new PropertyMetadata(new CornerRadius(4)));

    static FlowButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowButton),
            new FrameworkPropertyMetadata(typeof(FlowButton)));

        // MinWidth is coerced so it never exceeds an explicit Width, and for
        // icon-only buttons never exceeds Height; Width and Height changes
        // re-run that coercion. Tooltips are shown on disabled buttons too.
        MinWidthProperty.OverrideMetadata(typeof(FlowButton),
            new FrameworkPropertyMetadata(0.0, null, (d, v) => CoerceMinWidth(d, v)));
        WidthProperty.OverrideMetadata(typeof(FlowButton),
            new FrameworkPropertyMetadata(double.NaN, (d, _) => d.CoerceValue(MinWidthProperty)));
        HeightProperty.OverrideMetadata(typeof(FlowButton),
            new FrameworkPropertyMetadata(double.NaN, (d, _) => d.CoerceValue(MinWidthProperty)));

        ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(FlowButton),
            new FrameworkPropertyMetadata(true));
    }

    /// <summary>
    /// Caps the requested MinWidth at the explicit Width, and for icon-only buttons also at the
    /// Height. Example: MinWidth 80 with Width 60 gives 60; the same button, icon-only with Height
    /// 24, gives 24.
    /// </summary>
    private static double CoerceMinWidth(DependencyObject d, object baseValue)
    {
        var button = (FlowButton)d;
        var result = (double)baseValue;
        var width = button.Width;
        // A NaN Width means the width is unset and sets no cap.
        if (!double.IsNaN(width) && width < result) result = width;
        if (button.IsIconOnly)
        {
            // An unset (NaN) Height counts as 0 here, so an icon-only button without an explicit
            // Height gets an effective MinWidth of 0.
            var height = double.IsNaN(button.Height) ? 0 : button.Height;
            if (height < result) result = height;
        }
        return result;
    }

    /// <summary>
    /// True only when Content is null and an Icon is set; any non-null Content, even an empty
    /// string, makes the button not icon-only.
    /// </summary>
    internal bool IsIconOnly => Content is null && Icon is not null;

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        // Setting or clearing Content changes IsIconOnly, which changes the MinWidth cap.
        CoerceValue(MinWidthProperty);
    }

    // Without AutomationProperties.Name, the automation name falls back to a
    // string ToolTip, then the default name, then string Content.
    protected override AutomationPeer OnCreateAutomationPeer() => new FlowButtonAutomationPeer(this);

    private sealed class FlowButtonAutomationPeer : ButtonAutomationPeer
    {
        public FlowButtonAutomationPeer(Button owner) : base(owner) { }

        protected override string GetNameCore()
        {
            var owner = (FlowButton)Owner;
            // An explicit AutomationProperties.Name always wins, and the base peer's result is
            // returned unchanged.
            if (!string.IsNullOrEmpty(AutomationProperties.GetName(owner)))
                return base.GetNameCore();
            // Icon-only buttons have no string Content; the host carries the meaning in ToolTip.
            if (owner.ToolTip is string tooltip && !string.IsNullOrWhiteSpace(tooltip))
                return tooltip;
            var name = base.GetNameCore();
            if (!string.IsNullOrEmpty(name))
                return name;
            // Whitespace-only string Content yields an empty name instead of the whitespace.
            return owner.Content is string content && !string.IsNullOrWhiteSpace(content) ? content : string.Empty;
        }
    }

    protected override void OnClick()
    {
        // Returning before base.OnClick means neither the Click event nor the bound Command fires
        // while loading; IsEnabled is not changed here.
        if (IsLoading) return;
        base.OnClick();
    }

    public FlowButtonVariant Variant
    {
        get => (FlowButtonVariant)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    public FlowControlSize Size
    {
        get => (FlowControlSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public Geometry? Icon
    {
        get => (Geometry?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

/*
 * Templated navigation panel that hosts items between a Header and a Footer and can collapse. A
 * template toggle button flips the collapsed state, and in Drawer mode a backdrop button or Escape
 * collapses it. Template parts are looked up by name both when the template is applied and on
 * Loaded. Each lookup first detaches from the previously found parts, so no part is subscribed
 * twice, and Unloaded detaches and clears them. Widths, mode, header, footer and corner radius
 * carry no logic here and are exposed as properties.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace DorraTra.UI.Controls;

/// <summary>A collapsible vertical nav — header, items, footer; rail or floating drawer.</summary>
public class FlowSidebar : ItemsControl
{
    /// <summary>
    /// Must match element names in the control template; a missing part leaves its field null and
    /// that interaction inert.
    /// </summary>
    private const string PartToggleButton = "PART_ToggleButton";
    private const string PartBackdropClose = "PART_BackdropClose";

    /// <summary>
    /// Remembers the exact part instances that were subscribed, so handlers are removed from those
    /// same objects.
    /// </summary>
    private ButtonBase? _toggleButton;
    private ButtonBase? _backdropClose;

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(nameof(Header), typeof(object), typeof(FlowSidebar), new PropertyMetadata(null));

    public static readonly DependencyProperty FooterProperty =
        DependencyProperty.Register(nameof(Footer), typeof(object), typeof(FlowSidebar), new PropertyMetadata(null));

    /// <summary>
    /// Binds two-way by default, so a binding on IsCollapsed receives the collapses made by the
    /// toggle, backdrop and Escape.
    /// </summary>
    public static readonly DependencyProperty IsCollapsedProperty =
        DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(FlowSidebar), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Defaults are 220 expanded and 56 collapsed.
    /// </summary>
    public static readonly DependencyProperty ExpandedWidthProperty =
        DependencyProperty.Register(nameof(ExpandedWidth), typeof(double), typeof(FlowSidebar), new PropertyMetadata(220d));

    public static readonly DependencyProperty CollapsedWidthProperty =
        DependencyProperty.Register(nameof(CollapsedWidth), typeof(double), typeof(FlowSidebar), new PropertyMetadata(56d));

    public static readonly DependencyProperty ShowToggleButtonProperty =
        DependencyProperty.Register(nameof(ShowToggleButton), typeof(bool), typeof(FlowSidebar), new PropertyMetadata(true));

    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(nameof(Mode), typeof(FlowSidebarMode), typeof(FlowSidebar), new PropertyMetadata(FlowSidebarMode.Rail));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowSidebar), new PropertyMetadata(new CornerRadius(0)));

    static FlowSidebar()
    {
        // Tells WPF to find the default style keyed by this type in the theme resources.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSidebar), new FrameworkPropertyMetadata(typeof(FlowSidebar)));
    }

    public FlowSidebar()
    {
        // Unloaded clears the part references, and a later reload does not necessarily re-apply
        // the template, so Loaded hooks the parts again.
        Loaded += (_, _) => HookTemplateParts();
        Unloaded += OnUnloaded;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        HookTemplateParts();
    }

    private void HookTemplateParts()
    {
        // Detaching first keeps the hookup idempotent when OnApplyTemplate and Loaded both run.
        DetachTemplateHandlers();

        _toggleButton = GetTemplateChild(PartToggleButton) as ButtonBase;
        _backdropClose = GetTemplateChild(PartBackdropClose) as ButtonBase;

        if (_toggleButton is not null)
            _toggleButton.Click += OnToggleClick;

        if (_backdropClose is not null)
            _backdropClose.Click += OnBackdropClick;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachTemplateHandlers();
        _toggleButton = null;
        _backdropClose = null;
    }

    private void DetachTemplateHandlers()
    {
        if (_toggleButton is not null)
            _toggleButton.Click -= OnToggleClick;

        if (_backdropClose is not null)
            _backdropClose.Click -= OnBackdropClick;
    }

    private void OnToggleClick(object sender, RoutedEventArgs e)
    {
        // SetCurrentValue changes the value without replacing a binding or local value that a
        // consumer set on IsCollapsed.
        SetCurrentValue(IsCollapsedProperty, !IsCollapsed);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new FlowSidebarAutomationPeer(this);
    }

    private sealed class FlowSidebarAutomationPeer : FrameworkElementAutomationPeer
    {
        public FlowSidebarAutomationPeer(FlowSidebar owner)
            : base(owner)
        {
        }

        /// <summary>
        /// UI automation reports this control by its class name and as a Pane.
        /// </summary>
        protected override string GetClassNameCore() => nameof(FlowSidebar);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
    }

    private void OnBackdropClick(object sender, RoutedEventArgs e)
    {
        // In Rail mode a backdrop click is ignored; only a drawer collapses.
        if (Mode == FlowSidebarMode.Drawer)
            SetCurrentValue(IsCollapsedProperty, true);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by the base class or by children, and any key other than Escape,
        // are left alone.
        if (e.Handled || e.Key != Key.Escape)
            return;

        // Escape is consumed only when it actually closes an open drawer, so otherwise it keeps
        // routing to outer handlers such as a dialog.
        if (Mode == FlowSidebarMode.Drawer && !IsCollapsed)
        {
            SetCurrentValue(IsCollapsedProperty, true);
            e.Handled = true;
        }
    }

    public object? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public object? Footer
    {
        get => GetValue(FooterProperty);
        set => SetValue(FooterProperty, value);
    }

    public bool IsCollapsed
    {
        get => (bool)GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    public double ExpandedWidth
    {
        get => (double)GetValue(ExpandedWidthProperty);
        set => SetValue(ExpandedWidthProperty, value);
    }

    public double CollapsedWidth
    {
        get => (double)GetValue(CollapsedWidthProperty);
        set => SetValue(CollapsedWidthProperty, value);
    }

    public bool ShowToggleButton
    {
        get => (bool)GetValue(ShowToggleButtonProperty);
        set => SetValue(ShowToggleButtonProperty, value);
    }

    public FlowSidebarMode Mode
    {
        get => (FlowSidebarMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
}

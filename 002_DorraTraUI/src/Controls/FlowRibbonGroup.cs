using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// A named command group on the Workbench ribbon. It shows the wrapped
/// content above a caption and can carry an optional launcher button.
///
/// <see cref="IsSummarized"/> is the collapse state that
/// <see cref="DorraTra.UI.Controls.FlowRibbonGroupPanel"/> hands down.
/// When it is set, the wrapped content moves from the template's body slot
/// into its popup slot. The content is only re-hosted and never re-created,
/// which is why <see cref="FlowRibbonGroup"/> is a
/// <see cref="ContentControl"/>.
///
/// The launcher raises <see cref="LauncherClick"/>. The app decides what
/// to open.
/// </summary>
public class FlowRibbonGroup : ContentControl
{
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(FlowRibbonGroup), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ShowSeparatorProperty =
        DependencyProperty.Register(nameof(ShowSeparator), typeof(bool), typeof(FlowRibbonGroup), new PropertyMetadata(true));

    public static readonly DependencyProperty HasLauncherProperty =
        DependencyProperty.Register(nameof(HasLauncher), typeof(bool), typeof(FlowRibbonGroup), new PropertyMetadata(false));

    public static readonly RoutedEvent LauncherClickEvent = EventManager.RegisterRoutedEvent(
        nameof(LauncherClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(FlowRibbonGroup));

    /// <summary>
    /// The group's glyph, for the header of the summarized group.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowRibbonGroup),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IsSummarizedProperty =
        DependencyProperty.Register(nameof(IsSummarized), typeof(bool), typeof(FlowRibbonGroup),
            new PropertyMetadata(false, OnIsSummarizedChanged));

    /// <summary>
    /// Binds two-way by default so a template toggle or popup can write the open state back.
    /// </summary>
    public static readonly DependencyProperty IsPopupOpenProperty =
        DependencyProperty.Register(nameof(IsPopupOpen), typeof(bool), typeof(FlowRibbonGroup),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    private ContentPresenter _host;
    private Decorator _bodySlot;
    private Decorator _popupSlot;
    private ButtonBase _launcher;

    static FlowRibbonGroup()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRibbonGroup), new FrameworkPropertyMetadata(typeof(FlowRibbonGroup)));
    }

    /// <summary>The group label (e.g. "Clipboard").</summary>
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

    /// <summary>Whether a separator trails this group.</summary>
    public bool ShowSeparator { get => (bool)GetValue(ShowSeparatorProperty); set => SetValue(ShowSeparatorProperty, value); }

    /// <summary>Whether to show the dialog-launcher button.</summary>
    public bool HasLauncher { get => (bool)GetValue(HasLauncherProperty); set => SetValue(HasLauncherProperty, value); }

    /// <summary>Routed click from the launcher button.</summary>
    public event RoutedEventHandler LauncherClick { add => AddHandler(LauncherClickEvent, value); remove => RemoveHandler(LauncherClickEvent, value); }

    /// <summary>The group's glyph (see the DP above).</summary>
    public Geometry Icon { get => (Geometry)GetValue(IconProperty); set => SetValue(IconProperty, value); }

    /// <summary>
    /// The layout panel's decision, not app code's (see the class doc).
    /// Clearing it also closes the popup.
    /// </summary>
    public bool IsSummarized { get => (bool)GetValue(IsSummarizedProperty); set => SetValue(IsSummarizedProperty, value); }

    /// <summary>Whether the summarized group's popup is open.</summary>
    public bool IsPopupOpen { get => (bool)GetValue(IsPopupOpenProperty); set => SetValue(IsPopupOpenProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Template can be reapplied, so the handler on the previous launcher part is removed
        // first; otherwise the old part would keep raising LauncherClick.
        if (_launcher != null) _launcher.Click -= OnLauncherClick;
        _launcher = GetTemplateChild("PART_Launcher") as ButtonBase;
        if (_launcher != null) _launcher.Click += OnLauncherClick;

        _bodySlot = GetTemplateChild("PART_BodySlot") as Decorator;
        _popupSlot = GetTemplateChild("PART_PopupSlot") as Decorator;
        // The presenter is created once and kept across templates, so the wrapped content is
        // re-hosted rather than rebuilt when the template changes.
        if (_host == null) _host = new ContentPresenter();
        // Content set before the template was applied never reached the host through
        // OnContentChanged, so it is copied here.
        _host.Content = Content;
        PlaceHost();
    }

    private void OnLauncherClick(object sender, RoutedEventArgs e)
    {
        // Re-raised with this group as source, so handlers see the group rather than the
        // template's button.
        RaiseEvent(new RoutedEventArgs(LauncherClickEvent, this));
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        // Before the template is applied there is no host; OnApplyTemplate picks the content up
        // then.
        if (_host != null) _host.Content = newContent;
    }

    private static void OnIsSummarizedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var owner = d as FlowRibbonGroup;
        if (owner == null) return;
        owner.PlaceHost();
        // The popup only belongs to the summarized form, so expanding the group again must not
        // leave it open.
        if (!owner.IsSummarized) owner.IsPopupOpen = false;
    }

    private void PlaceHost()
    {
        if (_host == null) return;
        // Despite its name, this is the slot the host must end up in: the popup slot while
        // summarized, the body slot otherwise.
        var toBody = IsSummarized ? _popupSlot : _bodySlot;
        var away = IsSummarized ? _bodySlot : _popupSlot;
        // A visual can have only one parent, so the slot being left must release the host before
        // another slot can take it.
        if (away != null && ReferenceEquals(away.Child, _host)) away.Child = null;
        if (!ReferenceEquals(_host.Parent, toBody))
        {
            // Detach from any other Decorator still holding the host.
            if (_host.Parent is Decorator detachFrom) detachFrom.Child = null;
        }
        // Reassigning the same child would detach and reattach it, so the host is only set when it
        // is not already there.
        if (toBody != null && ReferenceEquals(toBody.Child, _host) == false)
            toBody.Child = _host;
    }
}

/*
 * Extends the ribbon button with a drop-down: content to show, an open state exposed under two
 * property names, a label for the drop-down part, and a bubbling event. OnApplyTemplate finds the
 * template's PART_Arrow toggle and PART_Popup. The arrow becoming checked raises DropdownOpening,
 * and any button click that bubbles up through the popup sets IsDropDownOpen to false, which the
 * change callback copies to IsDropdownOpen. Neither part is required: if the template lacks one,
 * that behaviour is simply absent.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace DorraTra.UI.Controls;

/// <summary>
/// A ribbon split button: click default half, arrow drops options. Use for a primary choice plus
/// less-common variants that belong at the same place in the tab.
/// </summary>
public class FlowRibbonSplitButton : FlowRibbonButton
{
    public static readonly DependencyProperty DropdownContentProperty =
        DependencyProperty.Register(nameof(DropdownContent), typeof(object),
            typeof(FlowRibbonSplitButton), new PropertyMetadata(null));

    // IsDropDownOpen and IsDropdownOpen are two spellings of one state, kept
    // in sync so that templates may bind either name.
    public static readonly DependencyProperty IsDropDownOpenProperty =
        DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool),
            typeof(FlowRibbonSplitButton),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => FlowPropertyAlias.Mirror(d, IsDropdownOpenProperty, e.NewValue)));

    /// <summary>
    /// Hidden from code completion so callers are steered to the IsDropDownOpen spelling, while
    /// XAML that binds this name keeps working.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static readonly DependencyProperty IsDropdownOpenProperty =
        DependencyProperty.Register(nameof(IsDropdownOpen), typeof(bool),
            typeof(FlowRibbonSplitButton),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => FlowPropertyAlias.Mirror(d, IsDropDownOpenProperty, e.NewValue)));


    public static readonly DependencyProperty DropdownLabelProperty =
        DependencyProperty.Register(nameof(DropdownLabel), typeof(string),
            typeof(FlowRibbonSplitButton), new PropertyMetadata(null));

    public static readonly RoutedEvent DropdownOpeningEvent =
        EventManager.RegisterRoutedEvent(
            nameof(DropdownOpening),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(FlowRibbonSplitButton));

    /// <summary>
    /// Both fields hold the parts of the current template and are null when it has none, so the
    /// handlers can be detached when a new template is applied.
    /// </summary>
    private ToggleButton? _arrow;
    private Popup? _popup;

    static FlowRibbonSplitButton()
    {
        // Makes the theme look up a style keyed to this type, instead of the one FlowRibbonButton
        // inherits.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowRibbonSplitButton),
            new FrameworkPropertyMetadata(typeof(FlowRibbonSplitButton)));
    }

    public object? DropdownContent
    {
        get => GetValue(DropdownContentProperty);
        set => SetValue(DropdownContentProperty, value);
    }

    public bool IsDropDownOpen
    {
        get => (bool)GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool IsDropdownOpen
    {
        get => (bool)GetValue(IsDropdownOpenProperty);
        set => SetValue(IsDropdownOpenProperty, value);
    }

    public string? DropdownLabel
    {
        get => (string?)GetValue(DropdownLabelProperty);
        set => SetValue(DropdownLabelProperty, value);
    }

    /// <summary>
    /// Whitespace counts as empty. With DropdownLabel unset and Label "Paste", the result is
    /// Ribbon_MoreOptionsForFormat formatted with "Paste". If both are blank, the plain
    /// Ribbon_MoreOptions string is used.
    /// </summary>
    public string EffectiveDropdownLabel =>
        string.IsNullOrWhiteSpace(DropdownLabel)
            ? string.IsNullOrWhiteSpace(Label)
                ? DorraTra.UI.Resources.Strings.Ribbon_MoreOptions
                : string.Format(CultureInfo.CurrentCulture, DorraTra.UI.Resources.Strings.Ribbon_MoreOptionsForFormat, Label)
            : DropdownLabel;

    public event RoutedEventHandler DropdownOpening
    {
        add => AddHandler(DropdownOpeningEvent, value);
        remove => RemoveHandler(DropdownOpeningEvent, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Handlers on the old parts are removed before the new lookup, so a re-templated control
        // never subscribes twice or reacts to discarded parts. RemoveHandler matches by target and
        // method, so the new delegate instance still finds the old one.
        if (_arrow is not null)
            _arrow.Checked -= OnArrowChecked;
        if (_popup is not null)
            _popup.RemoveHandler(Button.ClickEvent,
                new RoutedEventHandler(OnInsidePopupClick));

        _arrow = GetTemplateChild("PART_Arrow") as ToggleButton;
        _popup = GetTemplateChild("PART_Popup") as Popup;

        if (_arrow is not null)
            _arrow.Checked += OnArrowChecked;

        // Closing the drop-down when the user picks a command: the popup relays every button
        // click below it.
        _popup?.AddHandler(Button.ClickEvent,
            new RoutedEventHandler(OnInsidePopupClick));
    }

    /// <summary>
    /// Fires only on the transition to checked; unchecking the arrow raises nothing.
    /// </summary>
    private void OnArrowChecked(object sender, RoutedEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(DropdownOpeningEvent, this));
    }

    // The chosen command probably opens or switches to a window, so the menu's job is done once
    // the click lands.
    private void OnInsidePopupClick(object sender, RoutedEventArgs e)
    {
        // Button.ClickEvent is the ButtonBase click event, so toggles and other ButtonBase
        // controls inside the popup also close it, not only plain buttons.
        IsDropDownOpen = false;
    }
}

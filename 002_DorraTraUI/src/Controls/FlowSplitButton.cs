using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Button with a secondary dropdown segment — two segments: a Button-API
/// primary action and a dropdown attached to its right, raising a split button's
/// <c>HasDropDown</c> signal from button-kit styled pieces without reusing its
/// native template part. Icon holds the 16.7px Bootstrap Icons path that decorates
/// the PRIMARY segment (Content stays the action label); the dropdown segment
/// owns its own seam-flattened chrome, also when disabled — only the toggle arrow
/// glyph dims, primary and secondary alike.
/// </summary>
public class FlowSplitButton : Button
{
    public const string PartDropdownToggle = "PART_DropdownToggle";
    public const string PartPopup = "PART_Popup";

    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(FlowButtonVariant), typeof(FlowSplitButton),
            new PropertyMetadata(FlowButtonVariant.Secondary));
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowSplitButton),
            new PropertyMetadata(FlowControlSize.Base));
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowSplitButton));
    public static readonly DependencyProperty DropdownContentProperty =
        DependencyProperty.Register(nameof(DropdownContent), typeof(object), typeof(FlowSplitButton));
    /// <summary>
    /// Each property's callback mirrors its new value into the other, so binding either spelling
    /// keeps both in step.
    /// </summary>
    public static readonly DependencyProperty IsDropDownOpenProperty =
        DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(FlowSplitButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => FlowPropertyAlias.Mirror(d, IsDropdownOpenProperty, e.NewValue)));
    /// <summary>Manual alias of <see cref="IsDropDownOpenProperty"/> — the canonical
    /// split-button spelling comes from Flow's split-dropdown.js; MQL also uses the
    /// non-standard lowercase spelling, both aliases must keep working simultaneously.
    /// Setting this also writes IsDropDownOpenProperty, after which IsDropDownOpenProperty
    /// fires its own propertyChanged override. Two independent callbacks, never both
    /// mutated together, so no recursion: the writeLock in FlowPropertyAlias.OnChanged
    /// additionally guards the simultaneous-value-set edge case.</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty IsDropdownOpenProperty =
        DependencyProperty.Register(nameof(IsDropdownOpen), typeof(bool), typeof(FlowSplitButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => FlowPropertyAlias.Mirror(d, IsDropDownOpenProperty, e.NewValue)));
    public static readonly DependencyProperty DropdownLabelProperty =
        DependencyProperty.Register(nameof(DropdownLabel), typeof(string), typeof(FlowSplitButton));
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowSplitButton),
            new PropertyMetadata(new CornerRadius(4)));

    private ToggleButton? _dropdownToggle;

    static FlowSplitButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSplitButton),
            new FrameworkPropertyMetadata(typeof(FlowSplitButton)));
        // ToolTipService.ShowOnDisabled only propagates from the container that owns the
        // ATTACHED ToolTipService.ShowOnDisabled property (Button, inherited static default=false)
        // to a tooltip's OWN check of the same static call — overriding metadata here sets the
        // OwnerType (FlowSplitButton) IsEnabled default for the static call WPF makes for THIS
        // splitter. The dropdown's override (FlowSplitButtonDropdown) does the same for its own
        // static call. Without this, the dropdown toggle inherits ShowOnDisabled=false and the
        // shared misc.tooltip's OnIsEnabledChanged clears ToolTip whenever the cursor crosses the
        // splitter's two segments — observed live as a blank tooltip flicker.
        System.Windows.Controls.ToolTipService.ShowOnDisabledProperty.OverrideMetadata(
            typeof(FlowSplitButton), new FrameworkPropertyMetadata(true));
    }

    public FlowButtonVariant Variant { get => (FlowButtonVariant)GetValue(VariantProperty); set => SetValue(VariantProperty, value); }
    public FlowControlSize Size { get => (FlowControlSize)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public Geometry? Icon { get => (Geometry?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public object? DropdownContent { get => GetValue(DropdownContentProperty); set => SetValue(DropdownContentProperty, value); }
    public bool IsDropDownOpen { get => (bool)GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }
    /// <summary>See <see cref="IsDropdownOpenProperty"/> — lowercase alias of
    /// <see cref="IsDropDownOpen"/>.</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool IsDropdownOpen { get => (bool)GetValue(IsDropdownOpenProperty); set => SetValue(IsDropdownOpenProperty, value); }
    public string? DropdownLabel { get => (string?)GetValue(DropdownLabelProperty); set => SetValue(DropdownLabelProperty, value); }

    /// <summary>
    /// The accessible name for the dropdown segment's ToggleButton:
    /// an explicit <see cref="DropdownLabel"/> wins; else the primary segment's label (its
    /// <c>Content</c>) + " more options"; else "More options". A string <c>Content</c> is always
    /// the action label — <see cref="Icon"/> holds only the decorative primary glyph.
    /// </summary>
    public string EffectiveDropdownLabel =>
        !string.IsNullOrWhiteSpace(DropdownLabel) ? DropdownLabel!
        : Content is string label && !string.IsNullOrWhiteSpace(label)
            ? string.Format(CultureInfo.CurrentCulture, Strings.Ribbon_MoreOptionsForFormat, label)
            : Strings.Ribbon_MoreOptions;

    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

    public FlowSplitButton()
    {
        // Hooking on Loaded re-attaches the handlers that OnUnloaded removed when the same
        // template comes back without a new OnApplyTemplate.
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
        // Detaching first stops hooks from doubling when Loaded and OnApplyTemplate both run.
        DetachTemplateHandlers();
        _dropdownToggle = GetTemplateChild(PartDropdownToggle) as ToggleButton;
        if (_dropdownToggle != null)
        {
            _dropdownToggle.Checked += OnDropdownToggleChecked;
            _dropdownToggle.Unchecked += OnDropdownToggleUnchecked;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        DetachTemplateHandlers();
        // Cleared so a later detach cannot unsubscribe from a part that is no longer in use.
        _dropdownToggle = null;
    }

    private void DetachTemplateHandlers()
    {
        if (_dropdownToggle != null)
        {
            _dropdownToggle.Checked -= OnDropdownToggleChecked;
            _dropdownToggle.Unchecked -= OnDropdownToggleUnchecked;
        }
    }

    private void OnDropdownToggleChecked(object sender, RoutedEventArgs e) => IsDropDownOpen = true;
    private void OnDropdownToggleUnchecked(object sender, RoutedEventArgs e) => IsDropDownOpen = false;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // WPF reports Alt+Down as Key.System + SystemKey=Down — unwrap
        // before comparing so the Alt chord actually reaches the branch below.
        // Bare Down/Up keep flowing to the core engine as-is.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt is read from the modifiers, because with Alt held Key reports only System.
        var altDown = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

        // F4 and Alt+Down open, and only when closed, so F4 acts as a toggle with the close branch
        // below.
        if (!IsDropDownOpen
            && (key == Key.F4 || (altDown && key == Key.Down)))
        {
            IsDropDownOpen = true;
            e.Handled = true;
            return;
        }

        if (IsDropDownOpen
            && (key == Key.Escape || key == Key.F4 || (altDown && key == Key.Up)))
        {
            IsDropDownOpen = false;
            // Focus moves to the toggle so keyboard users are not left in the closed popup.
            _dropdownToggle?.Focus();
            e.Handled = true;
            return;
        }

        // Other keys, including bare Up and Down, go to normal Button handling.
        base.OnKeyDown(e);
    }
}

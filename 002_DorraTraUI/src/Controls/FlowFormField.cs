/*
 * Hosts one content element under a label and keeps that element's automation label and help text
 * in line with the field. Setting ErrorText recomputes the read-only HasError flag, passes the
 * text to the hidden Error alias, and re-picks the help text; setting Hint also re-picks the help
 * text. Two small link objects, one per automation property, remember which element they last
 * wrote to. They clear their own value when the content is swapped and leave values that someone
 * else set untouched. The label link runs once the template is applied and again whenever the
 * content changes.
 */
namespace DorraTra.UI.Controls;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using PropertyChangedEventArgs = System.Windows.DependencyPropertyChangedEventArgs;

/// <summary>
/// A label + input + hint/error-text field, with HasError and an IsRequired asterisk.
/// </summary>
/// <remarks>
/// Error is an alias kept in step with ErrorText. The content control is
/// labelled by the template's PART_Label and receives the current error, or
/// else the hint, as its automation help text.
/// </remarks>
public class FlowFormField : ContentControl
{
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label),
        typeof(string),
        typeof(FlowFormField),
        new PropertyMetadata(string.Empty));

    /// <summary>
    /// A Hint change re-picks the help text, but the hint is shown only while there is no error.
    /// </summary>
    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
        nameof(Hint),
        typeof(string),
        typeof(FlowFormField),
        new PropertyMetadata(string.Empty, static (d, _) => ((FlowFormField)d).ApplyHelpText()));

    public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register(
        nameof(ErrorText),
        typeof(string),
        typeof(FlowFormField),
        new PropertyMetadata(string.Empty, OnErrorTextChanged));

    /// <summary>
    /// The key stays private, so only OnErrorTextChanged can set HasError; other code reads it
    /// through HasErrorProperty.
    /// </summary>
    private static readonly DependencyPropertyKey HasErrorPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(HasError),
        typeof(bool),
        typeof(FlowFormField),
        new PropertyMetadata(false));

    public static readonly DependencyProperty HasErrorProperty = HasErrorPropertyKey.DependencyProperty;

    /// <summary>
    /// Hidden from editors; its callback hands the new value to FlowPropertyAlias.Mirror for
    /// ErrorTextProperty, the reverse of the call in OnErrorTextChanged.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register(
        nameof(Error),
        typeof(string),
        typeof(FlowFormField),
        new PropertyMetadata(string.Empty, static (d, e) => FlowPropertyAlias.Mirror(d, ErrorTextProperty, e.NewValue)));

    public static readonly DependencyProperty IsRequiredProperty = DependencyProperty.Register(
        nameof(IsRequired),
        typeof(bool),
        typeof(FlowFormField),
        new PropertyMetadata(false));

    /// <summary>
    /// Each field owns its own links, and each link tracks only the element it last wrote to.
    /// </summary>
    private readonly FlowHelpTextLink _helpText = new();

    private readonly FlowLabeledByLink _labeledBy = new();

    static FlowFormField() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowFormField), new FrameworkPropertyMetadata(typeof(FlowFormField)));

    public string Label
    {
        get => (string)this.GetValue(LabelProperty);
        set => this.SetValue(LabelProperty, value);
    }

    public string Hint
    {
        get => (string)this.GetValue(HintProperty);
        set => this.SetValue(HintProperty, value);
    }

    public string ErrorText
    {
        get => (string)this.GetValue(ErrorTextProperty);
        set => this.SetValue(ErrorTextProperty, value);
    }

    private static void OnErrorTextChanged(DependencyObject d, PropertyChangedEventArgs e)
    {
        // HasError must be set before ApplyHelpText runs, because ApplyHelpText reads it; null or
        // "" gives false, while any character, even a space, gives true.
        d.SetValue(HasErrorPropertyKey, e.NewValue is string { Length: > 0 });
        FlowPropertyAlias.Mirror(d, ErrorProperty, e.NewValue);
        ((FlowFormField)d).ApplyHelpText();
    }

    /// <summary>
    /// The error wins over the hint: with Hint "Required" and ErrorText "Too long", the help text
    /// is "Too long", and clearing ErrorText to "" falls back to "Required".
    /// </summary>
    private void ApplyHelpText() => this._helpText.Apply(this, this.HasError ? this.ErrorText : this.Hint);

    public bool HasError
    {
        get => (bool)this.GetValue(HasErrorProperty);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public string Error
    {
        get => (string)this.GetValue(ErrorProperty);
        set => this.SetValue(ErrorProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // GetTemplateChild gives null when PART_Label is absent; Apply then only releases an
        // element it labelled earlier.
        this._labeledBy.Apply(this, this.GetTemplateChild("PART_Label") as UIElement);
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        // Content can change before a template exists; the label is then null, but the old content
        // still loses the LabeledBy value this link set.
        this._labeledBy.Apply(this, this.GetTemplateChild("PART_Label") as UIElement);
        // The help text has to move to the new content, and the old content is cleared inside
        // Apply.
        this.ApplyHelpText();
    }

    public bool IsRequired
    {
        get => (bool)this.GetValue(IsRequiredProperty);
        set => this.SetValue(IsRequiredProperty, value);
    }
}

/// <summary>
/// Name a FormField contract by the label it renders, for one host at a time.
/// </summary>
/// <remarks>
/// The relationship is released the moment the host's content changes. An
/// explicit label already set on the content is left alone.
/// </remarks>
internal sealed class FlowLabeledByLink
{
    /// <summary>
    /// The element whose LabeledBy this link set; null when it currently owns none.
    /// </summary>
    private UIElement? _linkedTarget;

    public void Apply(ContentControl host, UIElement? label)
    {
        var target = host.Content as UIElement;
        // The content was replaced, so the label is removed from the element that no longer
        // belongs to this host.
        if (this._linkedTarget != null && this._linkedTarget != target)
        {
            this._linkedTarget.ClearValue(System.Windows.Automation.AutomationProperties.LabeledByProperty);
            this._linkedTarget = null;
        }

        if (target is null || label is null)
        {
            return;
        }

        // A local value this link did not write belongs to someone else and is kept.
        if (target.ReadLocalValue(System.Windows.Automation.AutomationProperties.LabeledByProperty) != DependencyProperty.UnsetValue &&
            this._linkedTarget != target)
        {
            return;
        }

        System.Windows.Automation.AutomationProperties.SetLabeledBy(target, label);
        this._linkedTarget = target;
    }
}

/// <summary>
/// Pairs one form field's Hint or ErrorText with its single content control.
/// </summary>
/// <remarks>
/// As with labels, only the framework's own local value is replaced. A caller's
/// element-specific HelpText remains theirs.
/// </remarks>
internal sealed class FlowHelpTextLink
{
    private UIElement? _linkedTarget;

    public void Apply(ContentControl host, string? text)
    {
        var target = host.Content as UIElement;
        if (this._linkedTarget != null && this._linkedTarget != target)
        {
            this._linkedTarget.ClearValue(System.Windows.Automation.AutomationProperties.HelpTextProperty);
            this._linkedTarget = null;
        }

        if (target is null)
        {
            return;
        }

        // Same ownership rule as the label link: a foreign local HelpText is never overwritten.
        if (target.ReadLocalValue(System.Windows.Automation.AutomationProperties.HelpTextProperty) != DependencyProperty.UnsetValue &&
            this._linkedTarget != target)
        {
            return;
        }

        // Empty text removes this link's own value instead of writing "", and it gives up
        // ownership.
        if (string.IsNullOrEmpty(text))
        {
            if (this._linkedTarget == target)
            {
                target.ClearValue(System.Windows.Automation.AutomationProperties.HelpTextProperty);
            }

            this._linkedTarget = null;
            return;
        }

        // The null-forgiving mark is sound here, because the check above returned for null.
        System.Windows.Automation.AutomationProperties.SetHelpText(target, text!);
        this._linkedTarget = target;
    }
}

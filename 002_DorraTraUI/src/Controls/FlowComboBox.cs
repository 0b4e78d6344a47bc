/*
 * Extends ComboBox with a placeholder, size, corner radius and an opt-out flag for content-based
 * sizing. The static constructor points the default style key at this type, so a theme style keyed
 * by FlowComboBox supplies the template. The named parts that MeasureOverride reads come from that
 * template. Unless AutoSizeToItems is set, MeasureOverride keeps the base height but replaces the
 * width. The new width is the width of whichever template part is showing, plus the chevron,
 * padding and border, clamped to the limits. Changes to the placeholder or to editability re-run
 * this measurement.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls;

/// <summary>
/// FlowUI replacement for the minimal ComboBox API used by this app, adding a placeholder,
/// a control size, a corner radius and optional sizing to the visible selection.
/// </summary>
public class FlowComboBox : ComboBox
{
    /// <summary>
    /// This metadata has no AffectsMeasure flag, so OnPropertyChanged invalidates the measure
    /// itself when the placeholder text changes.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(FlowComboBox),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowComboBox),
            new PropertyMetadata(FlowControlSize.Base));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowComboBox),
            new PropertyMetadata(new CornerRadius(4)));

    /// <summary>
    /// When true, the control keeps the standard ComboBox measurement. When false (default),
    /// it sizes to the visible selection, editable text or placeholder plus the chevron,
    /// without exceeding the available width or MaxWidth.
    /// </summary>
    public static readonly DependencyProperty AutoSizeToItemsProperty =
        DependencyProperty.Register(nameof(AutoSizeToItems), typeof(bool), typeof(FlowComboBox),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    static FlowComboBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowComboBox),
            new FrameworkPropertyMetadata(typeof(FlowComboBox)));
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public FlowControlSize Size
    {
        get => (FlowControlSize)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public bool AutoSizeToItems
    {
        get => (bool)GetValue(AutoSizeToItemsProperty);
        set => SetValue(AutoSizeToItemsProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // The base measure always runs, so the template's children are measured, and only its
        // height is kept in the custom path.
        Size measured = base.MeasureOverride(constraint);
        if (AutoSizeToItems) return measured;

        FrameworkElement? content = PickVisibleSite();
        // Before the template is applied no part can be found, so the standard measurement is
        // used.
        if (content is null) return measured;

        // Measuring with unlimited width gives the part's natural single-line width rather than
        // one already cut to the constraint.
        content.Measure(new Size(double.PositiveInfinity, constraint.Height));
        double chevronWidth;
        if (GetTemplateChild("ChevronSite") is FrameworkElement chevron)
        {
            chevron.Measure(new Size(double.PositiveInfinity, constraint.Height));
            chevronWidth = chevron.DesiredSize.Width;
        }
        else
        {
            // A fallback chevron width for templates without a ChevronSite part.
            chevronWidth = 26;
        }

        double padding = Padding.Left + Padding.Right;
        double chrome = BorderThickness.Left + BorderThickness.Right;
        double desired = content.DesiredSize.Width + chevronWidth + padding + chrome;
        // MinWidth is applied after the constraint, so it wins over a narrow constraint. For
        // example, content 120, chevron 26, padding 8+8 and border 1+1 give 164, which a 150
        // constraint cuts to 150. Any finite MaxWidth is applied last and so wins over MinWidth.
        double width = Math.Max(MinWidth, Math.Min(desired, constraint.Width));
        if (!double.IsNaN(MaxWidth) && !double.IsInfinity(MaxWidth)) width = Math.Min(width, MaxWidth);
        return new Size(width, measured.Height);
    }

    /// <summary>
    /// Picks the part in priority order: the edit box when editable, then the placeholder when
    /// nothing is selected and it is visible, then ContentSite, which may be null.
    /// </summary>
    private FrameworkElement? PickVisibleSite()
    {
        FrameworkElement? selection = GetTemplateChild("ContentSite") as FrameworkElement;
        if (IsEditable && GetTemplateChild("PART_EditableTextBox") is FrameworkElement editable) return editable;
        if (SelectedIndex < 0 &&
            GetTemplateChild("PlaceholderText") is FrameworkElement placeholder &&
            placeholder.Visibility == Visibility.Visible) return placeholder;
        return selection;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Editability changes which part is measured, and a new placeholder changes its width, so
        // both need a fresh measure.
        if (e.Property == PlaceholderProperty || e.Property == IsEditableProperty) InvalidateMeasure();
    }
}

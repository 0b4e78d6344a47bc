/*
 * Two-segment switch between a detailed view and a simple view, built on FlowSegmentedControl with
 * the Grid icon at index 0 and the List icon at index 1. IsDetailed and SelectedIndex are kept in
 * step in both directions, and _syncing stops each update from bouncing back; both properties bind
 * two-way by default. Segment labels and the tooltip come from DetailedText, SimpleText and
 * FlowUiStrings bindings, so they follow language changes unless a caller sets its own value.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

public class FlowViewToggle : FlowSegmentedControl
{
    public static readonly DependencyProperty IsDetailedProperty = DependencyProperty.Register("IsDetailed", typeof(bool), typeof(FlowViewToggle), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsDetailedChanged));

    /// <summary>
    /// The default is the resource string read when the type initializes. The binding set in the
    /// constructor replaces it with a value that follows language changes.
    /// </summary>
    public static readonly DependencyProperty DetailedTextProperty = DependencyProperty.Register("DetailedText", typeof(string), typeof(FlowViewToggle), new PropertyMetadata(Strings.FlowStyle_ViewDetailed));

    public static readonly DependencyProperty SimpleTextProperty = DependencyProperty.Register("SimpleText", typeof(string), typeof(FlowViewToggle), new PropertyMetadata(Strings.FlowStyle_ViewSimple));

    private readonly FlowSegmentItem _detailed;

    private readonly FlowSegmentItem _simple;

    /// <summary>
    /// Set while either direction writes the other property, so the resulting change notification
    /// is ignored.
    /// </summary>
    private bool _syncing;

    public bool IsDetailed
    {
        get
        {
            return (bool)GetValue(IsDetailedProperty);
        }
        set
        {
            SetValue(IsDetailedProperty, value);
        }
    }

    public string DetailedText
    {
        get
        {
            return (string)GetValue(DetailedTextProperty);
        }
        set
        {
            SetValue(DetailedTextProperty, value);
        }
    }

    public string SimpleText
    {
        get
        {
            return (string)GetValue(SimpleTextProperty);
        }
        set
        {
            SetValue(SimpleTextProperty, value);
        }
    }

    public FlowViewToggle()
    {
        _detailed = NewItem(FlowIcons.Grid, "DetailedText");
        _simple = NewItem(FlowIcons.List, "SimpleText");
        base.Items.Add(_detailed);
        base.Items.Add(_simple);
        // Starts checked to match the IsDetailed default of true and the SelectedIndex default of
        // 0.
        _detailed.IsChecked = true;
        // Any index other than 1 maps to detailed, e.g. -1 gives IsDetailed true. SetCurrentValue
        // leaves a binding on IsDetailed in place.
        base.SelectionChanged += delegate { if (!_syncing) { _syncing = true; try { SetCurrentValue(IsDetailedProperty, SelectedIndex != 1); } finally { _syncing = false; } } };
        // These run before any caller can set the texts, so the bindings are installed; a value
        // assigned afterwards replaces them.
        FlowUiStrings.BindDefault(this, DetailedTextProperty, "FlowStyle_ViewDetailed");
        FlowUiStrings.BindDefault(this, SimpleTextProperty, "FlowStyle_ViewSimple");
        FlowUiStrings.BindDefault(this, FrameworkElement.ToolTipProperty, "FlowStyle_ViewToggleTip");
    }

    static FlowViewToggle()
    {
        FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowViewToggle), new FrameworkPropertyMetadata(typeof(FlowViewToggle)));
        FlowSegmentedControl.SelectedIndexProperty.OverrideMetadata(typeof(FlowViewToggle), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    }

    private FlowSegmentItem NewItem(System.Windows.Media.Geometry glyph, string textProperty)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new FlowIcon { Data = glyph, Size = 14, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(MarginProperty, "GapRightXS");
        panel.Children.Add(icon);
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Bound by property name to this control, so the segment text and the automation name
        // follow DetailedText or SimpleText.
        text.SetBinding(TextBlock.TextProperty, new Binding(textProperty) { Source = this });
        panel.Children.Add(text);
        var item = new FlowSegmentItem { Content = panel };
        item.SetBinding(AutomationProperties.NameProperty, new Binding(textProperty) { Source = this });
        return item;
    }

    private static void OnIsDetailedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var t = (FlowViewToggle)d;
        if (t._syncing) { return; }
        t._syncing = true;
        try
        {
            // True selects index 0 and false selects index 1. SetCurrentValue keeps any binding on
            // SelectedIndex.
            t.SetCurrentValue(SelectedIndexProperty, (bool)e.NewValue ? 0 : 1);
        }
        finally
        {
            t._syncing = false;
        }
    }
}

/*
 * A content control for one setting row. It holds the label, hint, icon, destructive flag, layout
 * mode and minimum label width as dependency properties for its style and template. It links its
 * content to the template's "LabelText" element, and the hint to the content, through two
 * per-instance link helpers. Those links are applied again when the template is applied and
 * whenever the content changes, so each call passes the current element and the current hint.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls
{
    public class FlowSettingRow : ContentControl
    {
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(FlowSettingRow),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(nameof(Hint), typeof(string), typeof(FlowSettingRow),
                new PropertyMetadata(string.Empty, (d, e) => ((FlowSettingRow)d)._helpText.Apply((FlowSettingRow)d, e.NewValue as string)));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowSettingRow),
                new PropertyMetadata(null));

        public static readonly DependencyProperty IsDestructiveProperty =
            DependencyProperty.Register(nameof(IsDestructive), typeof(bool), typeof(FlowSettingRow),
                new PropertyMetadata(false));

        /// <summary>
        /// AffectsMeasure makes WPF measure the row again whenever this changes.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty =
            DependencyProperty.Register(nameof(Layout), typeof(FlowSettingRowLayout), typeof(FlowSettingRow),
                new FrameworkPropertyMetadata(FlowSettingRowLayout.Auto, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// The default minimum label width is 140 device-independent units, and a change also
        /// triggers measuring again.
        /// </summary>
        public static readonly DependencyProperty LabelMinWidthProperty =
            DependencyProperty.Register(nameof(LabelMinWidth), typeof(double), typeof(FlowSettingRow),
                new FrameworkPropertyMetadata(140d, FrameworkPropertyMetadataOptions.AffectsMeasure));

        static FlowSettingRow()
        {
            // Points the default style lookup at this type, so a theme style keyed by
            // FlowSettingRow applies to it.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowSettingRow),
                new FrameworkPropertyMetadata(typeof(FlowSettingRow)));
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }
        public string Hint
        {
            get => (string)GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }
        public Geometry Icon
        {
            get => (Geometry)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template part is looked up by name; if it is absent or is not a UIElement, null
            // is passed on.
            _labeledBy.Apply(this, GetTemplateChild("LabelText") as UIElement);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // Before a template is applied, GetTemplateChild returns null, so this call can pass
            // null; OnApplyTemplate applies the link again once the part exists.
            _labeledBy.Apply(this, GetTemplateChild("LabelText") as UIElement);
            // New content gets the current hint attached, because the Hint callback only runs when
            // Hint itself changes.
            _helpText.Apply(this, Hint);
        }

        public bool IsDestructive
        {
            get => (bool)GetValue(IsDestructiveProperty);
            set => SetValue(IsDestructiveProperty, value);
        }

        public FlowSettingRowLayout Layout
        {
            get => (FlowSettingRowLayout)GetValue(LayoutProperty);
            set => SetValue(LayoutProperty, value);
        }

        public double LabelMinWidth
        {
            get => (double)GetValue(LabelMinWidthProperty);
            set => SetValue(LabelMinWidthProperty, value);
        }

        private readonly FlowLabeledByLink _labeledBy = new FlowLabeledByLink();
        private readonly FlowHelpTextLink _helpText = new FlowHelpTextLink();
    }
}

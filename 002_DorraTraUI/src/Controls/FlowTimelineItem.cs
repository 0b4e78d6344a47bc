/*
 * Describes one timeline entry as a content control with a default style of its own. It carries a
 * title and a timestamp as plain strings, plus an optional marker brush and marker geometry, while
 * Content holds the entry body.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// One entry of a <see cref="FlowTimeline"/>: a dot marker, its title, an optional
    /// timestamp and the custom content for the entry body.
    /// </summary>
    public class FlowTimelineItem : ContentControl
    {
        /// <summary>
        /// Defaults to an empty string rather than null, so the getter returns "" until a title is
        /// assigned.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(FlowTimelineItem),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Stored as plain text and never parsed or formatted here. The caller supplies the display
        /// form.
        /// </summary>
        public static readonly DependencyProperty TimestampProperty =
            DependencyProperty.Register(nameof(Timestamp), typeof(string), typeof(FlowTimelineItem),
                new PropertyMetadata(string.Empty));

        /// <summary>Color of this entry's marker dot.</summary>
        public static readonly DependencyProperty MarkerBrushProperty =
            DependencyProperty.Register(nameof(MarkerBrush), typeof(Brush), typeof(FlowTimelineItem),
                new PropertyMetadata(null));

        /// <summary>Optional glyph for the marker dot.</summary>
        public static readonly DependencyProperty IconGeometryProperty =
            DependencyProperty.Register(nameof(IconGeometry), typeof(Geometry), typeof(FlowTimelineItem),
                new PropertyMetadata(null));

        /// <summary>
        /// Points the default style key at this type, so the control takes its look from a style
        /// keyed on FlowTimelineItem.
        /// </summary>
        static FlowTimelineItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTimelineItem),
                new FrameworkPropertyMetadata(typeof(FlowTimelineItem)));
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Timestamp
        {
            get => (string)GetValue(TimestampProperty);
            set => SetValue(TimestampProperty, value);
        }

        /// <summary>
        /// Null by default. No brush is assigned in code.
        /// </summary>
        public Brush? MarkerBrush
        {
            get => (Brush?)GetValue(MarkerBrushProperty);
            set => SetValue(MarkerBrushProperty, value);
        }

        /// <summary>
        /// Null by default, in which case no glyph is supplied.
        /// </summary>
        public Geometry? IconGeometry
        {
            get => (Geometry?)GetValue(IconGeometryProperty);
            set => SetValue(IconGeometryProperty, value);
        }
    }
}

/*
 * Presents its items through a control with its own default style, wrapping each item that is not
 * already a FlowTimelineItem in a fresh FlowTimelineItem container.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// A vertical activity timeline. Populate with <see cref="FlowTimelineItem"/> children.
    /// </summary>
    public class FlowTimeline : ItemsControl
    {
        static FlowTimeline()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTimeline),
                new FrameworkPropertyMetadata(typeof(FlowTimeline)));
        }

        /// <summary>
        /// Items that are already FlowTimelineItem instances are used as is. Any other item, such
        /// as a string or a data object, gets a new container from GetContainerForItemOverride.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item) => item is FlowTimelineItem;
        protected override DependencyObject GetContainerForItemOverride() => new FlowTimelineItem();
    }
}

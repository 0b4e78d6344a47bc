/*
 * A tab item for one settings section that carries an icon, save mode, placement, id, kind and
 * scroll flag. WrapOnce swaps its content for the wrapper built by FlowSettingsShell.WrapBody and
 * keeps the original content in Body.
 */
using System.Windows;
using System.Windows.Media;

namespace DorraTra.UI.Controls
{
    public class FlowSettingsSection : FlowTabItem
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(Geometry), typeof(FlowSettingsSection),
                new PropertyMetadata(null));

        public Geometry? Icon
        {
            get => (Geometry?)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
        public FlowSettingsSaveMode SaveMode { get; set; }

        public FlowSettingsPlacement Placement { get; set; }

        /// <summary>감싸기 전의 원래 몸.</summary>
        public object? Body { get; private set; }
        internal bool Wrapped { get; private set; }

        /// <summary>몸은 한 번만 감싼다.</summary>
        internal void WrapOnce()
        {
            // Without this guard, a second call would wrap the wrapper.
            if (Wrapped) return;
            Wrapped = true;
            Body = Content;
            // Clearing Content first detaches the body from this item, because a WPF element can
            // have only one logical parent.
            Content = null;
            Content = FlowSettingsShell.WrapBody(Body, Scroll);
        }

        public string Id { get; set; } = "";
        public FlowSettingsSectionKind Kind { get; set; } = FlowSettingsSectionKind.App;

        /// <summary>
        /// Read only when WrapOnce runs.
        /// </summary>
        public bool Scroll { get; set; } = true;
        public FlowSettingsSection() { }
    }
}

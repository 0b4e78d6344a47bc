using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// Set an <see cref="FlowAreaHue"/> on a window: its area role brushes then point at the hue's resource
    /// tokens and inherit down to every child. A window that never sets it keeps no area brushes, so nothing
    /// changes unless a product opts in.
    /// </summary>
    public static class FlowArea
    {
        /// <summary>Which area color this element is in.</summary>
        public static readonly DependencyProperty HueProperty =
            DependencyProperty.RegisterAttached(
                "Hue", typeof(FlowAreaHue), typeof(FlowArea),
                new PropertyMetadata(FlowAreaHue.None, OnHueChanged));

        /// <summary>Area canvas brush (no role suffix); inherited by descendants.</summary>
        public static readonly DependencyProperty BrushProperty = RegisterBrush("Brush");
        /// <summary>Area tint brush (role "Tint"); inherited by descendants.</summary>
        public static readonly DependencyProperty TintBrushProperty = RegisterBrush("TintBrush");
        /// <summary>Selected/pressed fill (role "Soft"); inherited by descendants.</summary>
        public static readonly DependencyProperty SoftBrushProperty = RegisterBrush("SoftBrush");
        /// <summary>Content brush on top of <see cref="SoftBrushProperty"/> (role "Ink"); inherited by descendants.</summary>
        public static readonly DependencyProperty InkBrushProperty = RegisterBrush("InkBrush");
        /// <summary>Role "On" brush; inherited by descendants.</summary>
        public static readonly DependencyProperty OnBrushProperty = RegisterBrush("OnBrush");

        /// <summary>
        /// The setter triggers OnHueChanged, which rewrites all five role brushes at once.
        /// </summary>
        public static FlowAreaHue GetHue(DependencyObject d) => (FlowAreaHue)d.GetValue(HueProperty);
        public static void SetHue(DependencyObject d, FlowAreaHue value) => d.SetValue(HueProperty, value);

        public static Brush? GetBrush(DependencyObject d) => (Brush?)d.GetValue(BrushProperty);
        public static void SetBrush(DependencyObject d, Brush? value) => d.SetValue(BrushProperty, value);

        public static Brush? GetTintBrush(DependencyObject d) => (Brush?)d.GetValue(TintBrushProperty);
        public static void SetTintBrush(DependencyObject d, Brush? value) => d.SetValue(TintBrushProperty, value);

        public static Brush? GetSoftBrush(DependencyObject d) => (Brush?)d.GetValue(SoftBrushProperty);
        public static void SetSoftBrush(DependencyObject d, Brush? value) => d.SetValue(SoftBrushProperty, value);

        public static Brush? GetInkBrush(DependencyObject d) => (Brush?)d.GetValue(InkBrushProperty);
        public static void SetInkBrush(DependencyObject d, Brush? value) => d.SetValue(InkBrushProperty, value);

        public static Brush? GetOnBrush(DependencyObject d) => (Brush?)d.GetValue(OnBrushProperty);
        public static void SetOnBrush(DependencyObject d, Brush? value) => d.SetValue(OnBrushProperty, value);

        // Area brushes inherit down the element tree.
        private static DependencyProperty RegisterBrush(string name) =>
            DependencyProperty.RegisterAttached(name, typeof(Brush), typeof(FlowArea),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>Token prefix for a hue ("Area" + hue); None has none = no tint.</summary>
        public static string? TokenPrefix(FlowAreaHue hue) => hue == FlowAreaHue.None ? null : "Area" + hue;

        /// <summary>Resource key for a hue and role, e.g. "AreaGraySoftBrush". Null for None.</summary>
        public static string? BrushKey(FlowAreaHue hue, string role = "")
        {
            var prefix = TokenPrefix(hue);
            return prefix == null ? null : prefix + role + "Brush";
        }

        /// <summary>Point every role brush at the new hue's resources, or clear them when the hue is None.</summary>
        private static void OnHueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // All five roles are rewritten together so they never mix two hues.
            var hue = (FlowAreaHue)e.NewValue;
            Apply(d, BrushProperty, hue, "");
            Apply(d, TintBrushProperty, hue, "Tint");
            Apply(d, SoftBrushProperty, hue, "Soft");
            Apply(d, InkBrushProperty, hue, "Ink");
            Apply(d, OnBrushProperty, hue, "On");
        }

        private static void Apply(DependencyObject d, DependencyProperty dp, FlowAreaHue hue, string role)
        {
            var key = BrushKey(hue, role);
            if (key == null)
            {
                // Clearing, rather than setting null, drops the local value so the element
                // inherits its ancestor's area brush again.
                d.ClearValue(dp);
                return;
            }
            // Dynamic reference so the brush follows resource changes.
            if (d is FrameworkElement fe)
            {
                fe.SetResourceReference(dp, key);
                return;
            }
            if (d is FrameworkContentElement fce)
            {
                fce.SetResourceReference(dp, key);
                return;
            }
            // Other objects are not resource-aware; a one-time lookup is the fallback.
            d.SetValue(dp, System.Windows.Application.Current?.TryFindResource(key) as Brush);
        }
    }
}

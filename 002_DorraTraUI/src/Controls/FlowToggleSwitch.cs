/*
 * Moves a toggle button's thumb between x 0 and 14 through a TranslateTransform named in its
 * template. The move animates when the Toggle animation switch is on and snaps when the template
 * is applied. The cached transform is looked up in OnApplyTemplate, and OnChecked and OnUnchecked
 * both go through SyncThumbPosition. Hint and Description are paired: each property's change
 * callback passes its new value to FlowPropertyAlias.Mirror for the other property. The two corner
 * radius properties are only stored for the template.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// A compact On/Off toggle (radius 9) derived from <see cref="ToggleButton"/>: the thumb
    /// (x 0→14, 150ms cubic-out) slides on check changes, and keyboard support (Space) comes
    /// from the button base.
    /// </summary>
    public class FlowToggleSwitch : ToggleButton
    {
        /// <summary>
        /// Must name a TranslateTransform inside the template. Anything else leaves the thumb
        /// unmoved.
        /// </summary>
        private const string PartThumbTransform = "ThumbXf";
        // Thumb travel in DIPs: x 0 → 14.
        private const double OnX = 14.0;
        private const double OffX = 0.0;

        /// <summary>
        /// Null before the template is applied, or when the template has no matching transform.
        /// Every sync is then a no-op.
        /// </summary>
        private TranslateTransform? _thumbXf;

        /// <summary>The canonical explanatory-copy property for this control family.</summary>
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(nameof(Hint), typeof(string), typeof(FlowToggleSwitch),
                new PropertyMetadata(string.Empty, (d, e) => FlowPropertyAlias.Mirror(d, DescriptionProperty, e.NewValue)));

        /// <summary>Legacy spelling retained for source compatibility; mirrors <see cref="Hint"/>.</summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(FlowToggleSwitch),
                new PropertyMetadata(string.Empty, (d, e) => FlowPropertyAlias.Mirror(d, HintProperty, e.NewValue)));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowToggleSwitch),
                new PropertyMetadata(new CornerRadius(9)));

        /// <summary>Corner radius of the track thumb.</summary>
        public static readonly DependencyProperty ThumbCornerRadiusProperty =
            DependencyProperty.Register(nameof(ThumbCornerRadius), typeof(CornerRadius), typeof(FlowToggleSwitch),
                new PropertyMetadata(new CornerRadius(7)));

        static FlowToggleSwitch()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowToggleSwitch),
                new FrameworkPropertyMetadata(typeof(FlowToggleSwitch)));
        }

        /// <summary>
        /// Snaps without animation, so applying or reapplying a template shows the current state
        /// instead of sliding into it.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _thumbXf = FindThumbTransform();
            SyncThumbPosition(animate: false);
        }

        private TranslateTransform? FindThumbTransform()
        {
            return Template?.FindName(PartThumbTransform, this) as TranslateTransform;
        }

        /// <summary>
        /// Whether the move animates is read from the Toggle switch on each change.
        /// </summary>
        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            SyncThumbPosition(animate: Services.FlowAnimations.Default.Toggle);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            SyncThumbPosition(animate: Services.FlowAnimations.Default.Toggle);
        }

        /// <summary>
        /// IsChecked == true sends only the checked state to 14. Unchecked and indeterminate (null)
        /// both go to 0.
        /// </summary>
        private void SyncThumbPosition(bool animate)
        {
            if (_thumbXf is null)
                return;

            double targetX = IsChecked == true ? OnX : OffX;
            if (!animate)
            {
                // Removing the held animation first is required, because a HoldEnd animation would
                // otherwise keep overriding the local X value.
                _thumbXf.BeginAnimation(TranslateTransform.XProperty, null);
                _thumbXf.X = targetX;
                return;
            }

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // No From value is set, so the slide starts from the thumb's current animated
            // position. Reversing mid-slide continues smoothly, and SnapshotAndReplace takes over
            // from the running animation.
            var anim = new DoubleAnimation
            {
                To = targetX,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd,
            };

            _thumbXf.BeginAnimation(TranslateTransform.XProperty, anim, HandoffBehavior.SnapshotAndReplace);
        }

        public string Hint
        {
            get => (string)GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public CornerRadius ThumbCornerRadius
        {
            get => (CornerRadius)GetValue(ThumbCornerRadiusProperty);
            set => SetValue(ThumbCornerRadiusProperty, value);
        }
    }
}

/*
 * Keeps two clamped integer properties (hour 0–23, minute 0–59) and one TimeSpan property in step,
 * so a binding on either form sees edits made through the other. An edit to Hour or Minute
 * rebuilds SelectedTime with zero seconds. An edit to SelectedTime splits it back into its hour
 * and minute components. The instance flag _suppressSync is raised around each write-back, so a
 * sync started from one side is not echoed back from the other.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// A numeric hour/minute time picker whose <see cref="Hour"/> and <see cref="Minute"/>
    /// are kept in sync with <see cref="SelectedTime"/>.
    /// </summary>
    public class FlowTimePicker : Control
    {
        /// <summary>
        /// Coercion runs before the change callback, so the callback always sees the clamped value.
        /// For example, setting 27 stores 23.
        /// </summary>
        public static readonly DependencyProperty HourProperty =
            DependencyProperty.Register(nameof(Hour), typeof(int), typeof(FlowTimePicker),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnHourOrMinuteChanged, CoerceHour));

        public static readonly DependencyProperty MinuteProperty =
            DependencyProperty.Register(nameof(Minute), typeof(int), typeof(FlowTimePicker),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnHourOrMinuteChanged, CoerceMinute));

        /// <summary>
        /// Only the Hours and Minutes components are read back from this value. For 1.02:30:45,
        /// Hour becomes 2 and Minute becomes 30, and the day and seconds are dropped.
        /// </summary>
        public static readonly DependencyProperty SelectedTimeProperty =
            DependencyProperty.Register(nameof(SelectedTime), typeof(TimeSpan), typeof(FlowTimePicker),
                new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedTimeChanged));

        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(FlowTimePicker),
                new PropertyMetadata(false));

        public static readonly DependencyProperty SizeProperty =
            DependencyProperty.Register(nameof(Size), typeof(FlowControlSize), typeof(FlowTimePicker),
                new PropertyMetadata(FlowControlSize.Base));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowTimePicker),
                new PropertyMetadata(new CornerRadius(4)));

        static FlowTimePicker() => DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTimePicker),
                new FrameworkPropertyMetadata(typeof(FlowTimePicker)));

        /// <summary>
        /// True only while one of the change callbacks is writing the other side. It is reset in a
        /// finally block, so an exception during the write cannot leave syncing disabled.
        /// </summary>
        bool _suppressSync;

        public int Hour
        {
            get => (int)GetValue(HourProperty);
            set => SetValue(HourProperty, value);
        }

        public int Minute
        {
            get => (int)GetValue(MinuteProperty);
            set => SetValue(MinuteProperty, value);
        }

        public TimeSpan SelectedTime
        {
            get => (TimeSpan)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            set => SetValue(HasErrorProperty, value);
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

        /// <summary>
        /// Out-of-range input is pinned rather than rejected: -5 becomes 0, and a minute of 75
        /// becomes 59.
        /// </summary>
        private static object CoerceHour(DependencyObject d, object baseValue) => Math.Clamp((int)baseValue, 0, 23);
        private static object CoerceMinute(DependencyObject d, object baseValue) => Math.Clamp((int)baseValue, 0, 59);

        /// <summary>
        /// Builds the time from both current values, so changing Hour alone keeps the existing
        /// Minute. Seconds are always set to 0.
        /// </summary>
        private static void OnHourOrMinuteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as FlowTimePicker;
            if (self is null || self._suppressSync)
                return;
            self._suppressSync = true;
            try
            {
                // SetCurrentValue changes the value without replacing a binding on SelectedTime,
                // so two-way bindings stay alive.
                self.SetCurrentValue(SelectedTimeProperty,
                    new TimeSpan(self.Hour, self.Minute, 0));
            }
            finally
            {
                self._suppressSync = false;
            }
        }

        /// <summary>
        /// A negative TimeSpan yields negative components, which coercion then clamps to 0.
        /// </summary>
        private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var self = d as FlowTimePicker;
            if (self is null || self._suppressSync)
                return;
            var t = (TimeSpan)e.NewValue!;
            // The flag must be set before both writes. Otherwise the Hour write would trigger
            // OnHourOrMinuteChanged, which would push the new hour with the old minute into
            // SelectedTime and overwrite the incoming value.
            self._suppressSync = true;
            try
            {
                self.SetCurrentValue(HourProperty, t.Hours);
                self.SetCurrentValue(MinuteProperty, t.Minutes);
            }
            finally
            {
                self._suppressSync = false;
            }
        }
    }
}

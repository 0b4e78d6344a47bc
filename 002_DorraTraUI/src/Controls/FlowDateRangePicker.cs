/*
 * Holds a nullable start and end date that bind two-way by default, and shows them through two
 * Calendar template parts and the read-only DisplayText and HasRange. A change from a binding or a
 * calendar reaches OnDatesChanged. It swaps an inverted pair, refreshes the display, pushes the
 * dates into the calendars and raises RangeChanged. Calendar picks come back through
 * OnStartChanged and OnEndChanged. The shared _suppressSync flag keeps the swap and the calendar
 * write-back from feeding into themselves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Date range picker — trigger button shows formatted range or placeholder,
/// popup hosts two Calendars (start and end). An inverted range is swapped
/// so StartDate never lies after EndDate.
/// </summary>
[TemplatePart(Name = PartStartCalendar, Type = typeof(Calendar))]
[TemplatePart(Name = PartEndCalendar, Type = typeof(Calendar))]
[TemplatePart(Name = PartToggle, Type = typeof(ToggleButton))]
public partial class FlowDateRangePicker : Control
{
	private const string PartStartCalendar = "PART_StartCalendar";
	private const string PartEndCalendar = "PART_EndCalendar";
	private const string PartToggle = "PART_Toggle";

	private Calendar? _startCal;
	private Calendar? _endCal;
	private ToggleButton? _toggle;
	/// <summary>
	/// True while this control writes its own dates or calendar selections; the handlers that see
	/// it return at once.
	/// </summary>
	private bool _suppressSync;

	public static readonly DependencyProperty StartDateProperty =
		DependencyProperty.Register(
			nameof(StartDate), typeof(DateTime?), typeof(FlowDateRangePicker),
			new FrameworkPropertyMetadata(null,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnDatesChanged));

	public static readonly DependencyProperty EndDateProperty =
		DependencyProperty.Register(
			nameof(EndDate), typeof(DateTime?), typeof(FlowDateRangePicker),
			new FrameworkPropertyMetadata(null,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnDatesChanged));

	public static readonly DependencyProperty IsDropDownOpenProperty =
		DependencyProperty.Register(
			nameof(IsDropDownOpen), typeof(bool), typeof(FlowDateRangePicker),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

	public static readonly DependencyProperty CornerRadiusProperty =
		DependencyProperty.Register(
			nameof(CornerRadius), typeof(CornerRadius), typeof(FlowDateRangePicker),
			new PropertyMetadata(new CornerRadius(4)));

	/// <summary>
	/// Format string applied with the current culture by UpdateDisplay.
	/// </summary>
	public static readonly DependencyProperty DateFormatProperty =
		DependencyProperty.Register(
			nameof(DateFormat), typeof(string), typeof(FlowDateRangePicker),
			new PropertyMetadata("yyyy-MM-dd"));

	public static readonly DependencyProperty PlaceholderProperty =
		DependencyProperty.Register(
			nameof(Placeholder), typeof(string), typeof(FlowDateRangePicker),
			new PropertyMetadata(Strings.PickARange));

	/// <summary>
	/// Read-only keys: only this class can set DisplayText and HasRange, and it does so in
	/// UpdateDisplay.
	/// </summary>
	private static readonly DependencyPropertyKey DisplayTextPropertyKey =
		DependencyProperty.RegisterReadOnly(
			nameof(DisplayText), typeof(string), typeof(FlowDateRangePicker),
			new PropertyMetadata(string.Empty));
	public static readonly DependencyProperty DisplayTextProperty = DisplayTextPropertyKey.DependencyProperty;

	private static readonly DependencyPropertyKey HasRangePropertyKey =
		DependencyProperty.RegisterReadOnly(
			nameof(HasRange), typeof(bool), typeof(FlowDateRangePicker),
			new PropertyMetadata(false));
	public static readonly DependencyProperty HasRangeProperty = HasRangePropertyKey.DependencyProperty;

	static FlowDateRangePicker()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDateRangePicker),
			new FrameworkPropertyMetadata(typeof(FlowDateRangePicker)));
	}

	public FlowDateRangePicker()
	{
		// Closes the drop-down when the control leaves the tree.
		Unloaded += OnUnloaded;
	}

	public DateTime? StartDate
	{
		get => (DateTime?)GetValue(StartDateProperty);
		set => SetValue(StartDateProperty, value);
	}

	public DateTime? EndDate
	{
		get => (DateTime?)GetValue(EndDateProperty);
		set => SetValue(EndDateProperty, value);
	}

	public bool IsDropDownOpen
	{
		get => (bool)GetValue(IsDropDownOpenProperty);
		set => SetValue(IsDropDownOpenProperty, value);
	}

	public CornerRadius CornerRadius
	{
		get => (CornerRadius)GetValue(CornerRadiusProperty);
		set => SetValue(CornerRadiusProperty, value);
	}

	public string DateFormat
	{
		get => (string)GetValue(DateFormatProperty);
		set => SetValue(DateFormatProperty, value);
	}

	public string Placeholder
	{
		get => (string)GetValue(PlaceholderProperty);
		set => SetValue(PlaceholderProperty, value);
	}

	public string DisplayText => (string)GetValue(DisplayTextProperty);
	public bool HasRange => (bool)GetValue(HasRangeProperty);

	public event EventHandler? RangeChanged;

	private static void OnDatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not FlowDateRangePicker picker)
			return;

		// Re-entrancy guard — the swap below writes back through the
		// same path, do not loop when it does.
		if (picker._suppressSync)
			return;

		// Enforce StartDate <= EndDate by swapping.
		picker._suppressSync = true;
		// Example: start on the 10th, then end set to the 5th, gives start 5th and end 10th. The
		// two writes inside re-enter OnDatesChanged but return at the guard, so display, calendars
		// and RangeChanged run once, below.
		try
		{
			if (picker.StartDate is { } s && picker.EndDate is { } end && end < s)
			{
				picker.StartDate = end;
				picker.EndDate = s;
			}
		}
		finally
		{
			picker._suppressSync = false;
		}

		// These run for every change that passes the guard, including a date cleared to null.
		picker.UpdateDisplay();
		picker.SyncCalendarsFromState();
		picker.RangeChanged?.Invoke(picker, EventArgs.Empty);
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();

		// Handlers on calendars from an earlier template are removed, so those calendars no longer
		// change the dates.
		if (_startCal != null)
			_startCal.SelectedDatesChanged -= OnStartChanged;
		if (_endCal != null)
			_endCal.SelectedDatesChanged -= OnEndChanged;

		_startCal = GetTemplateChild(PartStartCalendar) as Calendar;
		_endCal = GetTemplateChild(PartEndCalendar) as Calendar;
		_toggle = GetTemplateChild(PartToggle) as ToggleButton;

		if (_startCal != null)
			_startCal.SelectedDatesChanged += OnStartChanged;
		if (_endCal != null)
			_endCal.SelectedDatesChanged += OnEndChanged;

		// Fills the new parts from the current state, since dates may have been set before any
		// template existed.
		UpdateDisplay();
		SyncCalendarsFromState();
	}

	/// <summary>
	/// Writes DisplayText ("start – end" in DateFormat; an open side stays blank) and HasRange,
	/// which is true only when both dates are set.
	/// </summary>
	private void UpdateDisplay()
	{
		// An open side formats to an empty string, so a start date alone shows as the start
		// followed by " – " and nothing after it.
		string Format(DateTime? d) => d?.ToString(DateFormat, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
		SetValue(HasRangePropertyKey, StartDate.HasValue && EndDate.HasValue);
		SetValue(DisplayTextPropertyKey, StartDate is null && EndDate is null
			? string.Empty
			: Format(StartDate) + " – " + Format(EndDate));
	}

	private void OnStartChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (_suppressSync)
			return;
		// A cleared calendar selection leaves the date as it is; only a picked date is written.
		if (_startCal?.SelectedDate is { } d)
			StartDate = d;
	}

	private void OnEndChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (_suppressSync)
			return;
		if (_endCal?.SelectedDate is { } d)
			EndDate = d;
	}

	private void SyncCalendarsFromState()
	{
		// Sets calendar selections under the guard, so the SelectedDatesChanged events this raises
		// do not write the dates back.
		if (_startCal == null && _endCal == null)
			return;

		_suppressSync = true;
		try
		{
			if (_startCal != null)
				_startCal.SelectedDate = StartDate;
			if (_endCal != null)
				_endCal.SelectedDate = EndDate;

			// Navigate calendars to their selected dates so the user sees the
			// chosen month, not today's default.
			if (_startCal is { } startCal && StartDate is { } sD)
				startCal.DisplayDate = sD;
			if (_endCal is { } endCal && EndDate is { } eD)
				endCal.DisplayDate = eD;
		}
		finally
		{
			_suppressSync = false;
		}
	}

	private void OnUnloaded(object? sender, RoutedEventArgs e)
	{
		// SetCurrentValue closes the drop-down without replacing a binding on IsDropDownOpen.
		if (IsDropDownOpen)
			SetCurrentValue(IsDropDownOpenProperty, false);
	}
}

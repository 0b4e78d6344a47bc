/*
 * Extends DatePicker with appearance properties and a watermark that shows Placeholder or a
 * default prompt. OnApplyTemplate finds the inner text box and applies its template so its
 * watermark part exists. It then binds the watermark's content to Placeholder through a converter.
 * The binding is set again when the text box loads, in case the part could not be reached earlier.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Scoped DatePicker wrapper with placeholder text, leading icon slot,
/// error state, size and corner radius. Reuses BCL DatePicker logic
/// (date parsing, text formatting, DisplayDateStart / DisplayDateEnd
/// validation) — only chrome is Flow-scoped.
/// </summary>
public class FlowDatePicker : DatePicker
{
	public static readonly DependencyProperty PlaceholderProperty =
		DependencyProperty.Register(
			nameof(Placeholder),
			typeof(string),
			typeof(FlowDatePicker),
			new PropertyMetadata(null));

	/// <summary>
	/// Text box from the current template; it is kept so its Loaded handler can be removed when the
	/// template is replaced.
	/// </summary>
	private DatePickerTextBox? _innerTextBox;

	public string? Placeholder
	{
		get => (string?)GetValue(PlaceholderProperty);
		set => SetValue(PlaceholderProperty, value);
	}

	public override void OnApplyTemplate()
	{
		// Unhook the previous template's text box before taking the new one, so the old box no
		// longer calls BindWatermark.
		if (_innerTextBox != null)
			_innerTextBox.Loaded -= OnInnerTextBoxLoaded;

		base.OnApplyTemplate();
		_innerTextBox = GetTemplateChild("PART_TextBox") as DatePickerTextBox;
		if (_innerTextBox == null)
			return;

		_innerTextBox.Loaded += OnInnerTextBoxLoaded;
		// Applying the inner template now makes PART_Watermark findable before the box has loaded.
		_innerTextBox.ApplyTemplate();
		BindWatermark();
	}

	private void OnInnerTextBoxLoaded(object? sender, RoutedEventArgs e)
	{
		BindWatermark();
	}

	internal ContentControl? WatermarkPart
		=> _innerTextBox?.Template?.FindName("PART_Watermark", _innerTextBox) as ContentControl;

	private void BindWatermark()
	{
		var watermark = WatermarkPart;
		if (watermark == null)
			return;

		// Source is this control, so the watermark follows later changes to Placeholder.
		watermark.SetBinding(
			ContentControl.ContentProperty,
			new Binding(nameof(Placeholder))
			{
				Source = this,
				Converter = PlaceholderFallbackConverter.Instance
			});
	}

	/// <summary>
	/// One-way converter: a null or empty Placeholder becomes FlowStrings.DatePickerPlaceholder,
	/// and ConvertBack writes nothing back.
	/// </summary>
	private sealed class PlaceholderFallbackConverter : IValueConverter
	{
		public static readonly PlaceholderFallbackConverter Instance = new();

		public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		{
			return value is string { Length: > 0 } s ? s : FlowStrings.DatePickerPlaceholder;
		}

		public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
			=> Binding.DoNothing;
	}

	public static readonly DependencyProperty LeadingIconProperty =
		DependencyProperty.Register(
			nameof(LeadingIcon),
			typeof(Geometry),
			typeof(FlowDatePicker),
			new PropertyMetadata(null));

	public Geometry? LeadingIcon
	{
		get => (Geometry?)GetValue(LeadingIconProperty);
		set => SetValue(LeadingIconProperty, value);
	}

	public static readonly DependencyProperty HasErrorProperty =
		DependencyProperty.Register(
			nameof(HasError),
			typeof(bool),
			typeof(FlowDatePicker),
			new PropertyMetadata(false));

	public bool HasError
	{
		get => (bool)GetValue(HasErrorProperty);
		set => SetValue(HasErrorProperty, value);
	}

	public static readonly DependencyProperty SizeProperty =
		DependencyProperty.Register(
			nameof(Size),
			typeof(FlowControlSize),
			typeof(FlowDatePicker),
			new PropertyMetadata(FlowControlSize.Base));

	public FlowControlSize Size
	{
		get => (FlowControlSize)GetValue(SizeProperty);
		set => SetValue(SizeProperty, value);
	}

	public static readonly DependencyProperty CornerRadiusProperty =
		DependencyProperty.Register(
			nameof(CornerRadius),
			typeof(CornerRadius),
			typeof(FlowDatePicker),
			new PropertyMetadata(new CornerRadius(4)));

	public CornerRadius CornerRadius
	{
		get => (CornerRadius)GetValue(CornerRadiusProperty);
		set => SetValue(CornerRadiusProperty, value);
	}

	static FlowDatePicker()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDatePicker),
			new FrameworkPropertyMetadata(typeof(FlowDatePicker)));
	}
}

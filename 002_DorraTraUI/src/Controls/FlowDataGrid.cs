using System.Windows;
using System.Windows.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// DataGrid variant with its own default style and an
/// <c>EmptyText</c> dependency property for the text shown when the grid is empty.
/// </summary>
public class FlowDataGrid : DataGrid
{
	/// <summary>
	/// Defaults to the localized no-data text; set to another string to override it per grid.
	/// </summary>
	public static readonly DependencyProperty EmptyTextProperty =
		DependencyProperty.Register(
			nameof(EmptyText),
			typeof(string),
			typeof(FlowDataGrid),
			new PropertyMetadata(Strings.NoDataToDisplay));

	static FlowDataGrid()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDataGrid), new FrameworkPropertyMetadata(typeof(FlowDataGrid)));
	}

	public string EmptyText
	{
		get => (string)GetValue(EmptyTextProperty);
		set => SetValue(EmptyTextProperty, value);
	}
}

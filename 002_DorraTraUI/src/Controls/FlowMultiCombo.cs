using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DorraTra.Core.Logging;

namespace DorraTra.UI.Controls;

/// <summary>
/// 여러 항목을 체크박스로 선택하는 다중 선택 콤보.
///
/// <para>
/// <see cref="SelectedItems"/>(<c>IList</c> 보유), <c>SelectionChanged</c> 라우티드 이벤트,
/// 팝업 드롭다운의 체크박스 목록으로 구성된다.
/// </para>
///
/// <para>
/// 팝업(<c>Popup</c>) + <c>ToggleButton</c> + <c>ItemsControl</c>(팝업 안) 조합의 UI 는 템플릿이 맡고,
/// 이 클래스는 <c>Rebuild</c> 로 팝업 안 체크박스를 만들어 선택 콜렉션과 동기화한다.
/// </para>
/// </summary>
public class FlowMultiCombo : Control
{
	public static readonly DependencyProperty ItemsSourceProperty =
		DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(FlowMultiCombo),
			new PropertyMetadata(null, OnItemsChanged));

	public static readonly DependencyProperty SelectedItemsProperty =
		DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(FlowMultiCombo),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				OnSelectionChanged));

	public static readonly DependencyProperty PlaceholderProperty =
		DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(FlowMultiCombo),
			new PropertyMetadata(FlowStrings.MultiComboPlaceholder));

	public static readonly DependencyProperty DisplayTextProperty =
		DependencyProperty.Register(nameof(DisplayText), typeof(string), typeof(FlowMultiCombo),
			new PropertyMetadata(string.Empty));

	// 항목 라벨로 쓸 속성 경로(점 구분). 비어 있으면 항목의 ToString 을 쓴다. 바뀌면 목록을 다시 만든다.
	public static readonly DependencyProperty DisplayMemberPathProperty =
		DependencyProperty.Register(nameof(DisplayMemberPath), typeof(string), typeof(FlowMultiCombo),
			new PropertyMetadata(string.Empty, OnDisplayMemberPathChanged));

	public static readonly RoutedEvent SelectionChangedEvent =
		EventManager.RegisterRoutedEvent(nameof(SelectionChanged), RoutingStrategy.Bubble,
			typeof(SelectionChangedEventHandler), typeof(FlowMultiCombo));

	public IEnumerable? ItemsSource
	{
		get => (IEnumerable?)GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}

	/// <summary>선택 항목 콜렉션. 기본값은 <c>ObservableCollection</c></summary>
	public IList? SelectedItems
	{
		get => (IList?)GetValue(SelectedItemsProperty);
		set => SetValue(SelectedItemsProperty, value);
	}

	public string Placeholder
	{
		get => (string)GetValue(PlaceholderProperty);
		set => SetValue(PlaceholderProperty, value);
	}

	/// <summary>선택된 항목의 표시 텍스트(토글 버튼에 표시)</summary>
	public string DisplayText
	{
		get => (string)GetValue(DisplayTextProperty);
		private set => SetValue(DisplayTextProperty, value);
	}

	/// <summary><see cref="DisplayMemberPathProperty"/> 옵션</summary>
	public string DisplayMemberPath
	{
		get => (string)GetValue(DisplayMemberPathProperty);
		set => SetValue(DisplayMemberPathProperty, value);
	}

	private static void OnDisplayMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
		((FlowMultiCombo)d).Rebuild();

	/// <summary>선택 변경(항목 체크/해제) 시 발생. <c>(removed, added)</c> 를 담아 보낸다.</summary>
	public event SelectionChangedEventHandler SelectionChanged
	{
		add => AddHandler(SelectionChangedEvent, value);
		remove => RemoveHandler(SelectionChangedEvent, value);
	}

	// 템플릿 파트
	private const string PartItems = "PART_Items";
	private const string PartToggle = "PART_Toggle";
	private const string PartPopup = "PART_Popup";

	private ItemsControl? _itemsHost;
	private ToggleButton? _toggle;
	private Popup? _popup;
	private bool _syncingChecks;

	static FlowMultiCombo()
	{
		DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowMultiCombo),
			new FrameworkPropertyMetadata(typeof(FlowMultiCombo)));
	}

	public FlowMultiCombo()
	{
		FlowUiStrings.BindDefault(this, PlaceholderProperty, "Pick");

		// 기본 선택 콜렉션은 내부에서 만든다.
		SetCurrentValue(SelectedItemsProperty, new System.Collections.ObjectModel.ObservableCollection<object>());
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();

		// OnApplyTemplate 재호출(테마 변경 등)에 대비해 이전 파트 핸들러를 제거한 뒤 다시 건다.
		if (_popup != null)
			_popup.Opened -= OnPopupOpened;

		_itemsHost = GetTemplateChild(PartItems) as ItemsControl;
		_toggle = GetTemplateChild(PartToggle) as ToggleButton;
		_popup = GetTemplateChild(PartPopup) as Popup;
		if (_popup != null)
			_popup.Opened += OnPopupOpened;

		Rebuild();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Handled) return;

		// While the popup is open, Space is left to the focused checkbox, which toggles it.
		if (_popup?.IsOpen != true)
		{
			// 팝업이 닫힌 상태: Down/Space/Enter/F4 로 연다.
			if (e.Key == Key.Down || e.Key == Key.Space || e.Key == Key.Enter || e.Key == Key.F4)
			{
				if (_popup != null) _popup.IsOpen = true;
				e.Handled = true;
			}
			return;
		}

		// 팝업이 열린 상태: Enter/Escape 는 닫고, Up/Down 은 팝업 안 체크박스 사이를 이동한다.
		switch (e.Key)
		{
			case Key.Enter:
				_popup.IsOpen = false;
				_toggle?.Focus();
				e.Handled = true;
				break;

			case Key.Escape:
				_popup.IsOpen = false;
				_toggle?.Focus();
				e.Handled = true;
				break;

			case Key.Up:
				MoveHighlight(-1);
				e.Handled = true;
				break;

			case Key.Down:
				MoveHighlight(1);
				e.Handled = true;
				break;
		}
	}

	/// <summary>팝업 체크박스 사이에서 포커스를 ±1칸 이동한다.</summary>
	private void MoveHighlight(int delta)
	{
		if (_itemsHost == null || _itemsHost.Items.Count == 0) return;

		var current = -1;
		for (var i = 0; i < _itemsHost.Items.Count; i++)
			if (_itemsHost.Items[i] is FlowCheckBox c && c.IsKeyboardFocusWithin) { current = i; break; }

		// With nothing focused, Down starts at the first box and Up at the last; after that the
		// index clamps at both ends instead of wrapping.
		var next = current < 0
			? (delta > 0 ? 0 : _itemsHost.Items.Count - 1)
			: Math.Clamp(current + delta, 0, _itemsHost.Items.Count - 1);

		if (_itemsHost.Items[next] is FlowCheckBox cb)
			cb.Focus();
	}

	private void OnPopupOpened(object? sender, EventArgs e)
	{
		// 팝업이 열리면 첫 항목에 포커스를 준다.
		if (_itemsHost == null) return;
		foreach (var item in _itemsHost.Items)
			if (item is FlowCheckBox cb) { cb.Focus(); break; }
	}

	private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var self = (FlowMultiCombo)d;

		// ItemsSource 가 INotifyCollectionChanged 면 변경 때마다 목록을 다시 만든다.
		if (e.OldValue is INotifyCollectionChanged oldCollection)
			oldCollection.CollectionChanged -= self.OnItemsSourceMutated;
		if (e.NewValue is INotifyCollectionChanged newCollection)
			newCollection.CollectionChanged += self.OnItemsSourceMutated;

		self.Rebuild();
	}

	private void OnItemsSourceMutated(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

	private static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var self = (FlowMultiCombo)d;

		// 선택 콜렉션 자체가 바뀌면 변경 알림 구독을 새 콜렉션으로 옮긴다.
		if (e.OldValue is INotifyCollectionChanged oldCollection)
			oldCollection.CollectionChanged -= self.OnSelectionMutated;
		if (e.NewValue is INotifyCollectionChanged newCollection)
			newCollection.CollectionChanged += self.OnSelectionMutated;

		self.SyncChecks();
		self.UpdateDisplayText();
		// Replacing the whole collection reports every old item as removed and every new item as
		// added, even where the two share items; nothing is raised when both are empty or null.
		self.RaiseSelectionChanged((e.OldValue as IList)?.Cast<object>().ToList() ?? [], (e.NewValue as IList)?.Cast<object>().ToList() ?? []);
	}

	/// <summary>
	/// 선택 콜렉션의 내용이 바뀐 경우에도 체크 표시와 표시 텍스트를 갱신하고 SelectionChanged 를 발생시킨다.
	/// INotifyCollectionChanged 가 없는 IList 는 이 핸들러 없이 셋터 변경만 반영된다.
	/// </summary>
	private void OnSelectionMutated(object? sender, NotifyCollectionChangedEventArgs e)
	{
		SyncChecks();
		UpdateDisplayText();
		// A Reset notification carries no OldItems or NewItems, so clearing an
		// ObservableCollection raises no SelectionChanged; the checks and text still update.
		RaiseSelectionChanged(e.OldItems?.Cast<object>().ToList() ?? [], e.NewItems?.Cast<object>().ToList() ?? []);
	}

	/// <summary>
	/// 라우티드 <c>SelectionChangedEvent</c> 를 발생시킨다: 실제 (removed, added) 가 비어 있지 않을 때만 발생한다.
	/// </summary>
	private void RaiseSelectionChanged(List<object> removed, List<object> added)
	{
		if (removed.Count == 0 && added.Count == 0) return;
		RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, removed, added));
	}

	/// <summary>항목 표시 텍스트(<see cref="DisplayMemberPath"/> 지정 시 해당 속성, 아니면 ToString)</summary>
	private string GetLabel(object? item)
	{
		if (item == null) return string.Empty;
		var path = DisplayMemberPath;
		if (string.IsNullOrWhiteSpace(path)) return item.ToString() ?? string.Empty;

		object? value = item;
		// Each dot-separated segment is read by reflection on the runtime type; a null partway
		// stops the walk and gives an empty label, while a missing property logs a warning and
		// falls back to the item's ToString.
		foreach (var name in path.Split('.'))
		{
			if (value == null) break;
			var prop = value.GetType().GetProperty(name.Trim());
			if (prop == null)
			{
				DiagLog.Warn("FlowMultiCombo.DisplayMemberPath",
					$"'{path}' 의 '{name}' 속성이 {value.GetType().Name} 에 없습니다.");
				return item.ToString() ?? string.Empty;
			}
			value = prop.GetValue(value);
		}

		return value?.ToString() ?? string.Empty;
	}

	private void SyncChecks()
	{
		if (_itemsHost == null) return;
		_syncingChecks = true;
		try
		{
			foreach (var item in _itemsHost.Items)
			{
				if (item is FlowCheckBox cb)
				{
					// Matching uses IList.Contains on the Tag, so items are compared by their
					// Equals; duplicate equal items in ItemsSource check and uncheck together.
					var shouldBeChecked = SelectedItems?.Contains(cb.Tag) == true;
					if (cb.IsChecked != shouldBeChecked)
						cb.IsChecked = shouldBeChecked;
				}
			}
		}
		finally { _syncingChecks = false; }
	}

	private void Rebuild()
	{
		if (_itemsHost == null) return;

		// 기존 체크박스 핸들러 제거
		foreach (var item in _itemsHost.Items)
		{
			if (item is FlowCheckBox cb)
			{
				cb.Checked -= OnItemChecked;
				cb.Unchecked -= OnItemUnchecked;
			}
		}

		// Clearing first means every rebuild discards the old checkboxes, so their focus is lost;
		// any ItemsSource change rebuilds the whole list.
		_itemsHost.Items.Clear();

		if (ItemsSource == null)
		{
			UpdateDisplayText();
			return;
		}

		foreach (var item in ItemsSource)
		{
			var label = GetLabel(item);
			var checkBox = new FlowCheckBox
			{
				Content = label,
				IsChecked = SelectedItems?.Contains(item) == true,
				Margin = new Thickness(8, 4, 8, 4),
				Focusable = true,
				IsTabStop = true,
				Tag = item
			};
			// FlowFocusVisual 리소스가 있을 때만 포커스 스타일을 덮어쓴다.
			if (TryFindResource("FlowFocusVisual") is Style focusVisualStyle)
				checkBox.FocusVisualStyle = focusVisualStyle;
			checkBox.Checked += OnItemChecked;
			checkBox.Unchecked += OnItemUnchecked;
			_itemsHost.Items.Add(checkBox);
		}

		UpdateDisplayText();
	}

	// 체크박스를 누르면 SelectedItems 에 항목을 추가/제거한다. SelectedItems 가 null 이면 무시한다.
	// `_syncingChecks` 는 콤보가 체크박스 IsChecked 를 직접 갱신하는 동안(SyncChecks) 이 핸들러가
	// 되돌아와 재진입하지 않도록 막는다.
	private void OnItemChecked(object sender, RoutedEventArgs e)
	{
		if (_syncingChecks || sender is not FlowCheckBox cb) return;
		var item = cb.Tag;
		// Null items are never added, so a null entry in ItemsSource shows a checkbox that cannot
		// be selected.
		if (SelectedItems != null && item != null && !SelectedItems.Contains(item))
		{
			SelectedItems.Add(item);
			// For an INotifyCollectionChanged collection the Add has already run
			// OnSelectionMutated, so this second text update only matters for plain lists.
			UpdateDisplayText();
			// IList(List 등)는 CollectionChanged 가 없어 OnSelectionMutated 가 불리지 않는다. 직접 발사한다.
			if (SelectedItems is not INotifyCollectionChanged)
				RaiseSelectionChanged([], [item]);
		}
	}

	private void OnItemUnchecked(object sender, RoutedEventArgs e)
	{
		if (_syncingChecks || sender is not FlowCheckBox cb) return;
		var item = cb.Tag;
		if (SelectedItems != null && item != null && SelectedItems.Contains(item))
		{
			SelectedItems.Remove(item);
			UpdateDisplayText();
			// OnItemChecked 와 같은 이유로 IList 경로에서는 직접 발사. ObservableCollection 경로는
			// CollectionChanged 핸들러가 발사하므로 중복 발사하지 않는다.
			if (SelectedItems is not INotifyCollectionChanged)
				RaiseSelectionChanged([item], []);
		}
	}

	private void UpdateDisplayText()
	{
		if (SelectedItems == null || SelectedItems.Count == 0)
		{
			DisplayText = string.Empty;
			return;
		}

		var selectedLabels = SelectedItems.Cast<object>().Select(GetLabel).ToList();
		// Example: selected items labelled "A" and "B" give "A, B"; with nothing selected the text
		// is empty so the template can show Placeholder.
		DisplayText = string.Join(", ", selectedLabels);
	}
}

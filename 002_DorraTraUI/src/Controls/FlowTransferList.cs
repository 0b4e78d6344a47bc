/*
 * Implements a two-list picker that moves items between an available list and a selected list. The
 * two IList properties are the only record of which side holds each item. Template parts supply
 * two ListBoxes and four move buttons, and OnApplyTemplate rewires their handlers each time a
 * template is applied. Button clicks, double-clicks and Enter or Space all go through one Move
 * routine. The read-only HasSourceItems and HasTargetItems flags are recomputed whenever either
 * list is replaced, or when its contents change if it raises change notifications.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorraTra.UI.Controls;

/// <summary>
/// 듀얼 목록 편집기. Available(SourceItems) ⇄ Selected(TargetItems).
/// </summary>
public class FlowTransferList : Control
{
    /// <summary>
    /// Replacing either list moves the change subscription from the old collection to the new one.
    /// </summary>
    public static readonly DependencyProperty SourceItemsProperty =
        DependencyProperty.Register(nameof(SourceItems), typeof(IList), typeof(FlowTransferList),
            new PropertyMetadata(null, OnItemsListChanged));
    public static readonly DependencyProperty TargetItemsProperty =
        DependencyProperty.Register(nameof(TargetItems), typeof(IList), typeof(FlowTransferList),
            new PropertyMetadata(null, OnItemsListChanged));
    /// <summary>
    /// Read-only flags that only RecomputeHas sets, through their keys; templates can bind to them
    /// but callers cannot set them.
    /// </summary>
    public static readonly DependencyPropertyKey HasSourceItemsPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasSourceItems), typeof(bool), typeof(FlowTransferList),
            new PropertyMetadata(false));
    public static readonly DependencyProperty HasSourceItemsProperty =
        HasSourceItemsPropertyKey.DependencyProperty;
    public static readonly DependencyPropertyKey HasTargetItemsPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HasTargetItems), typeof(bool), typeof(FlowTransferList),
            new PropertyMetadata(false));
    public static readonly DependencyProperty HasTargetItemsProperty =
        HasTargetItemsPropertyKey.DependencyProperty;
    public static readonly DependencyProperty SourceTitleProperty =
        DependencyProperty.Register(nameof(SourceTitle), typeof(string), typeof(FlowTransferList),
            new PropertyMetadata(FlowStrings.TransferListSourceTitle));
    public static readonly DependencyProperty TargetTitleProperty =
        DependencyProperty.Register(nameof(TargetTitle), typeof(string), typeof(FlowTransferList),
            new PropertyMetadata(FlowStrings.TransferListTargetTitle));
    /// <summary>
    /// Extended by default. The change callback pushes each new mode to both ListBoxes once they
    /// exist, and OnApplyTemplate copies the current mode to lists created later.
    /// </summary>
    public static readonly DependencyProperty SelectionModeProperty =
        DependencyProperty.Register(nameof(SelectionMode), typeof(SelectionMode), typeof(FlowTransferList),
            new PropertyMetadata(SelectionMode.Extended, OnSelectionModeChanged));

    static FlowTransferList()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTransferList),
            new FrameworkPropertyMetadata(typeof(FlowTransferList)));
    }

    public FlowTransferList()
    {
        FlowUiStrings.BindDefault(this, SourceTitleProperty, "Available");
        FlowUiStrings.BindDefault(this, TargetTitleProperty, "Selected");
        // The registered default is null, so each instance gets its own empty observable
        // collection here. SetCurrentValue also runs OnItemsListChanged, so the flags are
        // subscribed from the start.
        SetCurrentValue(SourceItemsProperty, new ObservableCollection<object>());
        SetCurrentValue(TargetItemsProperty, new ObservableCollection<object>());
    }

    public IList? SourceItems { get => (IList?)GetValue(SourceItemsProperty); set => SetValue(SourceItemsProperty, value); }
    public IList? TargetItems { get => (IList?)GetValue(TargetItemsProperty); set => SetValue(TargetItemsProperty, value); }
    public bool HasSourceItems { get => (bool)GetValue(HasSourceItemsProperty); private set => SetValue(HasSourceItemsPropertyKey, value); }
    public bool HasTargetItems { get => (bool)GetValue(HasTargetItemsProperty); private set => SetValue(HasTargetItemsPropertyKey, value); }

    private static void OnItemsListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var owner = (FlowTransferList)d;
        // Unsubscribing keeps a list that has been replaced from still updating this control's
        // flags.
        if (e.OldValue is INotifyCollectionChanged oldCol)
            oldCol.CollectionChanged -= owner.OnAnyItemsCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newCol)
            newCol.CollectionChanged += owner.OnAnyItemsCollectionChanged;
        // Runs on every replacement, including one to null. For a list without change
        // notifications, the flags update only when the list is replaced.
        owner.RecomputeHas();
    }

    private void OnAnyItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => RecomputeHas();

    private void RecomputeHas()
    {
        // A null list counts as empty.
        HasSourceItems = SourceItems != null && SourceItems.Count > 0;
        HasTargetItems = TargetItems != null && TargetItems.Count > 0;
    }

    public string SourceTitle
    {
        get => (string)GetValue(SourceTitleProperty);
        set => SetValue(SourceTitleProperty, value);
    }

    public string TargetTitle
    {
        get => (string)GetValue(TargetTitleProperty);
        set => SetValue(TargetTitleProperty, value);
    }

    public SelectionMode SelectionMode
    {
        get => (SelectionMode)GetValue(SelectionModeProperty);
        set => SetValue(SelectionModeProperty, value);
    }

    private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowTransferList f) return;
        var mode = (SelectionMode)e.NewValue;
        // The ListBoxes are null until the template is applied, and OnApplyTemplate copies the
        // mode to them then.
        if (f._sourceList != null) f._sourceList.SelectionMode = mode;
        if (f._targetList != null) f._targetList.SelectionMode = mode;
    }

    private ListBox? _sourceList;
    private ListBox? _targetList;
    private Button? _moveRight, _moveLeft, _moveAllRight, _moveAllLeft;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // Handlers come off the previous template's parts first, so after re-templating old parts
        // stop firing moves and a reused part is not wired twice.
        if (_moveRight != null) _moveRight.Click -= OnMoveRight;
        if (_moveLeft != null) _moveLeft.Click -= OnMoveLeft;
        if (_moveAllRight != null) _moveAllRight.Click -= OnMoveAllRight;
        if (_moveAllLeft != null) _moveAllLeft.Click -= OnMoveAllLeft;
        if (_sourceList != null)
        {
            _sourceList.MouseDoubleClick -= OnSourceDoubleClick;
            _sourceList.PreviewKeyDown -= OnSourceKeyDown;
        }
        if (_targetList != null)
        {
            _targetList.MouseDoubleClick -= OnTargetDoubleClick;
            _targetList.PreviewKeyDown -= OnTargetKeyDown;
        }

        // Every part is optional: a missing or differently typed part stays null and its
        // interaction is not wired.
        _sourceList = GetTemplateChild("PART_SourceList") as ListBox;
        _targetList = GetTemplateChild("PART_TargetList") as ListBox;
        _moveRight = GetTemplateChild("PART_MoveRight") as Button;
        _moveLeft = GetTemplateChild("PART_MoveLeft") as Button;
        _moveAllRight = GetTemplateChild("PART_MoveAllRight") as Button;
        _moveAllLeft = GetTemplateChild("PART_MoveAllLeft") as Button;

        if (_moveRight != null) _moveRight.Click += OnMoveRight;
        if (_moveLeft != null) _moveLeft.Click += OnMoveLeft;
        if (_moveAllRight != null) _moveAllRight.Click += OnMoveAllRight;
        if (_moveAllLeft != null) _moveAllLeft.Click += OnMoveAllLeft;
        if (_sourceList != null)
        {
            _sourceList.MouseDoubleClick += OnSourceDoubleClick;
            _sourceList.PreviewKeyDown += OnSourceKeyDown;
            _sourceList.SelectionMode = SelectionMode;
        }
        if (_targetList != null)
        {
            _targetList.MouseDoubleClick += OnTargetDoubleClick;
            _targetList.PreviewKeyDown += OnTargetKeyDown;
            _targetList.SelectionMode = SelectionMode;
        }
    }

    /// <summary>Enter / (Single 모드에서) Space = 선택 항목을 반대편으로 이동.</summary>
    private void OnSourceKeyDown(object sender, KeyEventArgs e)
    {
        // Does nothing when no item is selected, so Enter and Space keep their normal ListBox
        // behaviour.
        if (_sourceList == null || _sourceList.SelectedItems.Count == 0) return;
        // Space moves items only in Single mode; in the other modes it is left to the ListBox's
        // own selection handling.
        if (e.Key == Key.Enter || (e.Key == Key.Space && _sourceList.SelectionMode == SelectionMode.Single))
        {
            Move(_sourceList, SourceItems, TargetItems, all: false);
            // Marking the key handled in PreviewKeyDown stops the ListBox from also acting on it.
            e.Handled = true;
        }
    }

    private void OnTargetKeyDown(object sender, KeyEventArgs e)
    {
        if (_targetList == null || _targetList.SelectedItems.Count == 0) return;
        if (e.Key == Key.Enter || (e.Key == Key.Space && _targetList.SelectionMode == SelectionMode.Single))
        {
            Move(_targetList, TargetItems, SourceItems, all: false);
            e.Handled = true;
        }
    }

    /// <summary>항목 더블클릭 = 반대편으로 이동.</summary>
    private void OnSourceDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A null SelectedItem covers double-clicks with nothing selected. Move takes every
        // selected item, so in Extended mode all of them move, not only the one clicked.
        if (_sourceList?.SelectedItem == null) return;
        Move(_sourceList, SourceItems, TargetItems, all: false);
    }

    private void OnTargetDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_targetList?.SelectedItem == null) return;
        Move(_targetList, TargetItems, SourceItems, all: false);
    }

    /// <summary>선택 항목(또는 전체)을 src에서 빼 dst로 옮긴다.</summary>
    private static void Move(ListBox? from, IList? src, IList? dst, bool all)
    {
        // If either list is null, nothing moves.
        if (src == null || dst == null) return;
        // The items are copied before any removal, because src or SelectedItems would change
        // during the loop. Example: source [A,B,C] with A and C selected gives the snapshot [A,C];
        // afterwards source is [B] and target ends with A, C in SelectedItems order.
        var items = all ? src.Cast<object>().ToList()
                        : from?.SelectedItems.Cast<object>().ToList() ?? new List<object>();
        foreach (var it in items)
        {
            // Remove takes the first equal item and Add appends, so moved items go to the end of
            // the other side. Among items that compare equal, the first match is the one removed.
            src.Remove(it);
            dst.Add(it);
        }
    }

    /// <summary>
    /// With all true, Move ignores the ListBox and its selection and takes every item in the
    /// collection.
    /// </summary>
    private void OnMoveRight(object sender, RoutedEventArgs e) => Move(_sourceList, SourceItems, TargetItems, false);
    private void OnMoveLeft(object sender, RoutedEventArgs e) => Move(_targetList, TargetItems, SourceItems, false);
    private void OnMoveAllRight(object sender, RoutedEventArgs e) => Move(_sourceList, SourceItems, TargetItems, true);
    private void OnMoveAllLeft(object sender, RoutedEventArgs e) => Move(_targetList, TargetItems, SourceItems, true);
}

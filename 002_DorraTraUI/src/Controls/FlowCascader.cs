/*
 * Shows a popup of side-by-side list columns for walking a tree of FlowCascaderNode items, one
 * column per level. _selectedChain holds the node picked at each depth. A pick by click, Right or
 * Enter truncates the chain to that depth, appends the node and calls Rebuild. Rebuild discards
 * and recreates all columns from Roots down through the chain, then writes the joined labels to
 * SelectedPath. Columns render only when the template supplies PART_Columns; PART_Trigger and
 * PART_Popup add opening, closing and focus handling, and picking a node with no children closes
 * the popup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 级联选择器 — Flow 递归版（Excel 式）。点击根列表逐级选择节点，
/// Popup 列以横向 StackPanel 承载，支持子节点无限级嵌套。
/// </summary>
public class FlowCascader : Control
{
    /// <summary>
    /// Changing Roots rebuilds the columns at once through OnRootsChanged, while _selectedChain
    /// keeps whatever nodes it already holds.
    /// </summary>
    public static readonly DependencyProperty RootsProperty = DependencyProperty.Register(
        nameof(Roots), typeof(IEnumerable<FlowCascaderNode>), typeof(FlowCascader),
        new PropertyMetadata(null, OnRootsChanged));

    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.Register(
        nameof(Placeholder), typeof(string), typeof(FlowCascader),
        new PropertyMetadata(FlowStrings.CascaderPlaceholder));

    // SelectedPath 供外部 XAML 绑定，默认双向。
    public static readonly DependencyProperty SelectedPathProperty = DependencyProperty.Register(
        nameof(SelectedPath), typeof(string), typeof(FlowCascader),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Placed between labels when SelectedPath is built; a null separator makes string.Join put
    /// nothing between the labels.
    /// </summary>
    public static readonly DependencyProperty SeparatorProperty = DependencyProperty.Register(
        nameof(Separator), typeof(string), typeof(FlowCascader),
        new PropertyMetadata(" / "));

    /// <summary>
    /// Index i holds the node chosen in column i, so the chain is a path from a root downward, and
    /// column i + 1 lists the children of element i.
    /// </summary>
    private readonly ObservableCollection<FlowCascaderNode> _selectedChain;
    /// <summary>
    /// These three are template parts, null until OnApplyTemplate finds them, which is why every
    /// use checks for null first.
    /// </summary>
    private StackPanel? _columnsHost;
    private Popup? _popup;
    private Button? _trigger;

    public IEnumerable<FlowCascaderNode>? Roots
    {
        get => (IEnumerable<FlowCascaderNode>?)GetValue(RootsProperty);
        set => SetValue(RootsProperty, value);
    }

    public string? Placeholder
    {
        get => (string?)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>当前选中节点的完整路径文本（如 "根 / 子 / 孙"）。</summary>
    public string SelectedPath
    {
        get => (string)GetValue(SelectedPathProperty);
        set => SetValue(SelectedPathProperty, value);
    }

    public string? Separator
    {
        get => (string?)GetValue(SeparatorProperty);
        set => SetValue(SeparatorProperty, value);
    }

    public FlowCascader()
    {
        _selectedChain = new ObservableCollection<FlowCascaderNode>();
        // Placeholder starts from FlowStrings.CascaderPlaceholder in its metadata and is then
        // handed to FlowUiStrings.BindDefault with the Pick resource key.
        FlowUiStrings.BindDefault(this, PlaceholderProperty, nameof(DorraTra.UI.Resources.Strings.Pick));
        Unloaded += (_, _) =>
        {
            if (_popup != null)
                _popup.IsOpen = false;
        };
        // The control itself must take focus so that OnKeyDown receives Space, Enter, Down and F4
        // while the popup is closed.
        Focusable = true;
        IsTabStop = true;
    }

    static FlowCascader()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowCascader),
            new FrameworkPropertyMetadata(typeof(FlowCascader)));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Handlers on the parts of a previous template are removed first, so reapplying a template
        // never leaves old parts wired or doubles the handlers.
        if (_trigger != null)
        {
            _trigger.Click -= OnTriggerClick;
        }
        if (_popup != null)
        {
            _popup.Opened -= OnPopupOpened;
            _popup.Closed -= OnPopupClosed;
        }
        _trigger = GetTemplateChild("PART_Trigger") as Button;
        _columnsHost = GetTemplateChild("PART_Columns") as StackPanel;
        _popup = GetTemplateChild("PART_Popup") as Popup;
        if (_trigger != null)
        {
            _trigger.Click += OnTriggerClick;
        }
        if (_popup != null)
        {
            _popup.Opened += OnPopupOpened;
            _popup.Closed += OnPopupClosed;
        }
        // Rebuild returns early while _columnsHost is null, so this call is what renders Roots
        // that were set before the template existed.
        Rebuild();
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        // Sending focus back to the trigger after the popup closes keeps keyboard users on the
        // control instead of losing focus with the popup.
        _trigger?.Focus();
    }

    private void OnTriggerClick(object sender, RoutedEventArgs e)
    {
        if (_popup != null)
            _popup.IsOpen = !_popup.IsOpen;
    }

    // 键盘 / 无障碍：打开时立刻把焦点送进第 0 列，之后完全由键盘操控。
    private void OnPopupOpened(object? sender, EventArgs e)
    {
        // Deferred to Loaded priority so the columns inside the just-opened popup are laid out
        // before focus is moved into column 0.
        Dispatcher.BeginInvoke(new Action(() => FocusColumn(0)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // 触发器聚焦时，Space/Enter/下方向键/F4 也能打开浮层（ComboBox 等控件的通用习惯）。
    // 浮层打开后焦点进入点击路由之外的弹出子树，因此这些按键不会再冒泡回这里。
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled)
            return;

        // Acts only when the popup part exists and is closed; without PART_Popup these keys do
        // nothing and stay unhandled.
        if (_popup is { IsOpen: false } && (e.Key == Key.Space
            || e.Key == Key.Enter
            || e.Key == Key.Down
            || e.Key == Key.F4))
        {
            _popup.IsOpen = true;
            e.Handled = true;
        }
    }

    private static void OnRootsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((FlowCascader)d).Rebuild();
    }

    /// <summary>
    /// Loops one past the chain length so the children of the last pick get their own column; a
    /// null node list ends the loop early. Example: chain [A, B] gives three columns: Roots with A
    /// highlighted, A's children with B highlighted, then B's children.
    /// </summary>
    private void Rebuild()
    {
        if (_columnsHost == null)
            return;
        _columnsHost.Children.Clear();
        var nodes = Roots;
        for (int depth = 0; depth <= _selectedChain.Count; depth++)
        {
            if (nodes == null)
                break;
            // ToList takes a fixed snapshot of the enumerable for BuildColumn to iterate.
            var column = BuildColumn(nodes.ToList(), depth);
            _columnsHost.Children.Add(column);
            nodes = depth < _selectedChain.Count ? _selectedChain[depth].Children : null;
        }
        // SelectedPath is refreshed only here, so it is not updated while the template part is
        // missing.
        UpdatePathText();
    }

    /// <summary>
    /// The ListBox Tag holds the column depth and each item's Tag holds its node; the mouse and key
    /// handlers read these to learn where a pick happened. FocusColumn relies on this
    /// Border-around-ListBox shape.
    /// </summary>
    private Border BuildColumn(IList<FlowCascaderNode> nodes, int depth)
    {
        var listBox = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            MinWidth = 140,
            MaxHeight = 260,
            Tag = depth,
        };

        // Only the node already in the chain at this depth shows as selected; the column one past
        // the end of the chain starts with no selection.
        var highlight = _selectedChain.Count > depth ? _selectedChain[depth] : null;
        foreach (var node in nodes)
        {
            var item = new ListBoxItem
            {
                Content = node.Label,
                Tag = node,
                IsSelected = node == highlight,
            };
            // TryFindResource is used here and for the border brush, so a missing resource key
            // leaves the default look instead of throwing.
            if (TryFindResource("FlowFocusVisual") is Style focusStyle)
                item.FocusVisualStyle = focusStyle;
            item.PreviewMouseLeftButtonUp += OnItemMouseLeftButtonUp;
            listBox.Items.Add(item);
        }

        listBox.PreviewKeyDown += OnColumnKeyDown;

        return new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            BorderBrush = TryFindResource("BorderSubtleBrush") as Brush ?? Brushes.Transparent,
            Child = listBox,
        };
    }

    private void OnItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBoxItem { Tag: FlowCascaderNode node })
            return;
        // The column depth comes from the Tag of the ListBox that owns the item; -1 means the
        // owner could not be found and the click is ignored.
        int depth = ItemsControl.ItemsControlFromItemContainer((DependencyObject)sender) is ListBox lb && lb.Tag is int d
            ? d
            : -1;
        if (depth < 0)
            return;

        OnNodePicked(depth, node);
    }

    // 同一份 PreviewKeyDown 同时挂在每一列 ListBox 上，列深度取自该 ListBox 的 Tag。
    private void OnColumnKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ListBox list || _columnsHost == null)
            return;
        int depth = list.Tag is int d ? d : -1;
        if (depth < 0)
            return;

        // Up and Down are left to the ListBox and only move its selection; the chain changes only
        // on Right, Enter or a click, and Left just moves focus back one column.
        switch (e.Key)
        {
            case Key.Left when depth > 0:
                FocusColumn(depth - 1);
                e.Handled = true;
                break;
            // Right commits the highlighted node and then focuses column depth + 1, which Rebuild
            // has just recreated from that node's children.
            case Key.Right when list.SelectedItem is ListBoxItem { Tag: FlowCascaderNode node }:
                OnNodePicked(depth, node);
                FocusColumn(depth + 1);
                e.Handled = true;
                break;
            // Enter commits without moving focus; a node without children also closes the popup
            // inside OnNodePicked.
            case Key.Enter:
                if (list.SelectedItem is ListBoxItem { Tag: FlowCascaderNode node2 })
                {
                    OnNodePicked(depth, node2);
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Depths outside the current columns are ignored. If a column has no selection, its first item
    /// is selected so there is something to focus. The list is focused at once and its item
    /// container later at Input priority, because right after Rebuild the containers may not be
    /// generated yet.
    /// </summary>
    private void FocusColumn(int depth)
    {
        if (_columnsHost == null)
            return;
        if (depth < 0 || depth >= _columnsHost.Children.Count)
            return;
        if (_columnsHost.Children[depth] is not Border { Child: UIElement child } border)
            return;
        if (child is ListBox list)
        {
            if (list.SelectedItem == null && list.Items.Count > 0)
                list.SelectedIndex = 0;
            list.Focus();
            list.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) is ListBoxItem item)
                    item.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Cuts the chain back to depth, then appends: with chain [A, B, C], picking X at depth 1 gives
    /// [A, X] and drops C. The popup stays open for nodes that have children, so intermediate
    /// levels can be walked.
    /// </summary>
    private void OnNodePicked(int depth, FlowCascaderNode node)
    {
        while (_selectedChain.Count > depth)
            _selectedChain.RemoveAt(_selectedChain.Count - 1);
        _selectedChain.Add(node);
        Rebuild();
        if (node.Children.Count == 0 && _popup != null)
            _popup.IsOpen = false;
    }

    private void UpdatePathText()
    {
        // An empty chain yields an empty string.
        SelectedPath = string.Join(Separator, _selectedChain.Select(n => n.Label));
    }
}

/*
 * Provides a tree view whose item containers are FlowTreeViewItem, with an empty-state text and an
 * inherited switch for guide lines. Root containers are prepared through
 * FlowTreeViewItem.PrepareChild at depth 0. After any change to the root items,
 * FlowTreeViewItem.RefreshLastFlags runs on the tree. A small converter turns an integer depth
 * into whether it is above zero.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// 미니멀 트리뷰. 항목 컨테이너는 <see cref="FlowTreeViewItem"/>이다.
/// 마지막 형제인지는 <see cref="FlowTreeViewItem.PrepareChild"/>와 항목 변경 시의 갱신이 맞춘다.
/// </summary>
public class FlowTreeView : TreeView
{
    /// <summary>
    /// The default string is read once at registration, so it does not follow a later language
    /// change unless EmptyText is set.
    /// </summary>
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(FlowTreeView),
            new PropertyMetadata(Strings.NoDataToDisplay));

    /// <summary>지침선 표시 여부 — 기본 끔, 하위 요소로 상속된다.</summary>
    public static readonly DependencyProperty ShowGuidesProperty =
        DependencyProperty.RegisterAttached("ShowGuides", typeof(bool), typeof(FlowTreeView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    static FlowTreeView()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowTreeView),
            new FrameworkPropertyMetadata(typeof(FlowTreeView)));
    }

    public string EmptyText
    {
        get => (string)GetValue(EmptyTextProperty);
        set => SetValue(EmptyTextProperty, value);
    }

    public static bool GetShowGuides(DependencyObject d) => (bool)d.GetValue(ShowGuidesProperty);
    public static void SetShowGuides(DependencyObject d, bool value) => d.SetValue(ShowGuidesProperty, value);

    /// <summary>
    /// Instance wrapper over the attached property: setting it on the tree lets every descendant
    /// read the same value through inheritance.
    /// </summary>
    public bool ShowGuides
    {
        get => GetShowGuides(this);
        set => SetShowGuides(this, value);
    }

    protected override DependencyObject GetContainerForItemOverride() => new FlowTreeViewItem();

    /// <summary>
    /// Items that are already FlowTreeViewItem serve as their own containers, and anything else,
    /// including a plain TreeViewItem, gets a new FlowTreeViewItem.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item) => item is FlowTreeViewItem;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        // The depth 0 passed here marks these containers as root items.
        FlowTreeViewItem.PrepareChild(this, element, item, 0);
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // Runs after the base update so the flags are computed against the changed item list.
        FlowTreeViewItem.RefreshLastFlags(this);
    }
}

/// <summary>깊이(level)가 0보다 크면 True를 돌려준다.</summary>
public sealed class FlowTreeGuideLevelConverter : IValueConverter
{
    public static readonly FlowTreeGuideLevelConverter Instance = new FlowTreeGuideLevelConverter();

    /// <summary>
    /// Any value that is not an int, including null, gives false. Example: depth 0 gives false and
    /// depth 2 gives true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is int depth && depth > 0;

    /// <summary>
    /// One-way only; Binding.DoNothing leaves the source unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

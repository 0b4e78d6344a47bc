using System;
using System.Windows;
using System.Windows.Controls;

namespace DorraTra.UI;

/// <summary>
/// 첨부 동작 — GridView 칸 중 지정 칸을 표의 남은 폭에 맞춰 늘리고, 표가 좁아져도 디자인 폭보다는 줄이지 않음.
/// 사용법: 늘릴 칸의 위치를 표에 ColumnFill.Index="열 위치(0부터)" 로 붙임. ColumnFill.MinWidth 를 주면
/// 디자인 폭 대신 그 값(더 작을 때)까지 줄일 수 있음.
/// 칸을 손으로 넓히면(구분선을 끌면) 이후부터는 늘려 채우지 않음 — 사용자의 맞추기를 덮어쓰지 않기 위해.
/// </summary>
public static class ColumnFill
{
    public static readonly DependencyProperty IndexProperty =
        DependencyProperty.RegisterAttached(
            "Index",
            typeof(int),
            typeof(ColumnFill),
            new PropertyMetadata(-1, OnIndexChanged));

    public static void SetIndex(DependencyObject d, int value) => d.SetValue(IndexProperty, value);

    public static int GetIndex(DependencyObject d) => (int)d.GetValue(IndexProperty);

    public static readonly DependencyProperty MinWidthProperty =
        DependencyProperty.RegisterAttached(
            "MinWidth",
            typeof(double),
            typeof(ColumnFill),
            new PropertyMetadata(double.NaN, static (d, _) =>
            {
                if (d is ListView lv && GetIndex(lv) >= 0) Apply(lv);
            }));

    public static void SetMinWidth(DependencyObject d, double value) => d.SetValue(MinWidthProperty, value);

    public static double GetMinWidth(DependencyObject d) => (double)d.GetValue(MinWidthProperty);

    /// <summary>사용자가 칸을 손으로 넓혔는지.</summary>
    private static readonly DependencyProperty UserSizedProperty =
        DependencyProperty.RegisterAttached(
            "UserSized",
            typeof(bool),
            typeof(ColumnFill),
            new PropertyMetadata(false));

    /// <summary>채움 칸의 디자인 폭 — 처음 비어 있다가(NaN) 양의 폭을 처음 보는 Apply 에서 그때의 <see cref="GridViewColumn.Width"/>
    /// (Auto 면 ActualWidth)를 기록함.</summary>
    private static readonly DependencyProperty DesignWidthProperty =
        DependencyProperty.RegisterAttached(
            "DesignWidth",
            typeof(double),
            typeof(ColumnFill),
            new PropertyMetadata(double.NaN));

    /// <summary>이 표에 이미 사용자 크기 조정 훅을 달았는지.</summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached(
            "Hooked",
            typeof(bool),
            typeof(ColumnFill),
            new PropertyMetadata(false));

    // 표 테두리·세로 스크롤바 등 칸 밖에서 쓰이는 폭.
    private const double Chrome = 42.0;

    /// <summary>
    /// 채움 칸 폭 산식: (표 폭 − 나머지 칸 합 − 여유분) 과 바닥 폭의 큰 쪽.
    /// 바닥 폭은 디자인 폭이며, <paramref name="minWidth"/> 가 0 보다 크면 그 값과 디자인 폭 중 작은 쪽.
    /// </summary>
    public static double ComputeWidth(double listWidth, double othersWidth, double design, double minWidth = double.NaN)
    {
        // With listWidth 600, othersWidth 300 and Chrome 42, avail is 258. Given design 120, the
        // result is 258; given minWidth 80, the floor is 80.
        double avail = listWidth - othersWidth - Chrome;
        // NaN 포함 0 이하면 디자인 폭이 바닥.
        return Math.Max(double.IsNaN(minWidth) || minWidth <= 0 ? design : Math.Min(design, minWidth), avail);
    }

    private static void OnIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListView lv) return;

        // Handlers are removed before being added, so changing Index several times never
        // subscribes twice, and Index < 0 leaves them detached.
        lv.SizeChanged -= OnSizeChanged;
        lv.Loaded -= OnLoaded;
        if (GetIndex(lv) < 0) return;

        lv.SizeChanged += OnSizeChanged;
        lv.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        Apply(sender as ListView);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes are ignored, because only width affects the fill.
        if (!e.WidthChanged) return;
        Apply(sender as ListView);
    }

    /// <summary>표에 채움 칸을 적용.</summary>
    private static void Apply(ListView? lv)
    {
        if (lv?.View is not GridView gridView) return;
        int i = GetIndex(lv);
        // An Index that is out of range is skipped quietly; the columns may not exist yet.
        if (i < 0 || i >= gridView.Columns.Count) return;

        var col = gridView.Columns[i];
        HookUserResize(lv, gridView);
        // The UserSized flag is stored on the ListView, not on a column, so one drag stops filling
        // for the whole table.
        if (!(bool)lv.GetValue(UserSizedProperty))
        {
            if (!((double)col.GetValue(DesignWidthProperty) > 0))
            {
                // The design width is captured on the first Apply that sees a positive width; an
                // Auto column records the ActualWidth it had at that moment.
                col.SetValue(DesignWidthProperty, double.IsNaN(col.Width) ? col.ActualWidth : col.Width);
            }
            double design = (double)col.GetValue(DesignWidthProperty);
            // When a column is Auto and not yet measured, its ActualWidth may be 0, so design is 0
            // and filling waits for a later call.
            if (!double.IsNaN(design) && design > 0)
            {
                double others = 0;
                for (int j = 0; j < gridView.Columns.Count; j++)
                {
                    if (j == i) continue;
                    var other = gridView.Columns[j];
                    others += double.IsNaN(other.Width) ? other.ActualWidth : other.Width;
                }
                double width = ComputeWidth(lv.ActualWidth, others, design, GetMinWidth(lv));
                // Changes of half a pixel or less are skipped, so layout does not loop on rounding
                // between SizeChanged and the Width setter.
                if (Math.Abs(width - col.Width) > 0.5) col.Width = width;
            }
        }
    }

    /// <summary>표 안의 Thumb DragCompleted 를 감시해, 사용자가 칸 구분선을 끌어 크기를 조정하면 이후부터 늘려 채우지 않음.</summary>
    private static void HookUserResize(ListView lv, GridView currentGridView)
    {
        object hooked = lv.GetValue(HookedProperty);
        // The handler is attached at most once per ListView, and the HookedProperty flag is never
        // cleared.
        if (hooked is bool b && b) return;
        lv.SetValue(HookedProperty, true);

        // 이미 처리된 이벤트도 받도록 handledEventsToo = true 로 구독.
        lv.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
            (System.Windows.Controls.Primitives.DragCompletedEventHandler)((_, e) =>
            {
                // The event is routed from every descendant Thumb, so only the gripper of a
                // column header sets this flag; scrollbar thumbs are ignored.
                if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb { TemplatedParent: GridViewColumnHeader })
                    lv.SetValue(UserSizedProperty, true);
            }), true);
    }
}

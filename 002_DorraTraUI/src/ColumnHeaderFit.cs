using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.Core.Logging;
using DorraTra.Platform.I18n;

namespace DorraTra.UI;

/// <summary>
/// 열 제목이 잘리지 않게 칸이 늘어나도록 하는 첨부 동작 — ListView(GridView)와 DataGrid 표에 달음니다.
/// 언어마다 제목에 필요한 폭이 달라서, 고정 폭으로는 잘리거나 비어 보임니다.
///
/// 규칙:
/// - 설계 폭(각 칸의 <see cref="GridViewColumn.Width"/>)보다는 줄이지 않음 — 폭이 모자라면 늘림니다.
/// - 사용자가 열 제목 경계선을 옮겨 폭을 조절한 칸은 그 뒤로 손대지 않음.
/// - 표가 로드될 때와 언어가 바뀔 때 다시 산출함니다.
/// - DataGrid 는 절대 폭 칸의 MinWidth 를 조정함니다.
///
/// 사용법: <c>ColumnHeaderFit.Enabled="True"</c>
/// </summary>
public static class ColumnHeaderFit
{
    /// <summary>제목 글자 폭에 더하는 여유폭.</summary>
    public const double DefaultExtra = 28.0;

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(ColumnHeaderFit),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject d, bool value) => d.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject d) => (bool)d.GetValue(EnabledProperty);

    /// <summary>제목 여유폭 재정의 — 기본 <see cref="DefaultExtra"/>.</summary>
    public static readonly DependencyProperty ExtraProperty =
        DependencyProperty.RegisterAttached(
            "Extra",
            typeof(double),
            typeof(ColumnHeaderFit),
            new PropertyMetadata(DefaultExtra));

    public static void SetExtra(DependencyObject d, double value) => d.SetValue(ExtraProperty, value);

    public static double GetExtra(DependencyObject d) => (double)d.GetValue(ExtraProperty);

    /// <summary>디자인 폭(칸을 이보다 좁히지 않음) — 처음 맞출 때 칸의 폭에서 잡음.</summary>
    private static readonly DependencyProperty DesignWidthProperty =
        DependencyProperty.RegisterAttached(
            "DesignWidth",
            typeof(double),
            typeof(ColumnHeaderFit),
            new PropertyMetadata(double.NaN));

    /// <summary>사용자가 열 제목 경계선을 직접 옮겼는지.</summary>
    private static readonly DependencyProperty UserSizedProperty =
        DependencyProperty.RegisterAttached(
            "UserSized",
            typeof(bool),
            typeof(ColumnHeaderFit),
            new PropertyMetadata(false));

    /// <summary>이 동작이 직접 폭을 바꾸는 중인지(사용자 조절과 구분).</summary>
    private static readonly DependencyProperty AdjustingProperty =
        DependencyProperty.RegisterAttached(
            "Adjusting",
            typeof(bool),
            typeof(ColumnHeaderFit),
            new PropertyMetadata(false));

    /// <summary>표마다 등록한 언어 변경 핸들러.</summary>
    private static readonly ConditionalWeakTable<FrameworkElement, EventHandler<string>> _handlers = new();

    /// <summary>이 칸에 폭 변경 감시를 붙였는지.</summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached(
            "Hooked",
            typeof(bool),
            typeof(ColumnHeaderFit),
            new PropertyMetadata(false));

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;

        // 이전 구독을 해제.
        fe.Loaded -= OnLoaded;
        fe.Unloaded -= OnUnloaded;
        // The handler is taken out of the table before it can be replaced, so toggling Enabled
        // repeatedly leaves only one LanguageChanged subscription.
        if (_handlers.TryGetValue(fe, out var prev))
        {
            LanguageService.LanguageChanged -= prev;
            _handlers.Remove(fe);
        }

        if (!Equals(e.NewValue, true))
        {
            // Only GridView columns have hooks to remove; DataGrid columns never get Width hooks.
            UnhookAllColumns(fe);
            return;
        }

        fe.Loaded += OnLoaded;
        fe.Unloaded += OnUnloaded;

        var handler = CreateHandler(fe);
        // If an entry for fe were still present, Add would throw; the removal above ensures the
        // table has none here.
        _handlers.Add(fe, handler);
        LanguageService.LanguageChanged += handler;

        // 이미 로드된 표면 바로 한 번 맞춤.
        if (fe.IsLoaded)
        {
            Fit(fe);
        }
    }

    /// <summary>약한 참조로 표를 잡는 언어 변경 핸들러를 만듦. 표가 GC 되면 다음 호출 때 스스로 구독을 해제함.</summary>
    private static EventHandler<string> CreateHandler(FrameworkElement fe)
    {
        var weak = new System.WeakReference<FrameworkElement>(fe);
        EventHandler<string>? self = null;
        self = (_, _) =>
        {
            // Once the table has been collected, the handler unsubscribes itself the next time the
            // language changes; until then, only the small closure stays referenced.
            if (!weak.TryGetTarget(out var target))
            {
                LanguageService.LanguageChanged -= self;
                return;
            }
            // The fit is queued at Loaded priority, so headers are measured after the new language
            // text has been laid out.
            target.Dispatcher.BeginInvoke(new Action(() => Fit(target)), DispatcherPriority.Loaded);
        };
        return self;
    }

    /// <summary>이 표에 언어 변경 핸들러가 등록돼 있는지.</summary>
    internal static bool HasLanguageHandler(FrameworkElement fe) => _handlers.TryGetValue(fe, out _);

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe) Fit(fe);
    }

    /// <summary>언어 변경 핸들러는 약한 참조로 정리되므로 여기서는 할 일이 없음.</summary>
    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>표의 모든 칸을 제목 폭에 맞춤.</summary>
    public static void Fit(FrameworkElement table)
    {
        try
        {
            double extra = GetExtra(table);
            if (table is ListView lv && lv.View is GridView gv)
            {
                foreach (var col in gv.Columns)
                {
                    FitGridViewColumn(col, lv, extra);
                }
            }
            else if (table is DataGrid dg)
            {
                foreach (var col in dg.Columns)
                {
                    FitDataGridColumn(col, dg, extra);
                }
            }
        }
        catch (Exception ex)
        {
            // 맞춤 실패는 화면을 막지 않도록 기록만 남김.
            DiagLog.Warn(nameof(ColumnHeaderFit), "열 제목 맞춤 실패: " + ex.Message);
        }
    }

    private static void FitGridViewColumn(GridViewColumn col, Control owner, double extra)
    {
        // 문자열 제목만 맞춤(템플릿 제목은 건너뜀).
        if (col.Header is not string header || string.IsNullOrEmpty(header)) return;
        if (GetUserSized(col)) return; // 사용자가 폭을 직접 맞춘 칸

        double design = (double)col.GetValue(DesignWidthProperty);
        if (double.IsNaN(design))
        {
            // An Auto column gets no DesignWidth, so on each Fit it reaches this branch again;
            // HookGridColumn stops it from hooking twice.
            if (double.IsNaN(col.Width))
            {
                // Auto 칸은 폭을 건드리지 않고 사용자 조절 감시만 붙임.
                HookGridColumn(col);
                return;
            }
            else
            {
                design = col.Width;
                col.SetValue(DesignWidthProperty, design);
                HookGridColumn(col);
            }
        }

        // The header is measured in bold using the owner's font. With a width of 72 and the
        // default extra of 28, needed is 100; a design of 120 keeps 120.
        double needed = MeasureHeader(header, owner) + extra;
        double width = Math.Max(design, needed);
        if (Math.Abs(col.Width - width) < 0.5) return;

        // AdjustingProperty brackets this change so the Width change notification is not counted
        // as the user resizing the column.
        col.SetValue(AdjustingProperty, true);
        col.Width = width;
        col.SetValue(AdjustingProperty, false);
    }

    private static void FitDataGridColumn(DataGridColumn col, Control owner, double extra)
    {
        if (col.Header is not string header || string.IsNullOrEmpty(header)) return;
        // Star and Auto DataGrid columns are skipped. For an absolute column only MinWidth is
        // raised, and the Width the user chose is left alone.
        if (!col.Width.IsAbsolute) return; // 절대 폭 칸만

        double design = (double)col.GetValue(DesignWidthProperty);
        if (double.IsNaN(design))
        {
            // The floor comes from the original MinWidth. With no MinWidth set, it is the DataGrid
            // default.
            design = col.MinWidth;
            col.SetValue(DesignWidthProperty, design);
        }
        double needed = MeasureHeader(header, owner) + extra;
        double width = Math.Max(design, needed);
        if (Math.Abs(col.MinWidth - width) < 0.5) return;
        col.MinWidth = width;
    }

    /// <summary>칸의 Width 변경 감시를 붙임(사용자 조절 감지용).</summary>
    private static void HookGridColumn(GridViewColumn col)
    {
        if ((bool)col.GetValue(HookedProperty)) return;
        ((INotifyPropertyChanged)col).PropertyChanged += OnGridColumnPropertyChanged;
        col.SetValue(HookedProperty, true);
    }

    /// <summary>표의 모든 칸에서 Width 변경 감시를 뗌.</summary>
    private static void UnhookAllColumns(FrameworkElement table)
    {
        if (table is ListView lv && lv.View is GridView gv)
        {
            foreach (var col in gv.Columns)
            {
                if ((bool)col.GetValue(HookedProperty))
                {
                    ((INotifyPropertyChanged)col).PropertyChanged -= OnGridColumnPropertyChanged;
                    col.ClearValue(HookedProperty);
                }
            }
        }
    }

    /// <summary>이 칸에 Width 변경 감시가 붙어 있는지.</summary>
    internal static bool IsColumnHooked(GridViewColumn col) => (bool)col.GetValue(HookedProperty);

    private static void OnGridColumnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(GridViewColumn.Width)) return;
        OnGridColumnWidthChanged(sender, EventArgs.Empty);
    }

    private static void OnGridColumnWidthChanged(object? sender, EventArgs e)
    {
        if (sender is not GridViewColumn col) return;
        if ((bool)col.GetValue(AdjustingProperty)) return;
        // Any change to Width from outside Fit counts as the user sizing it, including a change
        // made in code.
        col.SetValue(UserSizedProperty, true);
    }

    internal static bool GetUserSized(DependencyObject d) => (bool)d.GetValue(UserSizedProperty);

    /// <summary>제목 글자를 굵은 글꼴로 잰 폭.</summary>
    private static double MeasureHeader(string text, Control owner)
    {
        var typeface = new Typeface(owner.FontFamily, owner.FontStyle, FontWeights.Bold, owner.FontStretch);
        double pixelsPerDip = VisualTreeHelper.GetDpi(owner).PixelsPerDip;
        var ft = new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            owner.FontSize,
            Brushes.Black,
            pixelsPerDip);
        // Trailing spaces are included so a header that ends in whitespace still gets room.
        return ft.WidthIncludingTrailingWhitespace;
    }
}

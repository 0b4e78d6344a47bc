using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// WPF diff viewer showing before/after text, unified or side-by-side, with green/red line tinting.
///
/// <para>Perf guardrail: the line-by-line LCS diff is O(n*m). If EITHER side is longer than
/// <see cref="MaxLines"/> a "too big to show" notice is rendered instead of computing the diff,
/// so the UI can never lock up.</para>
/// </summary>
public class FlowDiffViewer : Control
{
    public static readonly DependencyProperty OldTextProperty = DependencyProperty.Register(
        nameof(OldText), typeof(string), typeof(FlowDiffViewer), new PropertyMetadata(string.Empty, OnTextChanged));

    public static readonly DependencyProperty NewTextProperty = DependencyProperty.Register(
        nameof(NewText), typeof(string), typeof(FlowDiffViewer), new PropertyMetadata(string.Empty, OnTextChanged));

    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode), typeof(FlowDiffMode), typeof(FlowDiffViewer), new PropertyMetadata(FlowDiffMode.Unified, OnTextChanged));

    public static readonly DependencyProperty MaxLinesProperty = DependencyProperty.Register(
        nameof(MaxLines), typeof(int), typeof(FlowDiffViewer), new PropertyMetadata(2000, OnTextChanged));

    private Grid? _root;
    private int? _themeGenAtUnload;
    private Brush? _addBg;
    private Brush? _addFg;
    private Brush? _removeBg;
    private Brush? _removeFg;
    private Brush? _equalFg;
    private Brush? _blankBg;
    private FontFamily? _monoFont;

    static FlowDiffViewer()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowDiffViewer), new FrameworkPropertyMetadata(typeof(FlowDiffViewer)));
    }

    public FlowDiffViewer()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>Subscribes to live theme changes so the diff rows repaint against the new theme brushes.</summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps one subscription when Loaded fires repeatedly, for example
        // when re-parented within a tab control.
        ThemeManager.ThemeApplied -= OnThemeApplied;
        ThemeManager.ThemeApplied += OnThemeApplied;
        // Repaint only if the app theme actually changed while the viewer was unloaded.
        if (_themeGenAtUnload is { } gen && gen != ThemeManager.ThemeGeneration)
            Render();
        // Clearing the generation marks the viewer as live, so only a later unload records a new
        // value.
        _themeGenAtUnload = null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Drop the global subscription so an unloaded viewer is not rooted or repainted; remember
        // the theme generation so a reload can tell whether a repaint is needed.
        ThemeManager.ThemeApplied -= OnThemeApplied;
        // A later Loaded compares this generation with the current one to skip a redundant full
        // rebuild.
        _themeGenAtUnload = ThemeManager.ThemeGeneration;
    }

    private void OnThemeApplied(object? sender, AppTheme e) => Render();

    public string OldText
    {
        get => (string)GetValue(OldTextProperty);
        set => SetValue(OldTextProperty, value);
    }

    public string NewText
    {
        get => (string)GetValue(NewTextProperty);
        set => SetValue(NewTextProperty, value);
    }

    public FlowDiffMode Mode
    {
        get => (FlowDiffMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public int MaxLines
    {
        get => (int)GetValue(MaxLinesProperty);
        set => SetValue(MaxLinesProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _root = GetTemplateChild("PART_Root") as Grid;
        Render();
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((FlowDiffViewer)d).Render();

    /// <summary>
    /// Parsing the localized format once avoids re-parsing it on every oversized render; it expects
    /// one argument, the line cap.
    /// </summary>
    private static readonly CompositeFormat DiffViewerTooLargeFormat = CompositeFormat.Parse(FlowStrings.DiffViewerTooLarge);

    private void Render()
    {
        // Property callbacks can fire before the template is applied; OnApplyTemplate renders once
        // PART_Root exists.
        if (_root is null) return;

        // Every render rebuilds the grid from scratch, including its columns, so switching Mode
        // never leaves stale column layout.
        _root.Children.Clear();
        _root.ColumnDefinitions.Clear();

        // Normalising CRLF to LF first stops Windows and Unix line endings from making identical
        // lines compare unequal. Empty text still splits into one empty line, so empty versus
        // empty shows a single equal row.
        var oldLines = (OldText ?? "").Replace("\r\n", "\n").Split('\n');
        var newLines = (NewText ?? "").Replace("\r\n", "\n").Split('\n');

        // Perf guardrail: too-large -> notice, never an O(n*m) diff on the UI thread.
        if (oldLines.Length > MaxLines || newLines.Length > MaxLines)
        {
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var warnBrush = (Brush)FindResource("StatusWarningBrush");
            var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12) };
            stack.Children.Add(new FlowIcon
            {
                Data = (Geometry)FindResource("Icon.Warning"),
                Size = 14,
                StrokeThickness = 2,
                Stroke = warnBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            stack.Children.Add(new TextBlock { Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, DiffViewerTooLargeFormat, MaxLines), Foreground = warnBrush, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            _root.Children.Add(stack);
            return;
        }

        // Brushes are re-fetched on each render so a theme change repaints with the current
        // resources; BuildLine relies on them being set.
        RefreshRenderCache();
        var ops = Diff(oldLines, newLines);

        if (Mode == FlowDiffMode.Unified)
        {
            // One stacked list spanning both columns: every op is a full-width line.
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var col = new StackPanel();
            foreach (var op in ops)
                col.Children.Add(BuildLine(op));
            _root.Children.Add(col);
            // The Auto column is empty here; spanning both columns gives the stacked lines the
            // full width.
            Grid.SetColumnSpan(col, 2);
            return;
        }

        // Side-by-side: two equal columns; rows keep alignment (unchanged on both, removed only on
        // the old side, added only on the new side).
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var oldCol = new StackPanel();
        var newCol = new StackPanel();
        foreach (var op in ops)
        {
            if (op.Kind == DiffKind.Equal)
            {
                // Equal lines get a fresh op per side because each column needs its own row
                // element.
                oldCol.Children.Add(BuildLine(new DiffOp(DiffKind.Equal, op.Text)));
                newCol.Children.Add(BuildLine(new DiffOp(DiffKind.Equal, op.Text)));
            }
            else if (op.Kind == DiffKind.Remove)
            {
                oldCol.Children.Add(BuildLine(op));
                // Every op adds exactly one element to each column, so row i on the left stays
                // level with row i on the right.
                newCol.Children.Add(BuildBlank());
            }
            else
            {
                oldCol.Children.Add(BuildBlank());
                newCol.Children.Add(BuildLine(op));
            }
        }
        _root.Children.Add(oldCol);
        _root.Children.Add(newCol);
        Grid.SetColumn(oldCol, 0);
        Grid.SetColumn(newCol, 1);
    }

    private void RefreshRenderCache()
    {
        _addBg = (Brush)FindResource("StatusSuccessBgBrush");
        _addFg = (Brush)FindResource("StatusSuccessFgBrush");
        _removeBg = (Brush)FindResource("StatusErrorBgBrush");
        _removeFg = (Brush)FindResource("StatusErrorFgBrush");
        _equalFg = (Brush)FindResource("TextPrimaryBrush");
        _blankBg = (Brush)FindResource("SurfaceHoverBrush");
        _monoFont = (FontFamily)FindResource("FontFamilyMono");
    }

    private Grid BuildLine(DiffOp op)
    {
        Brush bg;
        Brush fg;
        string marker;
        switch (op.Kind)
        {
            case DiffKind.Add: (bg, fg, marker) = (_addBg!, _addFg!, "+"); break;
            case DiffKind.Remove: (bg, fg, marker) = (_removeBg!, _removeFg!, "-"); break;
            default: (bg, fg, marker) = (Brushes.Transparent, _equalFg!, " "); break;
        }

        var row = new Grid { Background = bg };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var gutter = new TextBlock { Text = marker, Foreground = fg, FontFamily = _monoFont, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(0, 1, 0, 1) };
        var text = new TextBlock { Text = op.Text, Foreground = fg, FontFamily = _monoFont, FontSize = 12, Padding = new Thickness(4, 1, 8, 1), TextWrapping = TextWrapping.NoWrap };
        row.Children.Add(gutter);
        row.Children.Add(text);
        Grid.SetColumn(text, 1);
        return row;
    }

    private Border BuildBlank()
        // Faded pad on the blank side keeps the two columns visually aligned.
        => new() { Height = 18, Background = _blankBg, Opacity = 0.4 };

    private record struct DiffOp(DiffKind Kind, string Text);

    private enum DiffKind { Equal, Add, Remove }

    /// <summary>LCS-based line diff: lines only in the old text are removals, lines only in the new
    /// text are additions, and lines on the common subsequence are equal.</summary>
    private static List<DiffOp> Diff(string[] a, string[] b)
    {
        var n = a.Length;
        var m = b.Length;
        // The table has one extra row and column of zeros, so lcs[i, j] is the LCS length of the
        // first i old and first j new lines. Memory is (n+1)*(m+1) ints, about 4M ints at 2000 by
        // 2000, which is why MaxLines caps it.
        var lcs = new int[n + 1, m + 1];
        for (var i = 0; i < n; i++)
            for (var j = 0; j < m; j++)
                lcs[i + 1, j + 1] = a[i] == b[j] ? lcs[i, j] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var ops = new List<DiffOp>();
        var oi = n;
        var ni = m;
        while (oi > 0 || ni > 0)
        {
            // The walk starts from the end, so matching lines are taken greedily from the bottom
            // up.
            if (oi > 0 && ni > 0 && a[oi - 1] == b[ni - 1])
            {
                ops.Add(new DiffOp(DiffKind.Equal, a[oi - 1]));
                oi--;
                ni--;
            }
            else if (ni > 0 && (oi == 0 || lcs[oi, ni - 1] >= lcs[oi - 1, ni]))
            {
                ops.Add(new DiffOp(DiffKind.Add, b[ni - 1]));
                ni--;
            }
            else
            {
                ops.Add(new DiffOp(DiffKind.Remove, a[oi - 1]));
                oi--;
            }
        }
        // The backtrack collects ops last-to-first, so reversing restores top-to-bottom order.
        ops.Reverse();
        return ops;
    }
}

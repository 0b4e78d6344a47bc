/*
 * Shows Text in a TextBlock with every occurrence of Highlight split into its own semibold Run,
 * coloured with HighlightBrush or the AccentBrush resource, between plain Runs. All four
 * dependency properties share one change callback that calls Rebuild, and OnApplyTemplate calls it
 * again. Rebuild clears Inlines first, so each pass replaces the previous content. Matching is
 * ordinal, case-insensitive unless IgnoreCase is false, and scans left to right without
 * overlapping matches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// 用 TextBlock 的 <see cref="TextBlock.Inlines"/> 把文字裡命中搜尋字串的片段拆出來染色。
///
/// 用途：清單項目把比對到的片段亮起來，使用者一眼看出「為什麼這筆被命中」。
///
/// 行為：
/// - 每個命中位置切成「命中 Run（加粗 + HighlightBrush）」+
///   「非命中 Run」；沒命中整段就是一個普通 Run。
/// - IgnoreCase 預設 true — 中英文混合時最直覺。
/// - HighlightBrush 沒設時取資源 `AccentBrush`。
///
/// 效能：只在依賴屬性變更或套用 template 時重建 Inlines。
/// </summary>
public class FlowSearchHighlight : TextBlock
{
    // ---------- 依賴屬性 ----------

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(FlowSearchHighlight),
            new PropertyMetadata(string.Empty, OnAnyChanged));

    /// <summary>
    /// The search string; an empty or null value leaves Text as one plain Run.
    /// </summary>
    public static readonly DependencyProperty HighlightProperty =
        DependencyProperty.Register(
            nameof(Highlight),
            typeof(string),
            typeof(FlowSearchHighlight),
            new PropertyMetadata(string.Empty, OnAnyChanged));

    /// <summary>
    /// Defaults to true, so Rebuild compares with StringComparison.OrdinalIgnoreCase unless this is
    /// set to false.
    /// </summary>
    public static readonly DependencyProperty IgnoreCaseProperty =
        DependencyProperty.Register(
            nameof(IgnoreCase),
            typeof(bool),
            typeof(FlowSearchHighlight),
            new PropertyMetadata(true, OnAnyChanged));

    /// <summary>高亮色；設了就直接用，沒設取資源 <c>AccentBrush</c>。</summary>
    public static readonly DependencyProperty HighlightBrushProperty =
        DependencyProperty.Register(
            nameof(HighlightBrush),
            typeof(Brush),
            typeof(FlowSearchHighlight),
            new PropertyMetadata(null, OnAnyChanged));

    // ---------- .NET 屬性 ----------

    public string Text
    {
        // This property hides TextBlock.Text. Its value reaches the screen only through the Runs
        // that Rebuild adds to Inlines.
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Highlight
    {
        get => (string)GetValue(HighlightProperty);
        set => SetValue(HighlightProperty, value);
    }

    public bool IgnoreCase
    {
        get => (bool)GetValue(IgnoreCaseProperty);
        set => SetValue(IgnoreCaseProperty, value);
    }

    public Brush? HighlightBrush
    {
        get => (Brush?)GetValue(HighlightBrushProperty);
        set => SetValue(HighlightBrushProperty, value);
    }

    // ---------- 建構 ----------

    static FlowSearchHighlight()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowSearchHighlight),
            new FrameworkPropertyMetadata(typeof(FlowSearchHighlight)));
    }

    /// <summary>
    /// Shared by all four properties, so any change rebuilds every Run from scratch; there is no
    /// incremental update.
    /// </summary>
    private static void OnAnyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowSearchHighlight s) s.Rebuild();
    }

    /// <summary>
    /// 套用 template 時再重建一次，確保先賦值後才進入 tree 的情形也有正確的 Inlines。
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        Rebuild();
    }

    // ---------- 內部 ----------

    private void Rebuild()
    {
        // Clearing first means repeated rebuilds replace the old Runs instead of appending to
        // them.
        Inlines.Clear();

        // A null from a binding is treated as empty, so the code below never dereferences null.
        var text = Text ?? string.Empty;
        var needle = Highlight ?? string.Empty;

        // Besides the plain case, this guard is required for the loop: IndexOf with an empty
        // needle returns the start index, so the cursor would never advance.
        if (needle.Length == 0 || text.Length == 0)
        {
            Inlines.Add(new Run(text));
            return;
        }

        var cmp = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // If neither HighlightBrush nor the resource yields a Brush, matched Runs only become
        // semibold and keep the inherited foreground.
        var brush = HighlightBrush ?? TryFindResource("AccentBrush") as Brush;

        // IndexOf 迴圈，不使用 regex。
        var cursor = 0;
        while (cursor < text.Length)
        {
            // Example: Text "abcabc" and Highlight "BC" with IgnoreCase gives idx 1, which adds
            // "a" and then highlighted "bc", with cursor 3. Next, idx 4 adds "a" and "bc", with
            // cursor 6. The loop then ends with no trailing Run.
            var idx = text.IndexOf(needle, cursor, cmp);
            if (idx < 0)
            {
                Inlines.Add(new Run(text[cursor..]));
                break;
            }
            if (idx > cursor)
                Inlines.Add(new Run(text[cursor..idx]));

            // The matched characters are taken from text, not from needle, so the original casing
            // is displayed when case is ignored.
            var run = new Run(text.Substring(idx, needle.Length))
            {
                FontWeight = FontWeights.SemiBold,
            };
            if (brush is not null) run.Foreground = brush;
            Inlines.Add(run);

            // Jumping past the whole match makes matches non-overlapping. For example, "aaa" with
            // "aa" highlights only the first two characters.
            cursor = idx + needle.Length;
        }
    }
}

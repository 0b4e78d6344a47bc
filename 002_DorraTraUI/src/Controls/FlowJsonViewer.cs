/*
 * Renders a JSON string as a collapsible tree of WPF elements inside the template's PART_Host
 * panel. Template application, any change to Json or InitialDepth, and a theme change while loaded
 * each call Render, which clears the panel and rebuilds the whole tree. BuildNode sends objects
 * and arrays to BuildExpandable and scalars to BuildLeaf, recursing with depth + 1. Most brushes
 * are copied with FindResource at build time, which is why a theme change forces a rebuild. When
 * the text does not parse, the message goes to PART_Error and the raw text is shown instead.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls;

/// <summary>
/// Tree view for a JSON payload — renders any JSON string with expandable nodes and colored
/// keys/values. Replaces inline <c>&lt;TextBlock Text="{Binding Json}"/&gt;</c>
/// with a real viewer.
/// </summary>
public class FlowJsonViewer : Control
{
    public static readonly DependencyProperty JsonProperty =
        DependencyProperty.Register(
            nameof(Json), typeof(string), typeof(FlowJsonViewer),
            new PropertyMetadata(string.Empty, OnJsonChanged));

    /// <summary>
    /// Shares OnJsonChanged, so changing the depth rebuilds the tree rather than toggling existing
    /// nodes. The default of 2 opens the root (depth 0) and its children (depth 1) and collapses
    /// everything deeper.
    /// </summary>
    public static readonly DependencyProperty InitialDepthProperty =
        DependencyProperty.Register(
            nameof(InitialDepth), typeof(int), typeof(FlowJsonViewer),
            new PropertyMetadata(2, OnJsonChanged));

    static FlowJsonViewer()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowJsonViewer),
            new FrameworkPropertyMetadata(typeof(FlowJsonViewer)));
    }

    public FlowJsonViewer()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // Theme generation seen when the control was unloaded; if the theme changed while it was
    // detached, the tree is rebuilt on the next Loaded.
    private int? _themeGenAtUnload;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler first keeps a repeated Loaded event from stacking a second
        // subscription. Unloaded removes it again so the static event does not keep calling a
        // detached control.
        ThemeManager.ThemeApplied -= OnThemeApplied;
        ThemeManager.ThemeApplied += OnThemeApplied;
        // Rebuilds only if the theme generation moved while the control was detached. On first
        // load the field is null, so OnApplyTemplate does the initial render instead.
        if (_themeGenAtUnload is int gen && gen != ThemeManager.ThemeGeneration) Render();
        _themeGenAtUnload = null;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        ThemeManager.ThemeApplied -= OnThemeApplied;
        _themeGenAtUnload = ThemeManager.ThemeGeneration;
    }

    private void OnThemeApplied(object? sender, AppTheme e) => Render();

    public string Json
    {
        get => (string)GetValue(JsonProperty);
        set => SetValue(JsonProperty, value);
    }

    public int InitialDepth
    {
        get => (int)GetValue(InitialDepthProperty);
        set => SetValue(InitialDepthProperty, value);
    }

    private StackPanel? _host;
    private TextBlock? _error;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _host = GetTemplateChild("PART_Host") as StackPanel;
        _error = GetTemplateChild("PART_Error") as TextBlock;
        Render();
    }

    private static void OnJsonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((FlowJsonViewer)d).Render();

    private void Render()
    {
        // Before the template is applied there is nowhere to draw. Json set that early is not
        // lost, because OnApplyTemplate calls Render again.
        if (_host is null) return;
        _host.Children.Clear();
        if (_error is not null) _error.Visibility = Visibility.Collapsed;
        // Empty or whitespace input leaves the panel empty with the error hidden. It is not
        // treated as a parse error.
        if (string.IsNullOrWhiteSpace(Json)) return;

        try
        {
            // All values are read while BuildNode runs, before the document is disposed at the end
            // of this block. The click handlers capture only the built elements, not JsonElements.
            using var doc = JsonDocument.Parse(Json, default(JsonDocumentOptions));
            _host.Children.Add(BuildNode(doc.RootElement, key: null, depth: 0));
        }
        catch (Exception ex)
        {
            // Any exception from parsing or from building lands here. The partial tree is never
            // shown, because Add runs only after BuildNode returns.
            if (_error is not null)
            {
                _error.Text = "Parse error: " + ex.Message;
                _error.Visibility = Visibility.Visible;
            }
            // Fallback: show raw text
            var raw = new TextBlock
            {
                Text = Json,
                FontFamily = (FontFamily)FindResource("FontFamilyMono"),
                FontSize = 12,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            };
            _host.Children.Add(raw);
        }
    }

    private StackPanel BuildNode(JsonElement element, string? key, int depth)
    {
        if (element.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
        {
            return BuildExpandable(element, key, depth);
        }
        return BuildLeaf(element, key);
    }

    private StackPanel BuildExpandable(JsonElement element, string? key, int depth)
    {
        var container = new StackPanel();
        var isArray = element.ValueKind == JsonValueKind.Array;
        string opener = isArray ? "[" : "{";
        string closer = isArray ? "]" : "}";
        // Arrays report their length directly, while objects need a full enumeration. For example,
        // {"a":1,"b":[]} gives the preview "{ … }  (2)", and an empty array gives "[]".
        int count = isArray ? element.GetArrayLength() : CountObject(element);
        string preview = count == 0 ? $"{opener}{closer}" : $"{opener} … {closer}  ({count})";

        var header = new StackPanel { Orientation = Orientation.Horizontal, Cursor = Cursors.Hand };
        var arrow = new FlowIcon
        {
            Data = FlowIcons.ChevronDown,
            Size = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1, 0, 5, 0),
        };
        arrow.SetResourceReference(FlowIcon.StrokeProperty, "TextTertiaryBrush");
        header.Children.Add(arrow);
        if (key is not null)
        {
            header.Children.Add(KeyText(key));
            header.Children.Add(Colon());
        }
        var previewText = new TextBlock
        {
            Text = preview,
            FontFamily = (FontFamily)FindResource("FontFamilyMono"),
            FontSize = 12,
            Foreground = (Brush)FindResource("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        header.Children.Add(previewText);

        var children = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
        if (isArray)
        {
            int i = 0;
            foreach (var child in element.EnumerateArray())
            {
                // Array items use their index as the key, so rows read "0": …, "1": …. Invariant
                // culture keeps the digits independent of the user's culture.
                children.Children.Add(BuildNode(child, (i++).ToString(System.Globalization.CultureInfo.InvariantCulture), depth + 1));
            }
        }
        else
        {
            foreach (var prop in element.EnumerateObject())
            {
                children.Children.Add(BuildNode(prop.Value, prop.Name, depth + 1));
            }
        }

        // Children are built eagerly even when they start hidden. With InitialDepth 2, depths 0
        // and 1 start open and depth 2 starts collapsed. With InitialDepth 0, even the root starts
        // collapsed.
        bool expanded = depth < InitialDepth;
        children.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        arrow.Data = expanded ? FlowIcons.ChevronDown : FlowIcons.ChevronRight;

        header.MouseLeftButtonUp += (_, _) =>
        {
            // The toggle reads the current visibility instead of a captured flag, so the open or
            // closed state lives only on the children panel.
            bool nowCollapsed = children.Visibility == Visibility.Visible;
            children.Visibility = nowCollapsed ? Visibility.Collapsed : Visibility.Visible;
            arrow.Data = nowCollapsed ? FlowIcons.ChevronRight : FlowIcons.ChevronDown;
        };

        container.Children.Add(header);
        container.Children.Add(children);
        return container;
    }

    private StackPanel BuildLeaf(JsonElement element, string? key)
    {
        // The 16px indent equals the header arrow's width: 1 left margin + 10 size + 5 right
        // margin. A leaf's key therefore lines up with a sibling container's key.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 1, 0, 1) };
        if (key is not null)
        {
            row.Children.Add(KeyText(key));
            row.Children.Add(Colon());
        }
        row.Children.Add(ValueText(element));
        return row;
    }

    private TextBlock KeyText(string k) => new()
    {
        Text = $"\"{k}\"",
        FontFamily = (FontFamily)FindResource("FontFamilyMono"),
        FontSize = 12,
        Foreground = (Brush)FindResource("StatusInfoBrush"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private TextBlock Colon() => new()
    {
        Text = ": ",
        FontFamily = (FontFamily)FindResource("FontFamilyMono"),
        FontSize = 12,
        Foreground = (Brush)FindResource("TextTertiaryBrush"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private TextBlock ValueText(JsonElement el)
    {
        Brush color;
        string text;
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                color = (Brush)FindResource("StatusSuccessBrush");
                // Shows the unescaped string between quotes.
                text = $"\"{el.GetString()}\"";
                break;
            case JsonValueKind.Number:
                color = (Brush)FindResource("StatusWarningBrush");
                // Numbers use the raw source text, so formatting such as 1.50 or 1e3 is kept as
                // written.
                text = el.GetRawText();
                break;
            case JsonValueKind.True:
            case JsonValueKind.False:
                color = (Brush)FindResource("AccentBrush");
                text = el.GetBoolean() ? "true" : "false";
                break;
            case JsonValueKind.Null:
                color = (Brush)FindResource("TextTertiaryBrush");
                text = "null";
                break;
            default:
                // Any kind not matched above falls back to its raw JSON text in the primary brush.
                color = (Brush)FindResource("TextPrimaryBrush");
                text = el.GetRawText();
                break;
        }

        return new TextBlock
        {
            Text = text,
            FontFamily = (FontFamily)FindResource("FontFamilyMono"),
            FontSize = 12,
            Foreground = color,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private static int CountObject(JsonElement el)
    {
        int n = 0;
        // Properties with duplicate names are each counted. This matches the rows that
        // EnumerateObject produces in BuildExpandable, so the preview count equals the number of
        // children.
        foreach (var _ in el.EnumerateObject()) n++;
        return n;
    }
}

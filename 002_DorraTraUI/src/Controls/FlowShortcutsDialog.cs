/*
 * Shows a modal dialog that lists keyboard shortcuts in titled sections, each drawn as a bold
 * header over a two-column grid of key chip and description. Sections can come from a menu tree
 * (each descendant MenuItem's gesture text or its routed command's key gesture), from "[Title]"
 * text lines, or from StandardSections. StandardSections adds extra sections and a common group to
 * the menu sections, dropping keys that are already listed. Show resolves an owner, builds the
 * dialog and blocks until it is closed by the footer button or Escape. Brushes come from
 * application resources, with a hard-coded fallback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

public sealed class FlowShortcutsDialog : FlowWindow
{
    private FlowShortcutsDialog(IEnumerable<FlowShortcutSection> sections, string title)
    {
        // A null or whitespace title, including the null that Show can pass through, falls back to
        // the localized default.
        Title = string.IsNullOrWhiteSpace(title) ? FlowStrings.KeyboardShortcuts : title;
        Width = 520;
        // Manual sizing keeps the fixed 560 height, so a long list scrolls inside the ScrollViewer
        // instead of growing the window.
        SizeToContent = SizeToContent.Manual;
        Height = 560;
        MinWidth = 420;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new Grid();
        // Row 0 takes all remaining height for the scrolling list, and row 1 sizes itself to the
        // footer.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var list = BuildList(sections);
        list.Margin = new Thickness(20, 16, 20, 16);
        // Horizontal scrolling is disabled so descriptions wrap at the window width instead of
        // widening the content.
        var scroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(scroll, 0);
        root.Children.Add(scroll);

        var footer = new Border
        {
            Background = Brush("SurfaceSubtleBrush", Brushes.Transparent),
            BorderBrush = Brush("BorderSubtleBrush", Brushes.Transparent),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 12, 20, 12),
        };
        // IsCancel makes this the window's cancel button.
        var close = new FlowButton { Content = FlowStrings.Close, Variant = FlowButtonVariant.Secondary, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 84 };
        close.Click += (_, _) => this.Close();
        footer.Child = close;
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);

        Content = root;
        // PreviewKeyDown tunnels down from the window before focused children see the key, so
        // Escape closes the dialog even when a child would handle it.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();
        };
    }

    /// <summary>Builds the sectioned, grid-aligned shortcut list.</summary>
    public static StackPanel BuildList(IEnumerable<FlowShortcutSection> sections)
    {
        var panel = new StackPanel();
        // Tracks whether at least one non-empty section was rendered; if none was, a placeholder
        // message replaces the list.
        var any = false;

        // A null sequence is treated as empty, and null sections or sections with no items are
        // skipped.
        foreach (var section in sections ?? Array.Empty<FlowShortcutSection>())
        {
            if (section is null || section.Items.Count == 0)
                continue;

            any = true;
            panel.Children.Add(BuildSectionHeader(section.Title));
            panel.Children.Add(BuildSectionGrid(section.Items));
        }

        if (!any)
        {
            panel.Children.Add(new TextBlock { Text = FlowStrings.NoShortcuts, Foreground = Brush("TextSecondaryBrush", Brushes.Gray), Margin = new Thickness(0, 8, 0, 0) });
        }

        return panel;
    }

    /// <summary>
    /// Collects dialog sections from a top <see cref="MenuItem"/> collection, one section per top-level header.
    /// </summary>
    public static List<FlowShortcutSection> SectionsFromMenu(ItemsControl menu)
    {
        ArgumentNullException.ThrowIfNull(menu);

        // Produces one section per top-level MenuItem, titled with its plain header text. A
        // top-level item whose subtree has no shortcuts yields no section. Non-MenuItem children
        // such as separators are ignored.
        var sections = new List<FlowShortcutSection>();
        foreach (var top in menu.Items.OfType<MenuItem>())
        {
            var entries = new List<FlowShortcut>();
            // Collection starts at the top item's children, so a gesture on the top-level item
            // itself is not listed.
            Collect(top, entries);
            if (entries.Count > 0)
                sections.Add(new FlowShortcutSection(MenuHeaderPlainText(top.Header), entries));
        }

        return sections;

        // Depth-first walk that adds each item before its children, so entries follow menu order
        // at any nesting depth. Items whose GestureText is blank are left out, but their children
        // are still visited.
        static void Collect(ItemsControl parent, List<FlowShortcut> into)
        {
            foreach (var item in parent.Items.OfType<MenuItem>())
            {
                var keys = GestureText(item);
                if (!string.IsNullOrWhiteSpace(keys))
                    into.Add(new FlowShortcut(keys, MenuHeaderPlainText(item.Header)));

                if (item.HasItems)
                    Collect(item, into);
            }
        }
    }

    /// <summary>
    /// Builds the shortcut listing: sections from the menu first, then the <paramref name="extra"/> sections, then the common keys.
    /// An extra key already present in the menu is dropped; an extra section whose title matches an existing section is merged
    /// into it. Common keys already listed are skipped. The Ask AI key is left out when the menu's window has no visible
    /// Ask AI button.
    /// </summary>
    public static List<FlowShortcutSection> StandardSections(ItemsControl? menu, IEnumerable<FlowShortcutSection>? extra = null, bool includeAi = true, bool includeCommon = true)
    {
        var sections = menu is null ? new List<FlowShortcutSection>() : SectionsFromMenu(menu);
        // Keys are compared case-insensitively, so "ctrl+s" in an extra section counts as already
        // present if the menu has "Ctrl+S".
        var menuKeys = new HashSet<string>(sections.SelectMany(s => s.Items).Select(x => x.Keys), StringComparer.OrdinalIgnoreCase);

        foreach (var section in extra ?? Array.Empty<FlowShortcutSection>())
        {
            if (section is null || section.Items.Count == 0)
                continue;

            // A new section is built only when some keys overlap; otherwise the extra section
            // object is reused as-is. For example, with menu key Ctrl+S, an extra section [Ctrl+S,
            // Ctrl+O] becomes [Ctrl+O].
            var take = section.Items.Any(x => menuKeys.Contains(x.Keys))
                ? new FlowShortcutSection(section.Title, section.Items.Where(x => !menuKeys.Contains(x.Keys)).ToArray())
                : section;
            // An extra section whose keys were all in the menu is dropped entirely.
            if (take.Items.Count == 0)
                continue;

            // Titles match ordinally and case-sensitively, unlike the case-insensitive key
            // comparison.
            var existing = sections.FindIndex(s => string.Equals(s.Title, take.Title, StringComparison.Ordinal));
            if (existing < 0)
            {
                sections.Add(take);
                continue;
            }

            // Same title as an existing section: merge, skipping keys it already carries.
            var have = new HashSet<string>(sections[existing].Items.Select(x => x.Keys), StringComparer.OrdinalIgnoreCase);
            // The merged section replaces the old one in place, so its position in the list is
            // kept and the new items are appended after its existing items.
            sections[existing] = new FlowShortcutSection(sections[existing].Title, sections[existing].Items.Concat(take.Items.Where(x => !have.Contains(x.Keys))).ToArray());
        }

        if (includeCommon)
        {
            // Drop the Ask AI key when the menu's window has no visible Ask AI button.
            if (includeAi && menu is not null && Window.GetWindow(menu) is { } owner &&
                DorraTra.UI.Ai.FlowAiEntry.ButtonOf(owner) is not { Visibility: Visibility.Visible })
                includeAi = false;

            var common = CommonSection(includeAi);
            // Recomputed rather than reusing menuKeys, because the extra sections may have added
            // keys since then.
            var seen = new HashSet<string>(sections.SelectMany(s => s.Items).Select(x => x.Keys), StringComparer.OrdinalIgnoreCase);
            var missing = common.Items.Where(x => !seen.Contains(x.Keys)).ToArray();
            // When every common key is already listed elsewhere, no common section is added.
            if (missing.Length > 0)
                sections.Add(new FlowShortcutSection(common.Title, missing));
        }

        return sections;
    }

    /// <summary>Common keys as a standalone section; the Ask AI key is listed only when <paramref name="includeAi"/> is set.</summary>
    public static FlowShortcutSection CommonSection(bool includeAi = true)
    {
        // Order is settings, then the optional Ask AI key, then F1.
        var items = new List<FlowShortcut>
        {
            new("Ctrl+,", DorraTra.UI.Resources.SettingsShellStrings.SS_ShortcutOpenSettings),
        };
        if (includeAi)
            items.Add(new("Ctrl+Shift+A", DorraTra.UI.Resources.SettingsShellStrings.SS_ShortcutAskAi));
        items.Add(new("F1", DorraTra.UI.Resources.SettingsShellStrings.SS_ShortcutHelp));

        return new FlowShortcutSection(DorraTra.UI.Resources.SettingsShellStrings.SS_ShortcutsCommon, items);
    }

    internal static string GestureText(MenuItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // An explicit InputGestureText takes precedence over any gesture on the command.
        if (!string.IsNullOrWhiteSpace(item.InputGestureText))
            return item.InputGestureText!;

        if (item.Command is RoutedCommand command)
        {
            // Uses the first KeyGesture whose display string for the current culture is non-blank;
            // mouse and other gesture types are skipped.
            foreach (InputGesture gesture in command.InputGestures)
            {
                if (gesture is KeyGesture keyGesture)
                {
                    var text = keyGesture.GetDisplayStringForCulture(System.Globalization.CultureInfo.CurrentCulture);
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }
        }

        // An empty result makes Collect treat the item as having no shortcut.
        return string.Empty;
    }

    internal static string MenuHeaderPlainText(object? header)
    {
        var raw = HeaderText(header, 0);
        // Access-key markers are stripped only from string and AccessText headers; text from other
        // header types is only trimmed.
        var isAccessText = header is string || header is AccessText;

        if (!isAccessText)
            return raw.Trim();

        // Remove "(_x)" access-key markers wherever they land before unescaping.
        var stripped = System.Text.RegularExpressions.Regex.Replace(raw, @"\s*\(_[^)\s]\)", "");

        var buffer = new System.Text.StringBuilder(stripped.Length);
        var markerConsumed = false;
        for (var i = 0; i < stripped.Length; i++)
        {
            var c = stripped[i];
            // A doubled underscore is an escaped literal, so "my__file" becomes "my_file".
            if (c == '_' && i + 1 < stripped.Length && stripped[i + 1] == '_')
            {
                buffer.Append('_');
                i++;
                continue;
            }

            // Only the first lone underscore is dropped as the access-key marker; later ones are
            // kept, so "_A_B" becomes "A_B".
            if (c == '_' && !markerConsumed)
            {
                markerConsumed = true;
                continue;
            }

            buffer.Append(c);
        }

        return buffer.ToString().Trim();
    }

    private static string HeaderText(object? header, int depth)
    {
        // Caps recursion at seven nested levels; deeper content contributes an empty string.
        if (depth > 6)
            return string.Empty;

        switch (header)
        {
            case null:
                return string.Empty;
            case string s:
                return s;
            case AccessText access:
                return access.Text ?? string.Empty;
            case TextBlock text:
                return text.Text ?? string.Empty;
            case ContentControl content:
                return HeaderText(content.Content, depth + 1);
            case Panel panel:
                // Joins the non-empty texts of a panel's children with single spaces, so an
                // icon-plus-label StackPanel yields just the label.
                return string.Join(" ", panel.Children.OfType<object>().Select(child => HeaderText(child, depth + 1)).Where(t => t.Length > 0));
            case Decorator decorator:
                return HeaderText(decorator.Child, depth + 1);
            // Other visual elements return empty so that a control's type name from ToString never
            // shows up as header text; non-element objects do fall through to ToString.
            case FrameworkElement:
                return string.Empty;
            default:
                return header.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Parses "[Title]" group lines with "Keys — Action" entries joined by " · " back into sections.
    /// </summary>
    public static List<FlowShortcutSection> SectionsFromText(string text)
    {
        var sections = new List<FlowShortcutSection>();
        string? title = null;
        var items = new List<FlowShortcut>();
        // Flush runs before a new title is assigned, so the gathered items take the previous
        // title. A section with no items, such as a header followed directly by another header, is
        // dropped.
        void Flush()
        {
            if (items.Count > 0)
                sections.Add(new FlowShortcutSection(title ?? string.Empty, items.ToArray()));
            items = new List<FlowShortcut>();
        }

        foreach (var raw in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;

            // Requires at least one character between the brackets, so a bare "[]" is treated as
            // an entry line, not a header.
            if (line.Length > 2 && line[0] == '[' && line[^1] == ']')
            {
                Flush();
                title = line[1..^1].Trim();
                continue;
            }

            // Entries are separated by a middle dot with three spaces on each side; for example,
            // "Ctrl+S — Save   ·   Ctrl+O — Open" yields two shortcuts.
            foreach (var part in line.Split("   ·   ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var separator = part.IndexOf(" — ", StringComparison.Ordinal);
                // Splits at the first spaced em dash. A part without one, or one that starts with
                // it, becomes an entry with empty keys and the whole part as its description.
                items.Add(separator > 0
                    ? new FlowShortcut(part[..separator].Trim(), part[(separator + " — ".Length)..].Trim())
                    : new FlowShortcut(string.Empty, part));
            }
        }

        // The final Flush emits the last section; entries before any header end up in a section
        // with an empty title.
        Flush();
        return sections;
    }

    private static TextBlock BuildSectionHeader(string title)
    {
        return new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("AccentTextBrush", Brushes.SteelBlue),
            Margin = new Thickness(0, 8, 0, 8),
        };
    }

    private static System.Windows.Controls.Grid BuildSectionGrid(IReadOnlyList<FlowShortcut> items)
    {
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 16) };
        // Key column is auto-sized but clamped to 180–260 so key chips line up within a section,
        // while the star column wraps the descriptions.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto, MinWidth = 180, MaxWidth = 260 });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < items.Count; i++)
        {
            // One auto-height row per shortcut, with the key chip in column 0 and the description
            // in column 1 of the same row.
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

            var keys = new FlowKbd
            {
                Shortcut = items[i].Keys,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 3, 8, 3),
            };
            Grid.SetRow(keys, i);
            Grid.SetColumn(keys, 0);
            grid.Children.Add(keys);

            var description = new TextBlock
            {
                Text = items[i].Description,
                Foreground = Brush("TextSecondaryBrush", Brushes.Gray),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 3),
            };
            Grid.SetRow(description, i);
            Grid.SetColumn(description, 1);
            grid.Children.Add(description);
        }

        return grid;
    }

    private static Brush Brush(string key, Brush fallback)
    {
        // Falls back when there is no current Application, when the key is missing, or when the
        // resource is not a Brush.
        return Application.Current?.TryFindResource(key) as Brush ?? fallback;
    }

    public static void Show(IEnumerable<FlowShortcutSection> sections, string? title = null, Window? owner = null)
    {
        // An explicit owner wins; otherwise a helper supplies one, and if none is found the dialog
        // centers on the screen instead.
        owner ??= FlowDialogHelpers.ResolveOwner();
        var dialog = new FlowShortcutsDialog(sections, title!)
        {
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        dialog.ShowDialog();
    }
}

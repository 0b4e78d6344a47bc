/*
 * Builds a browsing page for module showcase samples. At construction it asks FlowShowcaseModules
 * for providers, flattens every provider's samples into one list, and lays out a header, a left
 * list of entries and a right preview pane. Choosing an entry calls Show, which builds that
 * sample's element on first use against a shared FlowShowcaseSandbox and caches it, so going back
 * to an entry reuses the same element. Discovery problems and failures while listing samples are
 * gathered into a warning banner instead of stopping construction. ReleaseSandbox empties the
 * preview and the cache and disposes the sandbox, so the next Show creates a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorraTra.Core.Logging;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views.Showcase;

public sealed class ShowcaseModules : UserControl
{
    private FlowShowcaseSandbox? _sandbox;   // lazily created; disposed on ReleaseSandbox
    private readonly ListBox _list = new() { Width = 210, Margin = new Thickness(0, 0, 12, 0) };
    private readonly ContentControl _host = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    private readonly TextBlock _title = new();
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Cache of built preview elements keyed by sample. It also holds the error text made for a
    /// sample whose build failed, so a failing sample is not retried until ReleaseSandbox clears
    /// the cache.
    /// </summary>
    private readonly Dictionary<FlowShowcaseSample, FrameworkElement> _built = new();
    /// <summary>
    /// Filled in provider order, then sample order. List items are added in this same order, which
    /// is why an index given to Select matches the same position in Samples.
    /// </summary>
    private readonly List<(string Module, FlowShowcaseSample Sample)> _samples = new();

    public ShowcaseModules()
    {
        var (providers, problems) = FlowShowcaseModules.Discover();
        // Copied into a list so that failures from GetSamples below can be added to the discovery
        // problems.
        var issues = problems.ToList();
        foreach (var provider in providers)
        {
            // A throwing provider loses only its own remaining samples. Samples it yielded before
            // the throw stay in the list, and the other providers still load. Out-of-memory is
            // allowed to propagate.
            try
            {
                foreach (var s in provider.GetSamples())
                    _samples.Add((provider.ModuleName, s));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                issues.Add($"{provider.ModuleName}: GetSamples failed — {ex.Message}");
                DiagLog.Info("Showcase", $"{provider.ModuleName}.GetSamples: {ex}");
            }
        }

        var root = new DockPanel { Margin = new Thickness(24, 20, 24, 20) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var heading = new TextBlock { Text = "Modules" };
        heading.SetResourceReference(FrameworkElement.StyleProperty, "Text.H2");
        header.Children.Add(heading);
        var intro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Text = "Shared module panels (DorraTra.Modules.*) shipped by this app, with sample data in a temporary folder (%TEMP%\\FlowShowcase) — your real memos, snippets, schedules and settings are not read or changed. "
                 + "Not visual: " + string.Join(", ", FlowShowcaseModules.NonVisualModules.Select(n => n.Replace("DorraTra.Modules.", ""))) + ".",
        };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        header.Children.Add(intro);
        if (issues.Count > 0)
            header.Children.Add(new FlowBanner
            {
                Margin = new Thickness(0, 8, 0, 0),
                Variant = FlowBannerVariant.Warning,
                Title = "Some module samples could not be loaded",
                Description = string.Join("\n", issues),
            });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // With no samples the page stops at the header and an empty-state message. The list, the
        // preview pane and the Loaded handler are never set up.
        if (_samples.Count == 0)
        {
            root.Children.Add(new FlowEmptyState
            {
                Title = "No module panels in this app",
                Description = "This app does not ship any DorraTra.Modules.* assembly with showcase samples (FlowDesk ships most of them).",
            });
            Content = root;
            return;
        }

        // Turning off horizontal scrolling keeps long titles inside the fixed 210 width, so the
        // ellipsis trimming below takes effect.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        foreach (var (module, sample) in _samples)
        {
            var item = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
            var module2 = new TextBlock { Text = module };
            module2.SetResourceReference(TextBlock.ForegroundProperty, "TextTertiaryBrush");
            module2.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeXS");
            item.Children.Add(module2);
            item.Children.Add(new TextBlock { Text = sample.Title, TextTrimming = TextTrimming.CharacterEllipsis });
            // Tag carries the sample itself, so the selection handler gets it without an index
            // lookup.
            _list.Items.Add(new ListBoxItem { Content = item, Tag = sample, ToolTip = module + " · " + sample.Title });
        }
        _list.SelectionChanged += (_, _) =>
        {
            // Only a real sample triggers Show. When nothing is selected, the last preview stays
            // in place.
            if (_list.SelectedItem is ListBoxItem { Tag: FlowShowcaseSample s }) Show(s);
        };
        DockPanel.SetDock(_list, Dock.Left);
        root.Children.Add(_list);

        var right = new DockPanel();
        var info = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        _title.SetResourceReference(FrameworkElement.StyleProperty, "Text.H4");
        _note.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        info.Children.Add(_title);
        info.Children.Add(_note);
        DockPanel.SetDock(info, Dock.Top);
        right.Children.Add(info);

        // ClipToBounds stops a sample larger than the pane from drawing over the rounded frame.
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            ClipToBounds = true,
            Child = _host,
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "BorderDefaultBrush");
        frame.SetResourceReference(Border.BackgroundProperty, "AppBackgroundBrush");
        right.Children.Add(frame);

        root.Children.Add(right);
        Content = root;
        // Picks the first sample only if nothing was chosen earlier, so a Select made before
        // loading is kept.
        // A selection whose element was detached by ReleaseSandbox is rebuilt here.
        Loaded += (_, _) =>
        {
            if (_list.SelectedIndex < 0) _list.SelectedIndex = 0;
            else if (_host.Content == null && _list.SelectedItem is ListBoxItem { Tag: FlowShowcaseSample s }) Show(s);
        };
    }

    /// <summary>All modules × samples, for screenshot runs.</summary>
    public IReadOnlyList<(string Module, FlowShowcaseSample Sample)> Samples => _samples;

    /// <summary>Select a specific sample index (screenshot runs).</summary>
    public void Select(int index) => _list.SelectedIndex = index;

    /// <summary>
    /// Can be the error TextBlock when a build failed. It is null before anything is shown and
    /// after ReleaseSandbox.
    /// </summary>
    public FrameworkElement? Current => _host.Content as FrameworkElement;

    private void Show(FlowShowcaseSample s)
    {
        _title.Text = s.Title;
        _note.Text = s.Note;
        // A cached element is reused as it is, so anything changed inside a sample survives
        // switching away and back.
        if (!_built.TryGetValue(s, out var el))
        {
            try
            {
                // Created on the first build rather than in the constructor, and created again
                // after ReleaseSandbox has cleared it.
                _sandbox ??= new FlowShowcaseSandbox();
                el = s.Create(_sandbox);
                el.MaxHeight = s.Height;
                // Short samples sit at the top at their own height, and taller ones fill the pane
                // up to their limit. For example, Height 300 gives MaxHeight 300 aligned Top, and
                // Height 800 gives MaxHeight 800 stretched.
                el.VerticalAlignment = s.Height < 500 ? VerticalAlignment.Top : VerticalAlignment.Stretch;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                DiagLog.Warn("Showcase", $"sample '{s.Title}' failed: {ex}");
                var err = new TextBlock
                {
                    Text = $"Could not build this sample:\n{ex.GetType().Name}: {ex.Message}",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8),
                };
                err.SetResourceReference(TextBlock.ForegroundProperty, "StatusErrorBrush");
                el = err;
            }
            _built[s] = el;
        }
        _host.Content = el;
    }

    /// <summary>Detach samples and dispose the showcase sandbox; samples are rebuilt on next open.</summary>
    public void ReleaseSandbox()
    {
        // The preview is detached and the cache cleared before disposal, so no displayed or cached
        // element is reused with a disposed sandbox. The list selection is kept, and choosing the
        // same entry again raises no SelectionChanged.
        _host.Content = null;
        _built.Clear();
        _sandbox?.Dispose();
        _sandbox = null;
    }
}

/*
 * Hosts one tool panel at a time in place of a set of cover elements, under a header that holds a
 * title and a close button. Show puts a panel in under a key, collapses each cover and remembers
 * the visibility each had. Close restores those visibilities, clears the panel and runs the
 * one-shot closed callback. A caller-supplied canClose guard can refuse the close, and that also
 * stops Show from replacing the current panel. Changed fires after each real open or close, and
 * CloseOwner lets any element inside a panel close its nearest enclosing host.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

public sealed class FlowToolPanelHost : DockPanel
{
    private readonly TextBlock _title;
    private readonly ContentControl _body;
    /// <summary>
    /// Covers collapsed by the last Show, each paired with the visibility it had then, so Close
    /// restores it exactly: a cover that was Hidden goes back to Hidden, not Visible.
    /// </summary>
    private readonly List<(UIElement Element, Visibility Visibility)> _hidden = new();
    /// <summary>
    /// Read only when Show runs, so calling SetCovers while a panel is open does not change what
    /// Close restores.
    /// </summary>
    private UIElement[] _covers = Array.Empty<UIElement>();
    private Func<bool>? _canClose;
    private Action? _closed;

    public FlowToolPanelHost()
    {
        _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold };
        _body = new ContentControl();
        _body.Focusable = false;
        Visibility = Visibility.Collapsed;
        LastChildFill = true;

        var header = new DockPanel();
        header.SetResourceReference(MarginProperty, "GapBottomSM");
        var close = new FlowButton { Content = Strings.Common_Close, Variant = FlowButtonVariant.Secondary, ToolTip = $"{Strings.Common_Close} (Esc)" };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        _title.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeLG");
        _title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        header.Children.Add(_title);
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);
        // Added last so LastChildFill gives the body all the space left below the header.
        Children.Add(_body);
        // Escape closes only while a panel is open, and only then is the key marked handled;
        // otherwise it keeps routing.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && IsOpen)
            {
                e.Handled = true;
                Close();
            }
        };
    }
    /// <summary>평소 체제에서 덮이는 구역 — 같은 분할 영역의 트리/명령줄.</summary>
    public void SetCovers(params UIElement[] covers)
    {
        _covers = covers;
    }

    public bool IsOpen => Current != null;

    public FrameworkElement? Current { get; private set; }

    public string? CurrentKey { get; private set; }

    public string Title => _title.Text;

    public event EventHandler? Changed;

    public bool Show(string key, string title, FrameworkElement panel, Func<bool>? canClose = null, Action? closed = null)
    {
        // Reopening the same key keeps the existing panel, guard and callback, refreshes only the
        // title and focus, and raises no Changed.
        if (IsOpen && CurrentKey == key)
        {
            _title.Text = title;
            FocusFirst();
            return true;
        }

        // The current panel must close first; if its guard refuses, the new panel is not shown and
        // false is returned.
        if (!Close()) return false;
        Current = panel;
        CurrentKey = key;
        _canClose = canClose;
        _closed = closed;
        _title.Text = title;
        _body.Content = panel;
        _hidden.Clear();
        foreach (var c in _covers)
        {
            _hidden.Add((c, c.Visibility));
            c.Visibility = Visibility.Collapsed;
        }
        Visibility = Visibility.Visible;
        FocusFirst();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool Close()
    {
        // Nothing open counts as success, so Show can call this unconditionally.
        if (Current == null) return true;
        if (_canClose != null && !_canClose()) return false;
        // The callback is captured and the fields are cleared before it runs, so a callback that
        // calls Show or Close again sees a closed host and is not run twice.
        var notify = _closed;
        _canClose = null;
        _closed = null;
        _body.Content = null;
        Current = null;
        CurrentKey = null;
        Visibility = Visibility.Collapsed;
        foreach (var (element, visibility) in _hidden) element.Visibility = visibility;
        _hidden.Clear();
        notify?.Invoke();
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public static bool CloseOwner(DependencyObject child)
    {
        // Uses the visual parent when the node is a Visual that has one, otherwise the logical
        // parent, so the walk also crosses logical-only content; it returns the first host's Close
        // result, or false when no host is found.
        for (var cur = child; cur != null; cur = (cur is System.Windows.Media.Visual
            ? System.Windows.Media.VisualTreeHelper.GetParent(cur)
            : null) ?? LogicalTreeHelper.GetParent(cur))
        {
            if (cur is FlowToolPanelHost host) return host.Close();
        }
        return false;
    }

    private void FocusFirst()
    {
        // Deferred at Input priority so the panel is in the tree before focus moves to its first
        // focusable element; Current is read again at that point, so a panel closed in the
        // meantime is skipped.
        Dispatcher.InvokeAsync(() => Current?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)), System.Windows.Threading.DispatcherPriority.Input);
    }
}

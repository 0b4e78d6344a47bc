/*
 * Shows a path as one templated tile per segment inside a FlowBreadcrumbPanel and can switch to a
 * text box for typing a path. When the Segments collection raises change notifications, the
 * last-segment flags refresh at once and the tiles are rebuilt in one deferred pass. A class-level
 * click handler routes template buttons: the overflow button opens a menu of the segments the
 * panel hid, and a button tagged with a segment sets SelectedPath and raises SegmentClicked.
 * Clicking empty host area enters edit mode; Enter commits into PathSubmitted, while Escape, focus
 * loss or an outside click cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Breadcrumb path bar with an edit mode: segments lay out with overflow to a "…" menu;
/// when IsEditMode the template swaps to a TextBox (PART_EditBox).
/// </summary>
[TemplatePart(Name = "PART_EditBox", Type = typeof(TextBox))]
[TemplatePart(Name = "PART_HostArea", Type = typeof(FrameworkElement))]
[TemplatePart(Name = "PART_Segments", Type = typeof(FlowBreadcrumbPanel))]
[TemplatePart(Name = "PART_Overflow", Type = typeof(Button))]
public class FlowBreadcrumb : System.Windows.Controls.Control
{
    private TextBox? _editBox;
    private FrameworkElement? _hostArea;
    private FlowBreadcrumbPanel? _panel;
    private Button? _overflowButton;
    /// <summary>
    /// True while a deferred rebuild is pending, so a burst of collection changes produces a single
    /// rebuild.
    /// </summary>
    private bool _rebuildQueued;
    /// <summary>
    /// Created on the first edit session and kept afterwards; it is null until then, which
    /// DetachOutsideClickWatch tolerates.
    /// </summary>
    private OutsideClickWatch? _outsideClick;

    /// <summary>Ordered path segments to render. Setting re-marks the last segment and rebuilds the visuals.</summary>
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments), typeof(System.Collections.Generic.IEnumerable<FlowBreadcrumbSegment>), typeof(FlowBreadcrumb),
            new PropertyMetadata(null, OnSegmentsChanged));
    /// <summary>Visual per segment.</summary>
    public static readonly DependencyProperty SegmentTemplateProperty =
        DependencyProperty.Register(nameof(SegmentTemplate), typeof(DataTemplate), typeof(FlowBreadcrumb),
            new PropertyMetadata(null, (d, _) => ((FlowBreadcrumb)d).RebuildSegmentVisuals()));
    /// <summary>
    /// Binds two-way by default and is written by RaiseSegmentClicked, so a bound source receives
    /// the segment path on each segment click.
    /// </summary>
    public static readonly DependencyProperty SelectedPathProperty =
        DependencyProperty.Register(nameof(SelectedPath), typeof(string), typeof(FlowBreadcrumb),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    /// <summary>Swaps breadcrumbs and PART_EditBox. External code toggles this and listens on PathSubmitted.</summary>
    public static readonly DependencyProperty IsEditModeProperty =
        DependencyProperty.Register(nameof(IsEditMode), typeof(bool), typeof(FlowBreadcrumb),
            new FrameworkPropertyMetadata(false));
    /// <summary>Current path; seeds EditText on edit entry.</summary>
    public static readonly DependencyProperty CurrentPathProperty =
        DependencyProperty.Register(nameof(CurrentPath), typeof(string), typeof(FlowBreadcrumb),
            new FrameworkPropertyMetadata(string.Empty));
    /// <summary>Text being edited in PART_EditBox; committed into PathSubmitted on Enter.</summary>
    public static readonly DependencyProperty EditTextProperty =
        DependencyProperty.Register(nameof(EditText), typeof(string), typeof(FlowBreadcrumb),
            new FrameworkPropertyMetadata(string.Empty));

    static FlowBreadcrumb()
    {
        // Keys the default style on this type; the class handler registered next runs for every
        // FlowBreadcrumb instance, with sender set to that instance.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowBreadcrumb),
            new FrameworkPropertyMetadata(typeof(FlowBreadcrumb)));

        // Class handler: catches clicks of the overflow button and of segment buttons inside the template.
        EventManager.RegisterClassHandler(typeof(FlowBreadcrumb), ButtonBase.ClickEvent,
            new RoutedEventHandler(OnInnerButtonClicked));
    }

    private static void OnInnerButtonClicked(object sender, RoutedEventArgs e)
    {
        // Only clicks whose original source is a Button are considered, so other ButtonBase types
        // such as toggle buttons pass through unhandled.
        if (sender is not FlowBreadcrumb fb || e.OriginalSource is not Button clicked) return;
        if (ReferenceEquals(clicked, fb._overflowButton))
        {
            fb.ShowOverflowMenu();
            e.Handled = true;
        }
        else if (clicked.Tag is FlowBreadcrumbSegment seg)
        {
            // A segment button is recognised by carrying its FlowBreadcrumbSegment in Tag; buttons
            // with any other Tag are left to normal routing.
            fb.RaiseSegmentClicked(seg);
            e.Handled = true;
        }
    }

    private void ShowOverflowMenu()
    {
        if (_overflowButton == null || _panel == null || Segments == null) return;
        // The panel hides leading segments, so the first HiddenCount entries are exactly the ones
        // missing from view; with 5 segments and HiddenCount 2, the menu lists segments 0 and 1.
        var hidden = Segments.Take(_panel.HiddenCount).ToList();
        if (hidden.Count == 0) return;

        // A fresh menu is built on each open, so it reflects the current segments and hidden
        // count.
        var menu = new ContextMenu { PlacementTarget = _overflowButton, Placement = PlacementMode.Bottom };
        foreach (var seg in hidden)
        {
            var captured = seg;
            var item = new MenuItem { Header = captured.Label };
            if (!string.IsNullOrEmpty(captured.Path)) item.ToolTip = captured.Path;
            item.Click += (_, ev) =>
            {
                // Marking the click handled stops further routing; the segment is then raised
                // exactly as a tile click would raise it.
                ev.Handled = true;
                RaiseSegmentClicked(captured);
            };
            menu.Items.Add(item);
        }
        _overflowButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Release everything tied to the old template before looking up the new parts, so handlers
        // are never attached twice or left on discarded elements.
        DetachOutsideClickWatch();
        if (_hostArea != null) _hostArea.MouseLeftButtonDown -= OnHostAreaClick;
        if (_editBox != null)
        {
            _editBox.KeyDown -= OnEditBoxKeyDown;
            _editBox.LostKeyboardFocus -= OnEditBoxLostFocus;
        }
        _hostArea = GetTemplateChild("PART_HostArea") as FrameworkElement;
        _editBox = GetTemplateChild("PART_EditBox") as TextBox;
        _panel = GetTemplateChild("PART_Segments") as FlowBreadcrumbPanel;
        _overflowButton = GetTemplateChild("PART_Overflow") as Button;
        if (_hostArea != null) _hostArea.MouseLeftButtonDown += OnHostAreaClick;
        if (_editBox != null)
        {
            _editBox.KeyDown += OnEditBoxKeyDown;
            _editBox.LostKeyboardFocus += OnEditBoxLostFocus;
        }
        if (_panel != null)
        {
            // The panel needs the overflow button to exclude it from segment layout and give it
            // the leading slot; the rebuild then fills the panel from Segments.
            _panel.OverflowElement = _overflowButton;
            RebuildSegmentVisuals();
        }
    }

    private void RebuildSegmentVisuals()
    {
        if (_panel == null) return;
        // Remove tiles but keep the overflow button wherever it lives in PART_Segments.
        for (int i = _panel.Children.Count - 1; i >= 0; i--)
            if (!ReferenceEquals(_panel.Children[i], _overflowButton))
                _panel.Children.RemoveAt(i);
        // A null Segments leaves only the overflow button in the panel.
        if (Segments == null) return;
        foreach (var seg in Segments)
        {
            // Each segment is wrapped in a ContentPresenter that uses SegmentTemplate, which is
            // why changing the template re-runs this whole rebuild through its property callback.
            _panel.Children.Add(new ContentPresenter
            {
                Content = seg,
                ContentTemplate = SegmentTemplate,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
    }

    private void QueueRebuild()
    {
        // Several collection changes before the dispatcher runs collapse into one rebuild; the
        // flag is cleared inside the callback so a later change can queue again.
        if (_rebuildQueued) return;
        _rebuildQueued = true;
        // Defer: NotifyCollectionChanged can fire mid-layout-pass; rebuilding must run after layout is done.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _rebuildQueued = false;
            RebuildSegmentVisuals();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnHostAreaClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var host = e.OriginalSource as DependencyObject;
        // Clicks on a segment button navigate; only true empty-space clicks enter edit mode.
        if (host != null && FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(host) != null) return;
        // Reached only when no ButtonBase lies between the original source and the root, for
        // example a click on bare padding of the host area.
        EnterEditMode();
        e.Handled = true;
    }

    private void OnEditBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            CommitEdit();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            CancelEdit();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Guarded by IsEditMode so a focus loss arriving after edit mode has already ended does
    /// nothing.
    /// </summary>
    private void OnEditBoxLostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // Leaving the edit box dismisses edit mode.
        if (IsEditMode) CancelEdit();
    }

    public void EnterEditMode()
    {
        // Seeds the box from CurrentPath, with null becoming empty. Escape therefore discards
        // edits without touching CurrentPath, which this class never writes.
        EditText = CurrentPath ?? string.Empty;
        IsEditMode = true;
        AttachOutsideClickWatch();
        // Focus after layout so the now-visible EditBox gets it; SelectAll so typing replaces the path.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_editBox == null) return;
            _editBox.Focus();
            Keyboard.Focus(_editBox);
            _editBox.SelectAll();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    public void CommitEdit()
    {
        // Always exit edit mode; submit only a non-empty trimmed path.
        var text = (EditText ?? string.Empty).Trim();
        // For example, EditText "  C:\Temp  " submits "C:\Temp", while whitespace-only text just
        // leaves edit mode; CurrentPath is not updated here, so the PathSubmitted listener decides
        // what follows.
        IsEditMode = false;
        DetachOutsideClickWatch();
        if (!string.IsNullOrEmpty(text)) PathSubmitted?.Invoke(this, text);
    }

    public void CancelEdit()
    {
        IsEditMode = false;
        DetachOutsideClickWatch();
    }

    private void AttachOutsideClickWatch()
    {
        // One watcher per bar, reused across edit sessions.
        _outsideClick ??= new OutsideClickWatch(this, () =>
        {
            if (IsEditMode) CancelEdit();
        });
        // Attach runs on every edit entry and Detach on every exit, pairing calls on the single
        // reused watcher.
        _outsideClick.Attach();
    }

    private void DetachOutsideClickWatch() => _outsideClick?.Detach();

    // Walks the visual-then-logical tree from an element until a node of type T matches.
    private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        // The search includes the start element itself and returns null once the root is passed.
        DependencyObject? cur = start;
        while (cur != null)
        {
            if (cur is T found) return found;
            cur = VisualTreeHelperOrLogical(cur);
        }
        return null;
    }

    private static DependencyObject? VisualTreeHelperOrLogical(DependencyObject d)
    {
        // Visual parent first, logical parent as fallback.
        return System.Windows.Media.VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
    }

    public System.Collections.Generic.IEnumerable<FlowBreadcrumbSegment>? Segments
    {
        get => (System.Collections.Generic.IEnumerable<FlowBreadcrumbSegment>?)GetValue(SegmentsProperty);
        set => SetValue(SegmentsProperty, value);
    }

    private static void OnSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var fb = (FlowBreadcrumb)d;
        // Move the change subscription from the old collection to the new one; a plain enumerable
        // without notifications is rendered once and is not refreshed when it mutates.
        if (e.OldValue is INotifyCollectionChanged oldColl) oldColl.CollectionChanged -= fb.OnSegmentsCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newColl) newColl.CollectionChanged += fb.OnSegmentsCollectionChanged;
        fb.MarkLastSegment();
        fb.RebuildSegmentVisuals();
    }

    private void OnSegmentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // IsLast is updated immediately, while the visual rebuild waits for the dispatcher.
        MarkLastSegment();
        QueueRebuild();
    }

    /// <summary>Template for segment visuals.</summary>
    public DataTemplate? SegmentTemplate
    {
        get => (DataTemplate?)GetValue(SegmentTemplateProperty);
        set => SetValue(SegmentTemplateProperty, value);
    }

    private void MarkLastSegment()
    {
        if (Segments == null) return;
        // Snapshots the sequence so the last index is known; with three segments the flags end up
        // false, false, true, and an empty sequence changes nothing.
        var list = Segments.ToList();
        for (int idx = 0; idx < list.Count; idx++)
            list[idx].IsLast = idx == list.Count - 1;
    }

    public string SelectedPath
    {
        get => (string)GetValue(SelectedPathProperty);
        set => SetValue(SelectedPathProperty, value);
    }

    public event EventHandler<FlowBreadcrumbSegment>? SegmentClicked;
    public event EventHandler<string>? PathSubmitted;

    internal void RaiseSegmentClicked(FlowBreadcrumbSegment segment)
    {
        // Set the property first so bindings see the new path before the event fires.
        SelectedPath = segment.Path;
        SegmentClicked?.Invoke(this, segment);
    }

    public bool IsEditMode
    {
        get => (bool)GetValue(IsEditModeProperty);
        set => SetValue(IsEditModeProperty, value);
    }

    public string CurrentPath
    {
        get => (string)GetValue(CurrentPathProperty);
        set => SetValue(CurrentPathProperty, value);
    }

    public string EditText
    {
        get => (string)GetValue(EditTextProperty);
        set => SetValue(EditTextProperty, value);
    }

    public static ObservableCollection<FlowBreadcrumbSegment> FromPath(string path)
    {
        var result = new ObservableCollection<FlowBreadcrumbSegment>();
        if (string.IsNullOrEmpty(path)) return result;
        // Null or empty input has already returned an empty collection; both slash kinds split,
        // and empty pieces from doubled, leading or trailing separators are dropped.
        var pieces = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        string current = "";
        foreach (var piece in pieces)
        {
            // Example: "C:\Temp\Logs" gives the pieces C:, Temp and Logs; the drive piece gets a
            // separator appended ("C:\" on Windows) so Path.Combine then yields "C:\Temp" and
            // "C:\Temp\Logs". A leading slash in "/a/b" is dropped, so the first segment path is
            // just "a".
            current = string.IsNullOrEmpty(current)
                ? (piece.EndsWith(':') ? piece + System.IO.Path.DirectorySeparatorChar : piece)
                : System.IO.Path.Combine(current, piece);
            // Label is the bare piece and Path is the accumulated path up to and including it.
            result.Add(new FlowBreadcrumbSegment(piece, current));
        }
        return result;
    }
}

/// <summary>
/// A FlowBreadcrumb segment: a display label plus the path it navigates to;
/// IsLast marks the final segment.
/// </summary>
public sealed class FlowBreadcrumbSegment : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Label and Path raise no change notification, unlike IsLast, so bindings do not see edits to
    /// them made after display.
    /// </summary>
    public string Label { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    private bool _isLast;
    public bool IsLast
    {
        get => _isLast;
        set
        {
            // Raises PropertyChanged only on an actual change, so MarkLastSegment's repeated
            // passes over unchanged segments stay quiet.
            if (_isLast == value) return;
            _isLast = value;
            OnPropertyChanged(nameof(IsLast));
        }
    }

    public FlowBreadcrumbSegment() { }
    public FlowBreadcrumbSegment(string label, string path) { Label = label; Path = path; }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}

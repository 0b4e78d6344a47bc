using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Inline command palette used in two modes:
/// <list type="bullet">
///   <item><b>Inline overlay</b> — host the control inside an overlay
///         <see cref="System.Windows.Controls.Grid"/> where the parent controls
///         <c>IsOpen</c> visibility. The control shows an input box + result list;
///         matched on title, category, or id.</item>
///   <item><b>Modal dialog</b> — <see cref="Show"/> spawns a topmost, transparent
///         window with this control as its content and watches
///         <see cref="IsOpen"/> to close the host.</item>
/// </list>
/// </summary>
/// <remarks>
/// Navigation: ↑/↓ moves the highlighted result (wrapping), Enter invokes the
/// highlighted command, Esc closes. These live on the input box's preview keyboard,
/// so they fire while focus sits in the query field. Double-clicking a result also
/// invokes it.
/// </remarks>
public class FlowCommandPalette : Control
{
    /// <summary>
    /// Names the template parts looked up in OnApplyTemplate. If a template omits either part, the
    /// matching field stays null and the keyboard, typing or double-click wiring for it is skipped
    /// without error.
    /// </summary>
    private const string PartQuery = "PART_Query";
    private const string PartResults = "PART_Results";

    private TextBox? _queryBox;
    private ListBox? _resultsList;
    /// <summary>
    /// Created in the constructor and shared by every TextChanged. Only the last keystroke in a 200
    /// ms window reaches Query.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    /// <summary>
    /// Binds two-way by default, so closing via Esc or Enter through SetCurrentValue flows back to
    /// a parent binding that drives overlay visibility.
    /// </summary>
    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(FlowCommandPalette),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

    public static readonly DependencyProperty CommandsProperty =
        DependencyProperty.Register(nameof(Commands), typeof(IEnumerable<FlowCommand>), typeof(FlowCommandPalette),
            new PropertyMetadata(null, OnCommandsChanged));

    public static readonly DependencyProperty QueryProperty =
        DependencyProperty.Register(nameof(Query), typeof(string), typeof(FlowCommandPalette),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnQueryChanged));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(FlowCommandPalette),
            new PropertyMetadata(Strings.SearchCommandsOrFiles));

    public static readonly DependencyProperty NoResultsTextProperty =
        DependencyProperty.Register(nameof(NoResultsText), typeof(string), typeof(FlowCommandPalette),
            new PropertyMetadata(Strings.NoMatchingCommands));

    /// <summary>
    /// Values below 1 are clamped to 1 in RecomputeFiltered, so a zero or negative setting still
    /// shows one result.
    /// </summary>
    public static readonly DependencyProperty MaxResultsProperty =
        DependencyProperty.Register(nameof(MaxResults), typeof(int), typeof(FlowCommandPalette),
            new PropertyMetadata(12, OnFilterInputChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(FlowCommandPalette),
            new PropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// Read-only from outside. Only this class writes it, through the private key, and each
    /// recompute stores a brand-new list instead of mutating the old one.
    /// </summary>
    private static readonly DependencyPropertyKey FilteredCommandsPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(FilteredCommands), typeof(IReadOnlyList<FlowCommand>), typeof(FlowCommandPalette),
            new PropertyMetadata(Array.Empty<FlowCommand>()));
    public static readonly DependencyProperty FilteredCommandsProperty = FilteredCommandsPropertyKey.DependencyProperty;

    /// <summary>
    /// Attached to the owner window by Install, so Uninstall can find and remove the exact delegate
    /// instance later. A fresh lambda would not compare equal.
    /// </summary>
    private static readonly DependencyProperty InstalledHandlerProperty =
        DependencyProperty.RegisterAttached(
            "InstalledHandler",
            typeof(KeyEventHandler),
            typeof(FlowCommandPalette),
            new PropertyMetadata(null));

    private static readonly DependencyProperty InstalledClosedHandlerProperty =
        DependencyProperty.RegisterAttached(
            "InstalledClosedHandler",
            typeof(EventHandler),
            typeof(FlowCommandPalette),
            new PropertyMetadata(null));

    static FlowCommandPalette()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FlowCommandPalette),
            new FrameworkPropertyMetadata(typeof(FlowCommandPalette)));
    }

    public FlowCommandPalette()
    {
        // Input priority lets the tick run promptly after keystrokes stop instead of waiting
        // behind background work.
        _debounce = new DispatcherTimer(DispatcherPriority.Input)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _debounce.Tick += OnDebounceTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    // Debounced FilteredCommands recompute. Stops the timer,
    // then commits the SetCurrentValue update for the new query.
    private void OnDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so the timer fires once per pause and does not keep ticking every 200 ms.
        _debounce.Stop();
        if (_queryBox == null)
        {
            return;
        }
        var nextQuery = _queryBox.Text;
        // Skipped when unchanged so a tick without a real change does not trigger a redundant
        // recompute.
        if (!string.Equals(Query, nextQuery, StringComparison.Ordinal))
        {
            // SetCurrentValue keeps the TemplateBinding contract intact.
            // OnQueryChanged then recomputes the filtered list.
            SetCurrentValue(QueryProperty, nextQuery);
        }
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        _debounce.Stop();
        // Unsubscribes on unload so a long-lived collection does not keep a detached palette
        // alive. OnLoaded reattaches it if the control comes back.
        if (Commands is INotifyCollectionChanged observable)
        {
            observable.CollectionChanged -= OnCommandsCollectionChanged;
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (Commands is INotifyCollectionChanged observable)
        {
            // Removing before adding keeps a single subscription when Loaded fires again, or when
            // OnCommandsChanged has already subscribed.
            observable.CollectionChanged -= OnCommandsCollectionChanged;
            observable.CollectionChanged += OnCommandsCollectionChanged;
            // Catches up on collection changes that happened while unloaded and unsubscribed.
            RecomputeFiltered();
        }
    }

    #region Dependency properties

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public IEnumerable<FlowCommand>? Commands
    {
        get => (IEnumerable<FlowCommand>?)GetValue(CommandsProperty);
        set => SetValue(CommandsProperty, value);
    }

    public string Query
    {
        get => (string)GetValue(QueryProperty);
        set => SetValue(QueryProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string NoResultsText
    {
        get => (string)GetValue(NoResultsTextProperty);
        set => SetValue(NoResultsTextProperty, value);
    }

    public int MaxResults
    {
        get => (int)GetValue(MaxResultsProperty);
        set => SetValue(MaxResultsProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public IReadOnlyList<FlowCommand> FilteredCommands => (IReadOnlyList<FlowCommand>)GetValue(FilteredCommandsProperty);

    #endregion

    #region Property-changed plumbing

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowCommandPalette self)
        {
            return;
        }

        // Only opening does work here. Closing is handled by whoever watches IsOpen, such as the
        // host window in Show.
        if ((bool)e.NewValue)
        {
            // Reset to a clean state on open and kick the focus next dispatcher
            // tick so the modal-host window has had a chance to finish layout.
            self.SetCurrentValue(QueryProperty, string.Empty);
            if (self._queryBox != null)
            {
                // The box is cleared directly because the debounce would otherwise push stale text
                // back into Query 200 ms later.
                self._queryBox.Text = string.Empty;
            }
            self.RecomputeFiltered();
            self.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The palette may have closed before this queued callback
                // ran; never steal focus into a palette that is no longer open.
                if (!self.IsOpen || self._queryBox == null)
                {
                    return;
                }
                self._queryBox.Focus();
                self._queryBox.SelectAll();
            }), DispatcherPriority.Input);
        }
    }

    private static void OnCommandsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowCommandPalette self)
        {
            return;
        }

        // Moves the subscription from the old collection to the new one, so a replaced collection
        // stops refreshing this palette.
        if (e.OldValue is INotifyCollectionChanged oldObservable)
        {
            oldObservable.CollectionChanged -= self.OnCommandsCollectionChanged;
        }
        if (e.NewValue is INotifyCollectionChanged newObservable)
        {
            newObservable.CollectionChanged += self.OnCommandsCollectionChanged;
        }

        self.RecomputeFiltered();
    }

    private void OnCommandsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A collection raised from a worker thread must not touch dependency properties off the UI
        // thread, so the recompute is marshalled onto the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RecomputeFiltered);
            return;
        }
        RecomputeFiltered();
    }

    private static void OnQueryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowCommandPalette self)
        {
            // A Query set from outside is shown in the box, so the next keystroke does not push the
            // box's stale text back into Query.
            if (self._queryBox != null && self._queryBox.Text != self.Query)
            {
                self._queryBox.Text = self.Query;
            }
            self.RecomputeFiltered();
        }
    }

    private static void OnFilterInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowCommandPalette self)
        {
            self.RecomputeFiltered();
        }
    }

    /// <summary>
    /// Null Commands gives an empty list. A blank or whitespace query gives the first MaxResults
    /// commands in source order. Otherwise the trimmed query is matched as a case-insensitive
    /// substring, in source order, with no ranking. Example: query " sav " matches the title "Save
    /// All".
    /// </summary>
    private void RecomputeFiltered()
    {
        var source = Commands;
        var max = Math.Max(1, MaxResults);
        List<FlowCommand> results;
        if (source == null)
        {
            results = [];
        }
        else if (string.IsNullOrWhiteSpace(Query))
        {
            results = source.Take(max).ToList();
        }
        else
        {
            var q = Query.Trim();
            results = source
                .Where(c => MatchesQuery(c, q))
                .Take(max)
                .ToList();
        }

        // Read-only property — internal callers can SetValue against the private key.
        SetValue(FilteredCommandsPropertyKey, results);
        if (_resultsList is not null)
        {
            // Every recompute resets the highlight to the first row, or to none when empty, so
            // Enter always targets the top match after typing.
            _resultsList.SelectedIndex = results.Count > 0 ? 0 : -1;
            if (results.Count > 0)
            {
                _resultsList.ScrollIntoView(results[0]);
            }
        }
    }

    /// <summary>
    /// Title is checked first, then Category, then Id. Any single hit is enough, and null or empty
    /// fields never match.
    /// </summary>
    private static bool MatchesQuery(FlowCommand command, string query)
    {
        const StringComparison cmp = StringComparison.OrdinalIgnoreCase;
        if (!string.IsNullOrEmpty(command.Title) && command.Title.Contains(query, cmp))
        {
            return true;
        }
        if (!string.IsNullOrEmpty(command.Category) && command.Category.Contains(query, cmp))
        {
            return true;
        }
        if (!string.IsNullOrEmpty(command.Id) && command.Id.Contains(query, cmp))
        {
            return true;
        }
        return false;
    }

    #endregion

    #region Template wiring + keyboard

    private void DetachTemplateHandlers()
    {
        if (_queryBox is not null)
        {
            _queryBox.TextChanged -= OnQueryBoxTextChanged;
            _queryBox.PreviewKeyDown -= OnQueryBoxPreviewKeyDown;
        }
        if (_resultsList is not null)
        {
            _resultsList.MouseDoubleClick -= OnResultsMouseDoubleClick;
        }
    }

    public override void OnApplyTemplate()
    {
        // Unhooks the previous template's parts before replacing the fields, so a re-templated
        // control does not leave handlers on discarded elements.
        DetachTemplateHandlers();
        base.OnApplyTemplate();

        _queryBox = GetTemplateChild(PartQuery) as TextBox;
        _resultsList = GetTemplateChild(PartResults) as ListBox;

        if (_queryBox is not null)
        {
            // Seeds the new box from Query before hooking TextChanged, so this assignment does not
            // start the debounce.
            _queryBox.Text = Query;
            _queryBox.TextChanged += OnQueryBoxTextChanged;
            _queryBox.PreviewKeyDown += OnQueryBoxPreviewKeyDown;
        }
        if (_resultsList is not null)
        {
            _resultsList.MouseDoubleClick += OnResultsMouseDoubleClick;
        }

        RecomputeFiltered();
    }

    private void OnQueryBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_queryBox is null)
        {
            return;
        }
        // Debounced. Stop the previous timer in case keystrokes
        // come faster than the debounce window, then start a fresh 200 ms
        // countdown that fires once the user pauses.
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnQueryBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With no results list there is nothing to navigate. Esc is then not handled here either.
        if (_resultsList is null)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                if (_debounce.IsEnabled)
                {
                    OnDebounceTick(_debounce, EventArgs.Empty);
                }
                InvokeSelected();
                e.Handled = true;
                break;
            case Key.Escape:
                SetCurrentValue(IsOpenProperty, false);
                e.Handled = true;
                break;
        }
    }

    private void OnResultsMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        InvokeSelected();
    }

    private void MoveSelection(int delta)
    {
        if (_resultsList is null)
        {
            return;
        }
        var count = _resultsList.Items.Count;
        if (count == 0)
        {
            _resultsList.SelectedIndex = -1;
            return;
        }
        // Wraps at both ends. With 5 items, Up from index 0 goes to 4 and Down from 4 goes to 0.
        // From no selection (-1), Down goes to 0 and Up goes to the last item.
        var next = _resultsList.SelectedIndex + delta;
        if (next < 0)
        {
            next = count - 1;
        }
        if (next >= count)
        {
            next = 0;
        }
        _resultsList.SelectedIndex = next;
        _resultsList.ScrollIntoView(_resultsList.SelectedItem);
    }

    /// <summary>
    /// Closes the palette first and runs the highlighted command on a later
    /// (background) dispatcher pass, so a command that opens another dialog does
    /// not contend with the palette host while it is closing.
    /// </summary>
    private void InvokeSelected()
    {
        if (_resultsList?.SelectedItem is not FlowCommand cmd)
        {
            return;
        }
        // Close first, then run the command on a later dispatch pass.
        SetCurrentValue(IsOpenProperty, false);
        // Background priority runs after the close and input work queued above, so the command
        // runs after the host has begun closing. A null Invoke does nothing.
        Dispatcher.BeginInvoke(new Action(() => cmd.Invoke?.Invoke()), DispatcherPriority.Background);
    }

    #endregion

    #region Static window-host helper

    /// <summary>
    /// Installs a hotkey (Ctrl+Shift+P by default) on a window's preview keyboard that
    /// opens a palette hosted in a separate topmost window. The window's <c>Closed</c>
    /// event detaches the handler, preventing handler leaks across <c>Show()</c> +
    /// <c>Close()</c> cycles.
    /// </summary>
    public static void Install(
        Window owner,
        IEnumerable<FlowCommand> commands,
        Key triggerKey = Key.P,
        ModifierKeys triggerMods = ModifierKeys.Control | ModifierKeys.Shift)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(commands);

        // Re-installing replaces any prior hook on the same window.
        Uninstall(owner);

        KeyEventHandler handler = (_, e) =>
        {
            // Effective resolves the key through both Key and SystemKey, so the trigger can still
            // be recognised when the key arrives as a system key. The modifiers must match
            // exactly, so extra modifiers do not trigger.
            if (FlowRibbonKeyTips.Effective(e.Key, e.SystemKey) == triggerKey
                && Keyboard.Modifiers == triggerMods)
            {
                Show(owner, commands);
                e.Handled = true;
            }
        };
        owner.PreviewKeyDown += handler;
        owner.SetValue(InstalledHandlerProperty, handler);

        EventHandler? onClosed = null;
        // The Closed handler removes itself after removing the hotkey, so a closed window keeps no
        // palette delegates.
        onClosed = (_, _) =>
        {
            owner.PreviewKeyDown -= handler;
            owner.ClearValue(InstalledHandlerProperty);
            owner.ClearValue(InstalledClosedHandlerProperty);
            if (onClosed != null)
            {
                owner.Closed -= onClosed;
            }
        };
        owner.Closed += onClosed;
        // Stored so Uninstall can remove this Closed handler as well. Otherwise it would stay
        // attached after an explicit uninstall.
        owner.SetValue(InstalledClosedHandlerProperty, onClosed);
    }

    /// <summary>
    /// Removes an Install hook from a window. Idempotent — safe to call when
    /// the window never called Install (no-op) or after Closed has already fired.
    /// </summary>
    public static void Uninstall(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (owner.GetValue(InstalledHandlerProperty) is KeyEventHandler prior)
        {
            owner.PreviewKeyDown -= prior;
            owner.ClearValue(InstalledHandlerProperty);
        }
        if (owner.GetValue(InstalledClosedHandlerProperty) is EventHandler priorClosed)
        {
            owner.Closed -= priorClosed;
            owner.ClearValue(InstalledClosedHandlerProperty);
        }
    }

    public static void Show(Window owner, IEnumerable<FlowCommand> commands)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(commands);

        // Every call builds a new palette and host window. Nothing is reused between opens.
        var palette = new FlowCommandPalette { Commands = commands };
        var host = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Topmost = true,
            Content = palette,
        };

        // Keep the transient palette host from being picked as owner for other dialogs.
        FlowDialogOwner.SetIsIneligible(host, true);

        // When the palette closes itself (Esc or invoking a command), close the host
        // too so the window doesn't outlive its content.
        var isOpenDescriptor = DependencyPropertyDescriptor.FromProperty(IsOpenProperty, typeof(FlowCommandPalette))
            ?? throw new InvalidOperationException("Unable to resolve DependencyPropertyDescriptor for FlowCommandPalette.IsOpenProperty.");
        // Closing the palette by any path, whether Esc, a command or a binding, closes the host
        // window as well.
        EventHandler isOpenHandler = (_, _) =>
        {
            if (!palette.IsOpen)
            {
                host.Close();
            }
        };
        // AddValueChanged holds a strong reference to the handler, so it must be removed on
        // teardown or the palette and host would be kept alive.
        isOpenDescriptor.AddValueChanged(palette, isOpenHandler);
        // Detach the IsOpen hook exactly once, whichever teardown path runs first
        // (host closed or dispatcher shutting down).
        var unhooked = false;
        // Both the Closed path and the shutdown path call this. The flag makes a second
        // RemoveValueChanged a no-op.
        void Unhook()
        {
            if (unhooked)
            {
                return;
            }
            unhooked = true;
            isOpenDescriptor.RemoveValueChanged(palette, isOpenHandler);
        }
        EventHandler? shutdownHandler = null;
        shutdownHandler = (_, _) =>
        {
            Unhook();
            if (shutdownHandler != null)
            {
                host.Dispatcher.ShutdownStarted -= shutdownHandler;
            }
        };
        host.Closed += (_, _) =>
        {
            Unhook();
            host.Dispatcher.ShutdownStarted -= shutdownHandler;
        };
        host.Dispatcher.ShutdownStarted += shutdownHandler;

        // IsOpen is set only after Loaded, so the open logic and its queued focus run once the
        // host window is laid out.
        host.Loaded += (_, _) => palette.IsOpen = true;
        try
        {
            host.Show();
        }
        catch
        {
            // If Show throws, tear the hooks down here so the dispatcher
            // shutdown path doesn't leak.
            Unhook();
            host.Dispatcher.ShutdownStarted -= shutdownHandler;
            throw;
        }
    }

    #endregion
}

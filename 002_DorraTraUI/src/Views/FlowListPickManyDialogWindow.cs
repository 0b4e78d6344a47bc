using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;
using DorraTra.UI.Services;

namespace DorraTra.UI.Views;

/// <summary>
/// Multi-select list picker: a searchable, virtualized list of checkboxes with a live
/// "N selected" count, "Select all" / "Clear selection", and Confirm / Cancel.
/// </summary>
public sealed class FlowListPickManyDialogWindow : FlowWindow
{
    private readonly List<Row> _rows;
    private readonly ICollectionView _view;
    private readonly bool _allowEmpty;

    /// <summary>The query box — kept internal for tests.</summary>
    internal FlowTextBox SearchBox { get; }

    /// <summary>The list box — exposed so a test can key it directly.</summary>
    internal FlowListBox ItemsList { get; }

    /// <summary>The live "N selected" label — a test can see it tracks the checkboxes.</summary>
    internal TextBlock CountText { get; }

    /// <summary>"Select all" checks every row the search currently shows — not every row.</summary>
    internal FlowButton SelectAllButton { get; }

    /// <summary>"Clear selection" unchecks every row — including ones the search is hiding.</summary>
    internal FlowButton ClearButton { get; }

    internal FlowButton ConfirmButton { get; }
    internal FlowButton CancelButton { get; }

    /// <summary>The checked indices, set when the user confirms — so the caller can still read it once the window closes.</summary>
    public IReadOnlyList<int> SelectedIndices { get; private set; } = Array.Empty<int>();

    /// <summary>
    /// <c>true</c> when the user confirmed, <c>false</c> when they cancelled, <c>null</c>
    /// when the window is still open.
    /// </summary>
    internal bool? Outcome { get; private set; }

    /// <param name="title">The dialog's title, shown above the list. Empty or null hides it.</param>
    /// <param name="message">A line of context above the list — what are these for?</param>
    /// <param name="items">The choices. The index a choice is identified by is its position in <paramref name="items"/>.</param>
    /// <param name="preselected">Indices already checked when the dialog opens.</param>
    /// <param name="confirmText">Confirm button label — "Install 3 addons", say, rather than a bare "OK".</param>
    /// <param name="allowEmpty">
    /// When <c>false</c> (the default), Confirm stays disabled while nothing is checked — a
    /// multi-pick is almost always a batch operation that is pointless on an empty set.
    /// </param>
    public FlowListPickManyDialogWindow(
        string title,
        string message,
        IList<string> items,
        IEnumerable<int>? preselected = null,
        string? confirmText = null,
        bool allowEmpty = false)
    {
        _allowEmpty = allowEmpty;

        // Duplicate preselected indices collapse in the set, and indices outside 0..items.Count-1
        // match no row and are dropped without error.
        var pre = new HashSet<int>(preselected ?? Enumerable.Empty<int>());
        _rows = items
            .Select((s, i) => new Row { Index = i, Label = s ?? "", IsChecked = pre.Contains(i) })
            .ToList();

        foreach (var item in _rows)
            item.PropertyChanged += (_, _) => RefreshCount();

        Title = title ?? string.Empty;
        Width = 460;
        MinWidth = 380;
        MinHeight = 360;
        MaxHeight = 720;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = false;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        FlowArea.SetHue(this, FlowAreaHue.Blue);

        // ---------- layout ----------
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // heading
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // search
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // count + select all / clear
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // footer

        // Top strip: the title in semibold above the message.
        var header = new StackPanel { Margin = new Thickness(24, 24, 24, 0) };
        var titleBlock = new TextBlock
        {
            Text = title ?? "",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        titleBlock.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeLG");
        titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        titleBlock.Visibility = string.IsNullOrEmpty(title) ? Visibility.Collapsed : Visibility.Visible;

        var messageBlock = new TextBlock
        {
            Text = message ?? "",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        messageBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        messageBlock.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;

        // The message scrolls rather than growing unbounded, so a long caller-supplied
        // blurb cannot push the list and action buttons off-screen.
        header.Children.Add(titleBlock);
        header.Children.Add(new ScrollViewer
        {
            Content = messageBlock,
            MaxHeight = 120,
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        SearchBox = new FlowTextBox
        {
            Placeholder = Strings.Search,
            ShowClearButton = true,
            Margin = new Thickness(24, 12, 24, 8),
        };
        SearchBox.SetResourceReference(FlowTextBox.LeadingIconProperty, "Icon.Search");
        AutomationProperties.SetName(SearchBox, Strings.Search);
        // The null check matters because _view is assigned further down the constructor, after
        // this handler is attached. An edit to the box that early would otherwise throw.
        SearchBox.TextChanged += (_, _) => _view?.Refresh();
        Grid.SetRow(SearchBox, 1);
        grid.Children.Add(SearchBox);

        ItemsList = new FlowListBox
        {
            Margin = new Thickness(24, 0, 24, 8),
            SelectionMode = SelectionMode.Extended,
            ItemTemplate = BuildRowTemplate(),
        };
        VirtualizingPanel.SetIsVirtualizing(ItemsList, true);

        _view = CollectionViewSource.GetDefaultView(_rows);
        // The filter reads SearchBox.Text every time it runs, so typing alone changes nothing
        // until the TextChanged handler calls Refresh.
        _view.Filter = o => o is Row r && Matches(r.Label, SearchBox.Text);
        ItemsList.ItemsSource = _view;

        ItemsList.PreviewKeyDown += OnListPreviewKeyDown;
        ItemsList.MouseDoubleClick += (_, e) =>
        {
            // A double-click on a row's own checkbox would toggle it twice (the
            // row's CheckBox already reacts to the click) and end up back where
            // it started.
            if (ItemsList.SelectedItem is Row r && e.OriginalSource is not CheckBox)
                r.IsChecked = !r.IsChecked;
        };
        Grid.SetRow(ItemsList, 2);
        grid.Children.Add(ItemsList);

        var footer = new Grid { Margin = new Thickness(24, 0, 24, 16) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        CountText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        CountText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        SelectAllButton = new FlowButton
        {
            Content = Strings.SelectAll,
            Size = FlowControlSize.Small,
            Margin = new Thickness(0, 0, 6, 0),
        };
        SelectAllButton.Click += (_, _) => SetVisibleChecked(true);

        ClearButton = new FlowButton
        {
            Content = SharedText.Get("Picker_ClearSelection", "선택 해제", "Clear selection"),
            Size = FlowControlSize.Small,
        };
        ClearButton.Click += (_, _) =>
        {
            // This walks _rows rather than _view, so rows hidden by the search are cleared too.
            // Select all, by contrast, only reaches the shown rows.
            foreach (var r in _rows) r.IsChecked = false;
        };

        Grid.SetColumn(CountText, 0);
        Grid.SetColumn(SelectAllButton, 1);
        Grid.SetColumn(ClearButton, 2);
        footer.Children.Add(CountText);
        footer.Children.Add(SelectAllButton);
        footer.Children.Add(ClearButton);
        Grid.SetRow(footer, 3);
        grid.Children.Add(footer);

        var actions = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        actions.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        actions.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        actions.SetResourceReference(Border.PaddingProperty, "PadPageSM");

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        ConfirmButton = new FlowButton
        {
            Content = string.IsNullOrWhiteSpace(confirmText) ? Strings.Select : confirmText,
            Variant = FlowButtonVariant.PrimarySoft,
            MinWidth = 84,
            Margin = new Thickness(0, 0, 8, 0),
        };
        CancelButton = new FlowButton { Content = Strings.Cancel, Variant = FlowButtonVariant.Secondary, MinWidth = 84 };
        ConfirmButton.Click += (_, _) => Confirm();
        CancelButton.Click += (_, _) => Finish(false);
        row.Children.Add(ConfirmButton);
        row.Children.Add(CancelButton);
        actions.Child = row;
        Grid.SetRow(actions, 4);
        grid.Children.Add(actions);

        Content = grid;
        // This runs once before any checkbox changes, so the count label and Confirm state are
        // already right for the preselection when the dialog first opens.
        RefreshCount();

        // A short list puts focus on its rows (so arrow keys work straight away and
        // Space toggles); a longer one puts it in the search box.
        Loaded += (_, _) =>
        {
            // More than 8 rows counts as a long list, so 8 rows still get list focus. The count is
            // over every row, not only the shown ones.
            if (_rows.Count > 8)
            {
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
            }
            else
            {
                ItemsList.Focus();
                // Selecting the first row means Space works at once. An empty item list is
                // skipped, because index 0 would be out of range there.
                if (ItemsList.Items.Count > 0) ItemsList.SelectedIndex = 0;
            }
        };

        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// One row's checkbox, bound two-way to the row's <c>IsChecked</c> and still
    /// <c>Focusable=False</c> — the row is what owns keyboard focus.
    ///
    /// The checkbox has no text of its own; its <c>Content</c> is just the Row's label.
    /// </summary>
    private static DataTemplate BuildRowTemplate()
    {
        var cb = new FrameworkElementFactory(typeof(FlowCheckBox));
        cb.SetBinding(ToggleButtonIsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        cb.SetBinding(ContentProperty, new Binding("Label"));
        cb.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // Without this, a click or Tab would put focus on the checkbox inside the row. Space would
        // then toggle only that one box and skip the multi-row toggle in OnListPreviewKeyDown.
        cb.SetValue(FocusableProperty, false);
        return new DataTemplate(typeof(Row)) { VisualTree = cb };
    }

    /// <summary>
    /// Incremental-search matcher: every space-separated term of the query must occur
    /// in the label, ignoring case and width. An empty query matches everything.
    /// </summary>
    internal static bool Matches(string label, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return true;
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        // Only plain spaces separate terms. A query such as "ab  cd" gives two terms, and both
        // must occur in the label in any order.
        foreach (var term in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // IgnoreWidth lets a full-width query letter match its half-width form in the label,
            // and the reverse.
            if (compare.IndexOf(label ?? "", term, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth) < 0)
                return false;
        }
        return true;
    }

    /// <summary>Checks or unchecks every row the current search shows — "Select all" leaves a filtered-out row alone.</summary>
    internal void SetVisibleChecked(bool on)
    {
        // Enumerating the view gives only the rows that pass the current filter.
        foreach (var obj in _view)
            if (obj is Row r) r.IsChecked = on;
    }

    internal IEnumerable<Row> VisibleRows => _view.Cast<Row>();
    internal IReadOnlyList<Row> Rows => _rows;

    private void RefreshCount()
    {
        int n = _rows.Count(r => r.IsChecked);
        // The count covers every checked row, including ones the search is hiding, so it can be
        // larger than the number of rows shown.
        CountText.Text = string.Format(CultureInfo.CurrentCulture,
            SharedText.Get("Picker_SelectedCountFormat", "{0}개 선택됨", "{0} selected"), n);
        // With allowEmpty set, Confirm stays enabled even at zero checked. Clear is disabled at
        // zero either way.
        bool canConfirm = _allowEmpty || n > 0;
        ConfirmButton.IsEnabled = canConfirm;
        ConfirmButton.ToolTip = canConfirm ? null : SharedText.Get("Picker_NothingChecked", "하나 이상 고르세요.", "Choose at least one.");
        ClearButton.IsEnabled = n > 0;
    }

    /// <summary>Space toggles the selected row(s); Ctrl+A checks every visible row's checkbox.</summary>
    private void OnListPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
            var selected = ItemsList.SelectedItems.OfType<Row>().ToList();
            if (selected.Count == 0)
                return;
            // A mixed selection gets checked first, and only an all-checked selection is
            // unchecked. For example, two checked rows and one unchecked row become three checked.
            bool toCheck = !selected.All(r => r.IsChecked);
            foreach (var r in selected) r.IsChecked = toCheck;
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SetVisibleChecked(true);
            e.Handled = true;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // The Confirm button isn't IsDefault here, so Enter confirms explicitly
            // unless a focused button takes the key.
            if (DialogKeyRouting.TryClickFocusedButton(e)) return;
            if (ConfirmButton.IsEnabled) Confirm();
            // Enter is marked handled even when Confirm is disabled, so it never falls through to
            // another handler in the window.
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            // The first Escape only clears a non-empty search. A second Escape then closes the
            // dialog.
            if (SearchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = "";
                e.Handled = true;
                return;
            }
            Finish(false);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.W && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Finish(false);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Down && SearchBox.IsKeyboardFocusWithin && ItemsList.Items.Count > 0)
        {
            // With nothing selected, SelectedIndex is -1, and this clamps it to the first row.
            // ContainerFromIndex can return null for a row that virtualization has not created
            // yet, so the list itself takes focus instead.
            ItemsList.SelectedIndex = Math.Max(0, ItemsList.SelectedIndex);
            (ItemsList.ItemContainerGenerator.ContainerFromIndex(ItemsList.SelectedIndex) as UIElement
                ?? ItemsList).Focus();
            e.Handled = true;
        }
    }

    private void Confirm()
    {
        // This is checked again here because Confirm is also reachable from the Enter key path. A
        // disabled button alone would not stop that path.
        if (!_allowEmpty && !_rows.Any(r => r.IsChecked))
            return;
        // Indices come out in the order of the item list, not the order they were checked, and
        // they include rows hidden by the search.
        SelectedIndices = _rows.Where(r => r.IsChecked).Select(r => r.Index).ToList();
        Finish(true);
    }

    /// <summary>
    /// Sets DialogResult when running under ShowDialog, and just Close()s when shown any
    /// other way rather than letting an InvalidOperationException escape a click handler.
    /// </summary>
    private void Finish(bool ok)
    {
        // Outcome is set before closing, so a caller reading it after a modeless Close still gets
        // the answer.
        Outcome = ok;
        // DialogResult can only be set on a window shown with ShowDialog. Setting it sets the
        // result and closes the window, so Close must not run after it.
        if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
        {
            try
            {
                DialogResult = ok;
                return;
            }
            catch (InvalidOperationException) { }
        }
        Close();
    }

    /// <summary>
    /// One checkbox per row; the row's checked state lives on the row itself.
    /// </summary>
    public sealed class Row : INotifyPropertyChanged
    {
        private bool _isChecked;

        public int Index { get; init; }
        public string Label { get; init; } = "";

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value raises no event, so Select all on rows that are already
                // checked does not recount the list once per row.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    private static readonly DependencyProperty ToggleButtonIsCheckedProperty =
        ToggleButton.IsCheckedProperty;
}

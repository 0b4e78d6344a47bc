namespace DorraTra.UI.Controls;

using System.Windows.Automation;
using System.Windows.Controls;

/// <summary>
/// Pattern-free reorder UI over one launcher's pure ordering program.
/// </summary>
/// <remarks>
/// Explicit up and down commands over a numbered list. The pure program is
/// DorraTra.Platform.Games/GameOrder; this control only changes its draft.
/// </remarks>
public sealed class FlowGameOrderEditor : DockPanel
{
    private readonly ListBox _list;
    private List<string> _draft;
    private Func<string, string> _nameOf;

    /// <summary>
    /// Fires after every move or reset.
    /// </summary>
    public event EventHandler? DraftChanged;

    public FlowGameOrderEditor()
    {
        this._list = new ListBox { MinHeight = 80 };
        // Resolving with no input yields the default order, so the editor shows the shipped
        // priorities before Load is called.
        this._draft = DorraTra.Platform.Games.GameOrder.Resolve(null, null).ToList();
        this._nameOf = id => id;

        var commands = new StackPanel();
        commands.SetResourceReference(MarginProperty, "GapLeftSM");
        this.UpButton = new FlowButton { Icon = FlowIcons.ArrowUp };
        this.UpButton.SetResourceReference(MarginProperty, "GapBottomSM");
        this.DownButton = new FlowButton { Icon = FlowIcons.ArrowDown };
        this.DownButton.SetResourceReference(MarginProperty, "GapBottomSM");
        this.DefaultButton = new FlowButton();
        FlowUiStrings.BindDefault(this.UpButton, ContentControl.ContentProperty, "GameOrder_Up");
        FlowUiStrings.BindDefault(this.DownButton, ContentControl.ContentProperty, "GameOrder_Down");
        FlowUiStrings.BindDefault(this.DefaultButton, ContentControl.ContentProperty, "GameOrder_Default");
        FlowUiStrings.BindDefault(this._list, AutomationProperties.NameProperty, "GameOrder_Title");
        this.UpButton.Click += (_, _) => this.Move(-1);
        this.DownButton.Click += (_, _) => this.Move(1);
        this.DefaultButton.Click += (_, _) => this.ResetToDefault();
        commands.Children.Add(this.UpButton);
        commands.Children.Add(this.DownButton);
        commands.Children.Add(this.DefaultButton);
        SetDock(commands, Dock.Right);
        this.Children.Add(commands);
        this.Children.Add(this._list);
        this._list.SelectionChanged += (_, _) => this.UpdateButtons();
        this.Rebuild();
    }

    public FlowButton UpButton { get; }

    public FlowButton DownButton { get; }

    public FlowButton DefaultButton { get; }

    public ListBox List => this._list;

    public IReadOnlyList<string> Draft => this._draft;

    /// <summary>
    /// Seed one launcher's draft, optionally with a display-name lookup.
    /// </summary>
    public void Load(IEnumerable<string> order, Func<string, string>? nameOf = null)
    {
        // A null lookup keeps the previous name function rather than resetting it to identity.
        if (nameOf is not null)
        {
            this._nameOf = nameOf;
        }

        // The given order goes through Resolve rather than being copied directly, so the draft
        // follows the same ordering rules as the reset path.
        this._draft = DorraTra.Platform.Games.GameOrder.Resolve(order, null).ToList();
        this.Rebuild();
    }

    /// <summary>Discard the draft's order for the shipped priorities.</summary>
    public void ResetToDefault()
    {
        this._draft = DorraTra.Platform.Games.GameOrder.Resolve(null, null).ToList();
        this.Rebuild();
        this.DraftChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Move(int delta)
    {
        // Each item's Tag holds the id; a move with nothing selected does nothing and raises no
        // event.
        var id = (this._list.SelectedItem as ListBoxItem)?.Tag as string;
        if (id is null)
        {
            return;
        }

        this._draft = DorraTra.Platform.Games.GameOrder.Move(this._draft, id, delta).ToList();
        this.Rebuild();
        this.DraftChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Rebuild()
    {
        // The selection is read before Items.Clear, which drops it, so the moved item stays
        // selected after rebuilding; otherwise the first item is chosen.
        var selectedId = (this._list.SelectedItem as ListBoxItem)?.Tag as string;
        this._list.Items.Clear();

        var position = 1;
        foreach (var id in this._draft)
        {
            // The displayed numbers are 1-based positions in the draft, for example "1.  " for the
            // first id.
            this._list.Items.Add(new ListBoxItem { Content = $"{position++}.  {this._nameOf(id)}", Tag = id });
        }

        var items = this._list.Items.OfType<ListBoxItem>().ToList();
        this._list.SelectedItem = items.FirstOrDefault(item => (string?)item.Tag == selectedId) ?? items.FirstOrDefault();
        this.UpdateButtons();
    }

    private void UpdateButtons()
    {
        var index = this._list.SelectedIndex;
        this.UpButton.IsEnabled = index > 0;
        // With an empty list the index is -1, so both move buttons are disabled; the last item
        // cannot move down.
        this.DownButton.IsEnabled = index >= 0 && index < this._list.Items.Count - 1;
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DorraTra.UI.Controls;

/// <summary>
/// A tab on the Workbench command ribbon.
///
/// A tab with <c>IsContextual</c> set is hidden while
/// <see cref="IsAvailable"/> is false. If it was the selected tab, the
/// first visible tab is selected instead. <see cref="HeaderMenu"/> is an
/// optional context menu that opens below the tab.
/// </summary>
public class FlowRibbonTab : TabItem
{
    /// <summary>
    /// Both flags share one callback because visibility depends on the pair: a tab hides only when
    /// contextual and unavailable.
    /// </summary>
    public static readonly DependencyProperty IsContextualProperty =
        DependencyProperty.Register(nameof(IsContextual), typeof(bool), typeof(FlowRibbonTab),
            new PropertyMetadata(false, OnAvailabilityChanged));

    public static readonly DependencyProperty IsAvailableProperty =
        DependencyProperty.Register(nameof(IsAvailable), typeof(bool), typeof(FlowRibbonTab),
            new PropertyMetadata(true, OnAvailabilityChanged));

    /// <summary>
    /// The tab's header menu: a <see cref="ContextMenu"/> placed below the
    /// tab. It does not stay open, so a click outside it dismisses it.
    /// </summary>
    public static readonly DependencyProperty HeaderMenuProperty =
        DependencyProperty.Register(nameof(HeaderMenu), typeof(ContextMenu), typeof(FlowRibbonTab),
            new PropertyMetadata(null, OnHeaderMenuChanged));

    /// <summary>
    /// The per-tab opt-out for the header menu button. Defaults to true.
    /// </summary>
    public static readonly DependencyProperty ShowHeaderMenuButtonProperty =
        DependencyProperty.Register(nameof(ShowHeaderMenuButton), typeof(bool), typeof(FlowRibbonTab),
            new PropertyMetadata(true, OnShowHeaderMenuButtonChanged));

    private static readonly DependencyPropertyKey HeaderMenuButtonVisibilityPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(HeaderMenuButtonVisibility), typeof(Visibility), typeof(FlowRibbonTab),
            new PropertyMetadata(Visibility.Collapsed));

    public static readonly DependencyProperty HeaderMenuButtonVisibilityProperty =
        HeaderMenuButtonVisibilityPropertyKey.DependencyProperty;

    static FlowRibbonTab()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(FlowRibbonTab), new FrameworkPropertyMetadata(typeof(FlowRibbonTab)));
    }

    public bool IsContextual { get => (bool)GetValue(IsContextualProperty); set => SetValue(IsContextualProperty, value); }

    /// <summary>
    /// Whether the active context qualifies for this tab right now (e.g.
    /// the active document has a non-empty selection). It only matters
    /// while <see cref="IsContextual"/> is set. An unavailable contextual
    /// tab collapses.
    /// </summary>
    public bool IsAvailable { get => (bool)GetValue(IsAvailableProperty); set => SetValue(IsAvailableProperty, value); }

    /// <summary>See the DP above.</summary>
    public ContextMenu HeaderMenu { get => (ContextMenu)GetValue(HeaderMenuProperty); set => SetValue(HeaderMenuProperty, value); }

    private static void OnHeaderMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowRibbonTab tab) return;
        tab.UpdateHeaderMenuButtonVisibility();
        if (e.NewValue is not ContextMenu menu) return;
        // Anchor the menu below the tab.
        menu.PlacementTarget = tab;
        menu.Placement = PlacementMode.Bottom;
        // Set here and not in OpenHeaderMenu, so a menu must pass through this property for
        // outside clicks to dismiss it.
        menu.StaysOpen = false;
    }

    /// <summary><see cref="ShowHeaderMenuButtonProperty"/>.</summary>
    public bool ShowHeaderMenuButton { get => (bool)GetValue(ShowHeaderMenuButtonProperty); set => SetValue(ShowHeaderMenuButtonProperty, value); }

    private static void OnShowHeaderMenuButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FlowRibbonTab tab) tab.UpdateHeaderMenuButtonVisibility();
    }

    /// <summary>
    /// Visible only while <c>HeaderMenu</c> is non-null <em>and</em>
    /// <see cref="ShowHeaderMenuButton"/> is true; otherwise
    /// <c>Collapsed</c>. It is derived and never written directly.
    /// </summary>
    public Visibility HeaderMenuButtonVisibility => (Visibility)GetValue(HeaderMenuButtonVisibilityProperty);

    private void UpdateHeaderMenuButtonVisibility()
    {
        // Both inputs have change callbacks that call this, so the read-only value never lags
        // either of them.
        SetValue(HeaderMenuButtonVisibilityPropertyKey,
            HeaderMenu != null && ShowHeaderMenuButton ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Selects this tab in its parent <see cref="TabControl"/>, then opens
    /// its header menu below it.
    /// </summary>
    public void OpenHeaderMenu()
    {
        var menu = HeaderMenu;
        if (menu == null) return;
        // Only a tab whose logical parent is the TabControl gets selected; a tab produced from an
        // items source has no such parent and opens its menu without changing selection.
        if (Parent is TabControl tabControl && !ReferenceEquals(tabControl.SelectedItem, this))
            tabControl.SelectedItem = this;

        // Placement is set again in case app code moved the menu after it was assigned.
        menu.PlacementTarget = this;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private static void OnAvailabilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowRibbonTab tab) return;
        var available = !tab.IsContextual || tab.IsAvailable;
        // Visibility is written as a local value, so a style or binding on Visibility is
        // overridden whenever either flag changes.
        tab.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // A collapsing tab can't stay selected: hand the selection to the
        // first visible tab.
        if (available || tab.Parent is not TabControl tabControl || !ReferenceEquals(tabControl.SelectedItem, tab))
            return;
        foreach (var item in tabControl.Items)
        {
            // Only items that are TabItems themselves count; if no visible tab exists, the hidden
            // tab stays selected.
            if (item is TabItem next && next.Visibility == Visibility.Visible)
            {
                tabControl.SelectedItem = next;
                return;
            }
        }
    }
}

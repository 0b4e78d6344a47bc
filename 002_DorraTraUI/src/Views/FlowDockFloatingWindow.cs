/*
 * A floating, snappable tool window that shows an undocked FlowDockPanel. The constructor binds
 * the window title and DataContext to the panel and takes its starting width from the panel. It
 * then builds the chrome: a colour strip, a header (icon, title, role chip, count badge, dock-back
 * button), an actions band, and the body. The panel fills the window through Body and Actions. The
 * dock-back button calls RequestFloating(false) on the panel. Colours and sizes are dynamic
 * resource references, many keyed by the panel's area, so theme changes apply while the window is
 * open.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Views;

/// <summary>
/// FlowDockPanel의 도킹 해제 창(스냅 가능한 도구창).
/// </summary>
public sealed class FlowDockFloatingWindow : SnapWindow
{
    /// <summary>
    /// Holds the panel's content. It is not focusable, so Tab moves straight into the content.
    /// </summary>
    private readonly ContentControl _body;
    private readonly FlowDockPanel _panel;
    /// <summary>
    /// Shown inside the actions band; the band is collapsed while this has no content.
    /// </summary>
    private readonly ContentControl _actions;

    internal FlowDockFloatingWindow(FlowDockPanel panel)
    {
        // A null panel throws before any binding is made.
        _panel = panel ?? throw new ArgumentNullException(nameof(panel));
        // Title is a string, but Header can be any object. HeaderToTitle turns Header into text
        // with ToString, and null becomes an empty string.
        SetBinding(TitleProperty, new Binding(nameof(FlowDockPanel.Header))
        {
            Source = panel,
            Converter = HeaderToTitle.Instance,
        });
        // The content here is not in the panel's tree, so binding DataContext gives it the same
        // data context the panel has.
        SetBinding(DataContextProperty, new Binding(nameof(FlowDockPanel.DataContext)) { Source = panel });
        MinWidth = 160;
        // Set once. Example: a PanelWidth of 120 gives a Width of 160. Later changes to PanelWidth
        // are not followed.
        Width = Math.Max(MinWidth, panel.PanelWidth);
        _body = new ContentControl { Focusable = false };
        _actions = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        // Runs after _body and _actions exist, because BuildRoot places them in the tree.
        Content = BuildRoot();
    }

    internal object? Body
    {
        get => _body.Content;
        set => _body.Content = value;
    }

    internal object? Actions
    {
        get => _actions.Content;
        set => _actions.Content = value;
    }

    /// <summary>
    /// Order matters. The strip, header and actions band are docked at the top in the order they
    /// are added, and _body, added last, fills the rest, since LastChildFill defaults to true.
    /// </summary>
    private Border BuildRoot()
    {
        var area = _panel.Area;
        var root = new DockPanel();
        FlowArea.SetHue(root, area);

        var strip = new Border();
        strip.SetResourceReference(HeightProperty, "AreaCardStripHeight");
        // BrushKey can return null for an area. The background is then left unset.
        var stripBrush = FlowArea.BrushKey(area, "");
        if (stripBrush is not null) strip.SetResourceReference(Border.BackgroundProperty, stripBrush);
        DockPanel.SetDock(strip, Dock.Top);
        root.Children.Add(strip);

        var headerBand = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        headerBand.SetResourceReference(MinHeightProperty, "AreaCardHeaderHeight");
        headerBand.SetResourceReference(Border.PaddingProperty, "GapHSM");
        var tintBrush = FlowArea.BrushKey(area, "Tint");
        if (tintBrush is not null) headerBand.SetResourceReference(Border.BackgroundProperty, tintBrush);
        headerBand.SetResourceReference(Border.BorderBrushProperty, "BorderDefaultBrush");

        var headerRow = new DockPanel { LastChildFill = true };
        var dockInBtn = new FlowButton
        {
            Icon = FlowIcons.WindowDockIn,
            ToolTip = Strings.FlowDock_DockBackTip,
        };
        AutomationProperties.SetName(dockInBtn, Strings.FlowDock_DockBack);
        dockInBtn.SetResourceReference(StyleProperty, "FlowAreaIconButton");
        // Only asks the panel to dock back; the window does not close itself here.
        dockInBtn.Click += (_, _) => _panel.RequestFloating(false);
        // The button is added before the title stack, so the button sits at the right and the
        // title takes the remaining width.
        DockPanel.SetDock(dockInBtn, Dock.Right);
        headerRow.Children.Add(dockInBtn);

        var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Icon is read once here; setting it later neither adds nor removes this icon.
        if (_panel.Icon is not null)
        {
            var icon = new FlowIcon { Data = _panel.Icon, VerticalAlignment = VerticalAlignment.Center };
            icon.SetResourceReference(FlowIcon.SizeProperty, "IconSizeSM");
            var inkBrush = FlowArea.BrushKey(area, "Ink");
            if (inkBrush is not null) icon.SetResourceReference(FlowIcon.StrokeProperty, inkBrush);
            icon.SetResourceReference(MarginProperty, "GapRightSM");
            titleStack.Children.Add(icon);
        }
        var titleLabel = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        // Unlike the window title, Header is shown as content here, so non-string headers render
        // through their templates.
        titleLabel.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(FlowDockPanel.Header)) { Source = _panel });
        titleLabel.SetResourceReference(MarginProperty, "GapRightSM");
        TextElement.SetFontWeight(titleLabel, System.Windows.FontWeights.SemiBold);
        titleLabel.SetResourceReference(TextElement.FontSizeProperty, "FontSizeSM");
        titleLabel.SetResourceReference(TextElement.ForegroundProperty, "TextPrimaryBrush");
        titleStack.Children.Add(titleLabel);
        var roleHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        roleHost.SetBinding(ContentControl.ContentProperty, new Binding(nameof(FlowDockPanel.Role)) { Source = _panel });
        roleHost.SetResourceReference(StyleProperty, "FlowRoleChip");
        // Only null or an empty string hides the chip; the same rule hides the count badge. Any
        // other value, zero included, stays visible.
        roleHost.SetBinding(VisibilityProperty, new Binding(nameof(FlowDockPanel.Role))
        {
            Source = _panel,
            Converter = NullToCollapsed.Instance,
        });
        titleStack.Children.Add(roleHost);
        var badgeHost = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        badgeHost.SetBinding(ContentControl.ContentProperty, new Binding(nameof(FlowDockPanel.Count)) { Source = _panel });
        badgeHost.SetResourceReference(StyleProperty, "FlowCountBadge");
        badgeHost.SetResourceReference(MarginProperty, "GapLeftSM");
        badgeHost.SetBinding(VisibilityProperty, new Binding(nameof(FlowDockPanel.Count))
        {
            Source = _panel,
            Converter = NullToCollapsed.Instance,
        });
        titleStack.Children.Add(badgeHost);
        headerRow.Children.Add(titleStack);

        headerBand.Child = headerRow;
        DockPanel.SetDock(headerBand, Dock.Top);
        root.Children.Add(headerBand);

        var actionsBand = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = _actions,
        };
        actionsBand.SetResourceReference(Border.PaddingProperty, "GapHSM");
        var actionsBgKey = FlowArea.BrushKey(area, "Tint");
        if (actionsBgKey is not null) actionsBand.SetResourceReference(Border.BackgroundProperty, actionsBgKey);
        actionsBand.SetResourceReference(Border.BorderBrushProperty, "BorderDefaultBrush");
        // Actions are aligned to the right of their band.
        _actions.HorizontalAlignment = HorizontalAlignment.Right;
        _actions.SetResourceReference(MarginProperty, "GapVXS");
        actionsBand.SetBinding(VisibilityProperty, new Binding(nameof(ContentControl.Content)) { Source = _actions, Converter = NullToCollapsed.Instance });
        DockPanel.SetDock(actionsBand, Dock.Top);
        root.Children.Add(actionsBand);

        // Added last, so it fills the space below the bands.
        root.Children.Add(_body);

        // The outer border is one pixel wide and frames the whole window content.
        var chrome = new Border
        {
            BorderThickness = new Thickness(1),
            Child = root,
        };
        chrome.SetResourceReference(Border.BorderBrushProperty, "BorderHoverBrush");
        chrome.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        return chrome;
    }

    /// <summary>
    /// One-way converter; ConvertBack does nothing, so the title never writes back to Header.
    /// </summary>
    private sealed class HeaderToTitle : IValueConverter
    {
        internal static readonly HeaderToTitle Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value?.ToString() ?? "";

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// Checks only for null or an empty string, so a string of spaces still counts as visible.
    /// </summary>
    private sealed class NullToCollapsed : IValueConverter
    {
        internal static readonly NullToCollapsed Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is null || (value is string s && s.Length == 0)
                ? Visibility.Collapsed
                : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}

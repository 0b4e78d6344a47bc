using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Keyboard accelerators ("key tips") for the Flow ribbon. Attach once as
/// FlowRibbonKeyTips.IsEnabled="True" to the ribbon; tips that are not
/// declared through KeyTip are assigned here.
///
/// - Releasing Alt (alone) shows the tier-1 tips: the tabs.
/// - A tab tip selects that tab and shows its tier-2 tips.
/// - A tip on a control invokes it: toggles the Toggle's IsChecked, raises the
///   Button's Click and runs its Command, or moves Focus.
/// - Escape goes back from tier 2 to tier 1, or closes tier 1; another Alt
///   release or any other non-letter key closes the tips.
/// </summary>
public static class FlowRibbonKeyTips
{
    public static readonly DependencyProperty KeyTipProperty =
        DependencyProperty.RegisterAttached("KeyTip", typeof(string),
            typeof(FlowRibbonKeyTips), new PropertyMetadata(null));

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool),
            typeof(FlowRibbonKeyTips),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static void SetKeyTip(DependencyObject d, string? value) => d.SetValue(KeyTipProperty, value);
    public static string? GetKeyTip(DependencyObject d) => (string?)d.GetValue(KeyTipProperty);

    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

    /// <summary>Tips currently showing on the ribbon (for tests).</summary>
    internal static IReadOnlyList<string> VisibleTips(FlowRibbon ribbon)
        => Sessions.TryGetValue(ribbon, out var s)
            ? s.Shown.Select(a => a.Tip).ToList()
            : [];

    /// <summary>
    /// Keys are held weakly, so a ribbon that is dropped without ever turning IsEnabled off takes
    /// its session with it.
    /// </summary>
    private static readonly ConditionalWeakTable<FlowRibbon, Session> Sessions = new();

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FlowRibbon ribbon) return;

        if (e.NewValue is true)
        {
            var session = new Session { Ribbon = ribbon };
            // Setting IsEnabled true again replaces any earlier session for this ribbon with a
            // fresh one.
            Sessions.AddOrUpdate(ribbon, session);
            ribbon.Loaded += OnRibbonLoaded;
            ribbon.Unloaded += OnRibbonUnloaded;
            // Loaded does not fire again for a ribbon that is already loaded, so attach here as
            // well.
            if (ribbon.IsLoaded) Attach(session);
        }
        else if (Sessions.TryGetValue(ribbon, out var s) && Sessions.Remove(ribbon))
        {
            Detach(s);
            ribbon.Loaded -= OnRibbonLoaded;
            ribbon.Unloaded -= OnRibbonUnloaded;
        }
    }

    private static void OnRibbonLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FlowRibbon ribbon && Sessions.TryGetValue(ribbon, out var s)) Attach(s);
    }

    private static void OnRibbonUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FlowRibbon ribbon && Sessions.TryGetValue(ribbon, out var s)) Detach(s);
    }

    private static void Attach(Session s)
    {
        var window = Window.GetWindow(s.Ribbon);
        // Loaded can fire many times; an unchanged window must not be hooked twice.
        if (window == null || ReferenceEquals(window, s.Window)) return;
        // The ribbon may have moved to another window, so unhook the old one before hooking the
        // new one.
        Detach(s);
        s.Window = window;
        window.PreviewKeyDown += OnWindowKeyDown;
        window.PreviewKeyUp += OnWindowKeyUp;
        window.Deactivated += OnWindowDeactivated;
    }

    private static void Detach(Session s)
    {
        // Tips are removed even when no window was ever hooked.
        Hide(s);
        if (s.Window == null) return;
        s.Window.PreviewKeyDown -= OnWindowKeyDown;
        s.Window.PreviewKeyUp -= OnWindowKeyUp;
        s.Window.Deactivated -= OnWindowDeactivated;
        s.Window = null;
    }

    private static void OnWindowDeactivated(object sender, EventArgs e)
    {
        // Tips left open would otherwise still be showing when the window is activated again.
        foreach (var (_, session) in Sessions)
            if (ReferenceEquals(session.Window, sender)) Hide(session);
    }

    /// <summary>
    /// The first session whose window matches wins; null when the window belongs to no enabled
    /// ribbon.
    /// </summary>
    private static Session? SessionOf(object window)
        => Sessions.Select(kv => kv.Value).FirstOrDefault(s => ReferenceEquals(s.Window, window));

    /// <summary>
    /// Alt arrives as WPF Key.System; treat it as the real key.
    /// </summary>
    internal static Key Effective(Key key, Key systemKey)
        => key == Key.System ? systemKey : key;

    private static void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        var session = SessionOf(sender);
        if (session is null) return;

        var key = Effective(e.Key, e.SystemKey);

        // F10 (alone or with Alt) opens the selected tab's header menu, where
        // the tab has one; the tips close first.
        if (key == Key.F10 && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Alt)
        {
            // Without a selected tab that has a header menu, F10 falls through and is treated like
            // any other key below.
            if (session.Ribbon.SelectedItem is FlowRibbonTab tab && tab.HeaderMenu != null)
            {
                Hide(session);
                tab.OpenHeaderMenu();
                e.Handled = true;
                return;
            }
        }

        if (key is Key.LeftAlt or Key.RightAlt)
        {
            // Not handled, so the window still sees the Alt press.
            session.AltDownSeen = true;
            return;
        }

        // Any other key (including the Alt+<letter> that triggered us) means the
        // Alt was an accelerator prefix, not a reservation.
        session.AltDownSeen = false;
        // With no tips showing, keys pass through untouched.
        if (session.Shown.Count == 0) return;

        if (key == Key.Escape)
        {
            if (session.Scope == null)
            {
                Hide(session); 
            }
            else
            {
                session.Scope = null; // back to tier 1, same ribbon
                ShowCurrent(session);
            }
            e.Handled = true;
            return;
        }

        var typed = KeyToLetter(key);
        // A non-letter key closes the tips but is not handled, so it still does its own job.
        if (typed == null)
        {
            Hide(session);
            return;
        }

        // A letter that matches no tip is ignored and the tips stay open.
        var hit = session.Shown.FirstOrDefault(a => string.Equals(a.Tip, typed, StringComparison.OrdinalIgnoreCase));
        // Only a matching letter is swallowed; this keeps the tips open and lets the letter pass
        // on.
        if (hit == null) return;
        e.Handled = true;
        Invoke(session, hit.Target);
    }

    private static void OnWindowKeyUp(object sender, KeyEventArgs e)
    {
        var session = SessionOf(sender);
        if (session is null) return;

        // Tips open when an Alt that came down alone is released, so Alt used
        // as a modifier never shows them; releasing it again closes them.
        var key = Effective(e.Key, e.SystemKey);
        if (key is not (Key.LeftAlt or Key.RightAlt)) return;
        // An Alt that was followed by another key while held is a modifier, not a tip request.
        if (!session.AltDownSeen) return;
        session.AltDownSeen = false;

        // A second Alt released alone closes the tips instead of reopening them.
        if (session.Shown.Count > 0)
        {
            Hide(session);
            return;
        }

        // A fresh Alt always starts at the tab tips, whatever tab was scoped before.
        session.Scope = null;
        ShowCurrent(session);
        e.Handled = true;
    }

    private static void Invoke(Session s, UIElement target)
    {
        if (target is FlowRibbonTab tab)
        {
            s.Ribbon.SelectedItem = tab;
            s.Ribbon.IsCollapsed = false; // tips on a hidden strip are unreachable
            s.Scope = tab;
            ShowCurrent(s); 
            return;
        }

        // Toggles flip IsChecked before their Click. The tips are dismissed
        // first in every case, since the Click may open a window.
        if (target is ToggleButton toggle)
        {
            Hide(s);
            // An indeterminate (null) state counts as unchecked, so it becomes checked.
            toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
            toggle.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, toggle));
            ExecuteCommand(toggle);
            return;
        }
        if (target is ButtonBase button)
        {
            Hide(s);
            button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, button));
            ExecuteCommand(button);
            return;
        }

        Hide(s);
        target.Focus(); // TabItem, etc.
    }

    private static void ExecuteCommand(ButtonBase b)
    {
        var command = b.Command;
        if (command is RoutedCommand routed)
        {
            var commandTarget = b.CommandTarget ?? b;
            if (routed.CanExecute(b.CommandParameter, commandTarget))
                routed.Execute(b.CommandParameter, commandTarget);
        }
        else if (command != null && command.CanExecute(b.CommandParameter))
        {
            command.Execute(b.CommandParameter);
        }
    }

    private static void ShowCurrent(Session s)
    {
        Hide(s);
        // Selecting or expanding a tab just before this must be laid out first, or its content has
        // no visual children and no sizes yet.
        s.Ribbon.UpdateLayout();

        var targets = s.Scope == null ? TabTargets(s.Ribbon) : ContentTargets(s.Scope);

        // Tips are drawn as adorners over their targets rather than added to the visual tree.
        foreach (var (target, tip) in AssignTips(targets))
        {
            var layer = AdornerLayer.GetAdornerLayer(target);
            // A target with no adorner layer above it gets no tip, and the letter assigned to it
            // goes unused.
            if (layer is null) continue;
            var adorner = new KeyTipAdorner(target, tip);
            layer.Add(adorner);
            s.Shown.Add(adorner);
        }
    }

    private static void Hide(Session s)
    {
        foreach (var a in s.Shown)
            AdornerLayer.GetAdornerLayer(a.AdornedElement)?.Remove(a);
        s.Shown.Clear();
    }

    /// <summary>The visible, enabled tabs of the ribbon.</summary>
    private static List<UIElement> TabTargets(FlowRibbon ribbon)
        => ribbon.Items.OfType<TabItem>()
            .Where(t => t != null && t.Visibility == Visibility.Visible && t.IsEnabled)
            .Cast<UIElement>()
            .ToList();

    /// <summary>
    /// The visible, enabled buttons of the application's own controls inside
    /// the tab's content, in visual tree order.
    /// </summary>
    private static List<UIElement> ContentTargets(FlowRibbonTab tab)
    {
        void Collect(DependencyObject node, List<UIElement> into)
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                // Only types whose namespace starts with DorraTra.UI count, so buttons from other
                // libraries inside the tab get no tip.
                if (child is ButtonBase button && button.IsEnabled && button.Visibility == Visibility.Visible
                    && (button.GetType().Namespace?.StartsWith("DorraTra.UI", StringComparison.Ordinal) ?? false))
                {
                    into.Add(button);
                }
                // The walk continues below every child, including matched and disabled buttons, so
                // nested buttons are also collected.
                Collect(child, into);
            }
        }

        var result = new List<UIElement>();
        if (tab.Content is DependencyObject content)
            Collect(content, result);
        return result;
    }

    /// <summary>
    /// Draws the key tip as a non-hit-testable adorner centred on the bottom
    /// edge of its element.
    /// </summary>
    private sealed class KeyTipAdorner : Adorner
    {
        private readonly FormattedText _text;
        public string Tip { get; }
        public UIElement Target { get; }

        public KeyTipAdorner(UIElement adorned, string tip) : base(adorned)
        {
            Tip = tip;
            Target = adorned;
            IsHitTestVisible = false;

            // Passing the element's pixels-per-dip keeps the text sized correctly under display
            // scaling.
            double dpi = VisualTreeHelper.GetDpi(adorned).PixelsPerDip;
            _text = new FormattedText(
                tip,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                11,
                Brushes.White,
                dpi);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = _text.Width + 8, h = _text.Height + 2;
            // Centred horizontally; when the tip is wider than the element, left goes negative and
            // the bar overhangs both sides equally.
            double left = (AdornedElement.RenderSize.Width - w) / 2;
            // The bar straddles the bottom edge: for a 40-high element and an 18-high bar, top is
            // 31 and the bar spans 31 to 49.
            double top = AdornedElement.RenderSize.Height - h / 2;

            var bar = new Rect(left, top, w, h);
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                new Pen(Brushes.White, 1), bar, 3, 3);
            dc.DrawText(_text, new Point(left + 4, top + 1));
        }
    }

    /// <summary>
    /// Declared KeyTips win (first declaration of a tip only); every other
    /// target gets the next free character of 1-9 then A-Z. The result keeps
    /// the targets' order.
    /// </summary>
    internal static List<(UIElement Target, string Tip)> AssignTips(IReadOnlyList<UIElement> targets)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(UIElement, string)>();
        var pending = new List<UIElement>();
        var order = new Dictionary<UIElement, int>();
        // A target listed twice keeps the index of its last occurrence.
        for (int i = 0; i < targets.Count; i++) order[targets[i]] = i;

        foreach (var el in targets)
        {
            var tip = GetKeyTip(el);
            // The set ignores case, so a later "a" loses to an earlier "A" and that target falls
            // back to an automatic tip.
            if (!string.IsNullOrWhiteSpace(tip) && used.Add(tip))
                result.Add((el, tip.ToUpperInvariant()));
            else
                pending.Add(el);
        }

        const string digits = "123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        int d = 0;
        foreach (var el in pending)
        {
            while (d < digits.Length && !used.Add(digits[d].ToString())) d++;
            // Once all 35 characters are taken, the remaining targets get no tip at all.
            if (d >= digits.Length) break;
            result.Add((el, digits[d].ToString()));
        }

        // Declared and automatic tips were collected separately; sorting by original index puts
        // them back in target order.
        return result.Select(x => (x.Item1, x.Item2))
                .OrderBy(x => order[x.Item1]).ToList();
    }

    private static string? KeyToLetter(Key key) => key switch
    {
        >= Key.A and <= Key.Z => key.ToString(),
        >= Key.D1 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(CultureInfo.InvariantCulture),
        >= Key.NumPad1 and <= Key.NumPad9 => ((int)key - (int)Key.NumPad0).ToString(CultureInfo.InvariantCulture),
        _ => null
    };

    /// <summary>Everything the key tips need to know about one ribbon.</summary>
    private sealed class Session
    {
        public required FlowRibbon Ribbon { get; init; }
        public Window? Window { get; set; }
        public readonly List<KeyTipAdorner> Shown = [];

        /// <summary>The tab whose content tips are showing; null = the tab tips.</summary>
        public FlowRibbonTab? Scope { get; set; }

        /// <summary>Set when an Alt comes down alone, cleared on its release or any other key.</summary>
        public bool AltDownSeen { get; set; }
    }
}

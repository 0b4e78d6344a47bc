using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DorraTra.Platform.I18n;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// Account button for a title bar or toolbar. LOGGED OUT = a sign-in button (click -> sign-in), or the
    /// offline pass with a menu offering sign-in when one is held; LOGGED IN = the account name, and clicking
    /// it offers account info and sign out. Without an initialized account bridge it shows the sign-in state.
    /// </summary>
    public class FlowAccountButton : Button
    {
        /// <summary>
        /// Refresh runs at construction so the button has content before it is loaded, even if the
        /// bridge never raises an event.
        /// </summary>
        public FlowAccountButton()
        {
            Click += OnClickHandler;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            Refresh();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first keeps repeated Loaded events, as when the button is re-parented,
            // from adding duplicate handlers.
            FlowAccountBridge.StateChanged -= Refresh;
            FlowAccountBridge.StateChanged += Refresh;
            Refresh();
        }

        /// <summary>
        /// Detaching on unload stops the static event from keeping an unloaded button alive.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) => FlowAccountBridge.StateChanged -= Refresh;

        private static string L(string key) => LocalizedStrings.Instance[key];

        private void Refresh()
        {
            // If the bridge was never initialized nothing is wired and IsLoggedIn is null -> treated as logged out.
            bool loggedIn = FlowAccountBridge.IsLoggedIn?.Invoke() ?? false;
            // A signed-in account wins over any offline pass.
            if (loggedIn)
            {
                var name = FlowAccountBridge.Username?.Invoke();
                // A blank username shows the generic account label instead of an empty button.
                Content = new FlowIconText { Icon = FlowIcons.User, Text = string.IsNullOrWhiteSpace(name) ? L("Acct_Account") : name };
                ToolTip = string.IsNullOrWhiteSpace(name) ? L("Acct_SignedInTip") : CachedFormat.Format(L("Acct_UserTipFormat"), name);
                return;
            }

            // A held offline pass is shown instead of the sign-in prompt.
            var pass = FlowOfflineMode.Current;
            if (pass != null)
            {
                Content = L("Acct_OfflinePass");
                ToolTip = OfflineTip(pass);
                return;
            }

            Content = L("Acct_SignIn");
            ToolTip = L("Acct_SignIn");
        }

        /// <summary>Tooltip text for the offline-pass state: its expiry date (or unlimited) and the server-off note.</summary>
        internal static string OfflineTip(FlowOfflineMode.Info pass)
        {
            // The expiry is shown as a local calendar date in invariant yyyy-MM-dd form, whatever
            // the UI culture. No expiry means an unlimited pass.
            var until = pass.ExpiresAtUtc.HasValue
                ? CachedFormat.Format(L("Acct_OfflinePassUntilFormat"), pass.ExpiresAtUtc!.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                : L("Acct_OfflinePassUnlimited");
            return L("Acct_OfflinePass") + " · " + until + " — " + L("Acct_OfflinePassServerOff");
        }

        /// <summary>
        /// Re-reads the sign-in state on every click rather than trusting the displayed content,
        /// which may be stale.
        /// </summary>
        private async void OnClickHandler(object sender, RoutedEventArgs e)
        {
            bool loggedIn = FlowAccountBridge.IsLoggedIn?.Invoke() ?? false;

            // An offline pass opens a menu, with the pass info shown but disabled, instead of
            // starting sign-in directly.
            if (!loggedIn && FlowOfflineMode.Current is { } pass)
            {
                var menu = new ContextMenu();
                menu.Items.Add(new MenuItem { Header = OfflineTip(pass), IsEnabled = false });
                menu.Items.Add(new Separator());
                var signIn = new MenuItem { Header = L("Acct_SignIn") };
                signIn.Click += async (_, _) => { await FlowAccountBridge.SignInAsync(); Refresh(); };
                menu.Items.Add(signIn);
                menu.PlacementTarget = this;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
                return;
            }

            if (!loggedIn)
            {
                // Refresh runs after the await so the button shows the result of the sign-in
                // attempt.
                await FlowAccountBridge.SignInAsync();
                Refresh();
                return;
            }

            var menu2 = new ContextMenu();
            var uname = FlowAccountBridge.Username?.Invoke();
            menu2.Items.Add(new MenuItem { Header = string.IsNullOrWhiteSpace(uname) ? L("Acct_Account") : uname, IsEnabled = false });
            menu2.Items.Add(new Separator());
            var info = new MenuItem { Header = L("Acct_Info") + "…" };
            // The info dialog is owned by the window hosting the button, which may be null when
            // detached.
            info.Click += (_, _) => FlowAccountBridge.ShowAccountInfo(Window.GetWindow(this));
            menu2.Items.Add(info);
            var signOut = new MenuItem { Header = L("Acct_SignOut") };
            signOut.Click += async (_, _) => { await FlowAccountBridge.SignOutAsync(); Refresh(); };
            menu2.Items.Add(signOut);
            menu2.PlacementTarget = this;
            menu2.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu2.IsOpen = true;
        }
    }
}

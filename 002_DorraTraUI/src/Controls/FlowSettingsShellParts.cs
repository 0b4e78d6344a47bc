/*
 * Builds the startup settings dialog options from an app settings store, and wires the dialog's
 * writes back into that same store. StartupOptions reads the stored settings once, takes default
 * values from a fresh T, and copies both into the options along with flags that choose which
 * toggles are visible. Its Persist callback routes each toggle through ApplyStartupKey inside
 * store.Update, then notifies the caller.
 */
using DorraTra.Platform.Settings;
using DorraTra.UI.Dialogs;

namespace DorraTra.UI.Controls
{
    /// <summary>Helpers that build <see cref="FlowStartupSettingsOptions"/> from the app's common settings.</summary>
    public static class FlowSettingsShellParts
    {
        /// <summary>
        /// Each show flag is passed straight through to its matching Show property;
        /// AlwaysRunAsAdmin is the only one hidden unless the caller asks for it.
        /// </summary>
        public static FlowStartupSettingsOptions? StartupOptions<T>(
            AppSettingsStore<T> store,
            string? appId,
            bool showAutoStart = true,
            bool showAutoStartAsAdmin = true,
            bool showAutoStartHidden = true,
            bool showAlwaysRunAsAdmin = false,
            bool showAlwaysStartHidden = true,
            bool showMinimizeToTray = true,
            Action<FlowStartupSettingsKey, bool>? afterPersist = null)
            where T : class, IFlowAppCommonSettings, new()
        {
            ArgumentNullException.ThrowIfNull(store);
            // The store is read only once, so the option values are a snapshot taken at call time.
            T current = store.Load();
            // A newly constructed T supplies the default values, which is why T needs a
            // parameterless constructor.
            T defaults = new();

            return new FlowStartupSettingsOptions
            {
                Defaults = new FlowStartupSettingsValues(
                    defaults.AutoStartEnabled,
                    defaults.AutoStartAsAdmin,
                    defaults.AutoStartHidden,
                    defaults.AlwaysRunAsAdmin,
                    defaults.AlwaysStartHidden,
                    defaults.MinimizeToTray),
                ShowAutoStart = showAutoStart,
                ShowAutoStartAsAdmin = showAutoStartAsAdmin,
                ShowAutoStartHidden = showAutoStartHidden,
                ShowAlwaysRunAsAdmin = showAlwaysRunAsAdmin,
                ShowAlwaysStartHidden = showAlwaysStartHidden,
                ShowMinimizeToTray = showMinimizeToTray,
                AutoStart = current.AutoStartEnabled,
                AutoStartAsAdmin = current.AutoStartAsAdmin,
                AutoStartHidden = current.AutoStartHidden,
                AlwaysRunAsAdmin = current.AlwaysRunAsAdmin,
                AlwaysStartHidden = current.AlwaysStartHidden,
                MinimizeToTray = current.MinimizeToTray,
                AppId = appId,
                Persist = (key, value) =>
                {
                    // Each toggle changes only the one field that matches key, inside
                    // store.Update; the snapshot held in current is neither changed nor saved.
                    store.Update(c => ApplyStartupKey(c, key, value));
                    // afterPersist runs only after Update returns, so it is skipped if Update
                    // throws.
                    afterPersist?.Invoke(key, value);
                },
            };
        }

        /// <summary>
        /// Sets the single property that matches key, e.g. AutoStartHidden with true sets
        /// c.AutoStartHidden to true.
        /// </summary>
        public static void ApplyStartupKey(IFlowAppCommonSettings c, FlowStartupSettingsKey key, bool value)
        {
            ArgumentNullException.ThrowIfNull(c);
            // A key with no matching case leaves c unchanged and raises no exception.
            switch (key)
            {
                case FlowStartupSettingsKey.AutoStart:
                    c.AutoStartEnabled = value;
                    break;
                case FlowStartupSettingsKey.AutoStartAsAdmin:
                    c.AutoStartAsAdmin = value;
                    break;
                case FlowStartupSettingsKey.AutoStartHidden:
                    c.AutoStartHidden = value;
                    break;
                case FlowStartupSettingsKey.AlwaysRunAsAdmin:
                    c.AlwaysRunAsAdmin = value;
                    break;
                case FlowStartupSettingsKey.AlwaysStartHidden:
                    c.AlwaysStartHidden = value;
                    break;
                case FlowStartupSettingsKey.MinimizeToTray:
                    c.MinimizeToTray = value;
                    break;
            }
        }
    }
}

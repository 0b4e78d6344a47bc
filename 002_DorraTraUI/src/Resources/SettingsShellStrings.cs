/*
 * Exposes the settings shell's localized text as static string properties, each resolved by key
 * through one ResourceManager built lazily over this assembly's
 * "DorraTra.UI.Resources.SettingsShellStrings" resources. The first read of any property creates
 * that manager and registers it with LocalizedStrings, so registration follows from use rather
 * than from a separate setup call. Lookups use the Culture property and return the key name when
 * no entry exists, while F fills parameterised templates using the thread's current culture.
 */
using DorraTra.Platform.I18n;

namespace DorraTra.UI.Resources
{
    /// <summary>
    /// Strongly-typed locale accessor for the settings shell strings
    /// (general / shortcuts / reset / about and the header action bar).
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    public static class SettingsShellStrings
    {
        /// <summary>
        /// Null until the ResourceManager getter first runs; afterwards it holds the cached manager
        /// that every lookup goes through.
        /// </summary>
        private static System.Resources.ResourceManager _rm;
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Once the manager exists, later reads return it directly, so the construction and
                // registration below run on the first access only.
                if (_rm != null) return _rm;
                _rm = new System.Resources.ResourceManager(
                    "DorraTra.UI.Resources.SettingsShellStrings",
                    typeof(SettingsShellStrings).Assembly);
                // The manager is registered before it is returned, so LocalizedStrings already
                // knows it by the time the very first string lookup uses it.
                LocalizedStrings.RegisterLibraryResourceManager(_rm);
                return _rm;
            }
        }

        /// <summary>
        /// Left null, ResourceManager.GetString uses the thread's current UI culture; setting it
        /// makes every lookup in this class use that one culture instead.
        /// </summary>
        public static System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>Resolves <paramref name="key"/> for the active culture;
        /// falls back to the key itself when missing.</summary>
        private static string G(string key)
            => ResourceManager.GetString(key, Culture) ?? key;

        /// <summary>Formats a (possibly parameterised) localized string.</summary>
        public static string F(string format, params object[] args)
            => string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);

        // -- Settings shell ------------------------------------------------
        public static string SS_General => G("SS_General");
        /// <summary>
        /// Every property calls G on each read instead of caching its text, so a change to Culture
        /// takes effect on the next read.
        /// </summary>
        public static string SS_Startup => G("SS_Startup");
        public static string SS_Notifications => G("SS_Notifications");
        public static string SS_Update => G("SS_Update");
        public static string SS_Account => G("SS_Account");
        public static string SS_Shortcuts => G("SS_Shortcuts");
        public static string SS_Reset => G("SS_Reset");
        public static string SS_About => G("SS_About");

        // -- Notifications > Toast sound -----------------------------------
        public static string SS_ToastSound => G("SS_ToastSound");
        public static string SS_ToastSoundTip => G("SS_ToastSoundTip");

        // -- About tab -----------------------------------------------------
        public static string SS_CurrentVersionFormat => G("SS_CurrentVersionFormat");
        public static string SS_UpdateHint => G("SS_UpdateHint");

        // -- Shortcuts tab -------------------------------------------------
        public static string SS_ShortcutsListHeader => G("SS_ShortcutsListHeader");
        public static string SS_ShortcutsEditHeader => G("SS_ShortcutsEditHeader");

        // -- About tab / common --------------------------------------------
        public static string SS_AboutCopyVersion => G("SS_AboutCopyVersion");
        public static string SS_Copied => G("SS_Copied");

        // -- Header action bar ---------------------------------------------
        public static string SS_Save => G("SS_Save");
        public static string SS_SaveTip => G("SS_SaveTip");
        public static string SS_Cancel => G("SS_Cancel");
        public static string SS_CancelTip => G("SS_CancelTip");
        public static string SS_Close => G("SS_Close");
        public static string SS_Defaults => G("SS_Defaults");
        public static string SS_DefaultsTip => G("SS_DefaultsTip");
        public static string SS_DefaultsFilled => G("SS_DefaultsFilled");
        public static string SS_Unsaved => G("SS_Unsaved");
        public static string SS_Saved => G("SS_Saved");
        public static string SS_NoChanges => G("SS_NoChanges");
        /// <summary>
        /// Keys ending in Format are templates meant to be passed to F. If such a key is missing, G
        /// returns the key itself, e.g. "SS_SaveBlockedFormat", which has no placeholders, so F
        /// returns it unchanged and its arguments are dropped.
        /// </summary>
        public static string SS_SaveBlockedFormat => G("SS_SaveBlockedFormat");
        public static string SS_SaveFailedFormat => G("SS_SaveFailedFormat");
        public static string SS_CloseUnsavedTitle => G("SS_CloseUnsavedTitle");
        public static string SS_CloseUnsavedMessage => G("SS_CloseUnsavedMessage");
        public static string SS_DontSave => G("SS_DontSave");
        public static string SS_ReconnectNote => G("SS_ReconnectNote");
        public static string SS_InvalidValue => G("SS_InvalidValue");
        public static string SS_DefaultsConfirm => G("SS_DefaultsConfirm");

        // -- Shortcuts tab grouping ----------------------------------------
        public static string SS_ShortcutsCommon => G("SS_ShortcutsCommon");
        public static string SS_ShortcutOpenSettings => G("SS_ShortcutOpenSettings");
        public static string SS_ShortcutAskAi => G("SS_ShortcutAskAi");
        public static string SS_ShortcutHelp => G("SS_ShortcutHelp");

        // -- Account / update hints ----------------------------------------
        public static string SS_TimedConfirmElsewhere => G("SS_TimedConfirmElsewhere");
        /// <summary>
        /// As with every key here, a missing entry surfaces as the literal text
        /// "SS_UpdateManagedHint" in the UI rather than as an exception.
        /// </summary>
        public static string SS_UpdateManagedHint => G("SS_UpdateManagedHint");
    }
}

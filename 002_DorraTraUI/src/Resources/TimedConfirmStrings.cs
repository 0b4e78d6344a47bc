/*
 * Exposes localized text for timed confirmations as read-only properties, each looking up one
 * fixed "TC_" key. A ResourceManager is created lazily, cached in a static field and registered
 * with LocalizedStrings at creation. G reads a key from it using the settable Culture and falls
 * back to the key name. F fills in a template with the current culture, independently of Culture.
 */
using System.Globalization;
using System.Resources;

namespace DorraTra.UI.Resources
{
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public static class TimedConfirmStrings
    {
        private static ResourceManager? _rm;
        public static ResourceManager ResourceManager
        {
            get
            {
                // After the first access the cached manager is returned as is, so registration is
                // not repeated on later reads.
                if (_rm != null) { return _rm; }
                _rm = new ResourceManager(
                    "DorraTra.UI.Resources.TimedConfirmStrings", typeof(TimedConfirmStrings).Assembly);
                // Registration happens before the manager is returned, so the first caller already
                // receives a registered instance.
                DorraTra.Platform.I18n.LocalizedStrings.RegisterLibraryResourceManager(_rm);
                return _rm;
            }
        }
        /// <summary>
        /// When left null, ResourceManager.GetString resolves against the thread's
        /// CurrentUICulture.
        /// </summary>
        public static CultureInfo? Culture { get; set; }
        private static string G(string key)
        {
            // A missing resource yields the key itself; for example, if "TC_Paused" is absent,
            // Paused returns "TC_Paused".
            return ResourceManager.GetString(key, Culture) ?? key;
        }

        public static string F(string format, params object?[] args)
        {
            // Formatting uses CurrentCulture, not the Culture property. A placeholder index beyond
            // the supplied args makes string.Format throw FormatException.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }

        /// <summary>
        /// Every read calls G again with nothing cached here, so a change to Culture shows up on
        /// the next access.
        /// </summary>
        public static string ButtonFormat { get { return G("TC_ButtonFormat"); } }
        public static string HintFormat { get { return G("TC_HintFormat"); } }
        public static string HintPause { get { return G("TC_HintPause"); } }
        public static string Paused { get { return G("TC_Paused"); } }

        public static string SectionTitle { get { return G("TC_Section_Title"); } }
        public static string SectionDesc { get { return G("TC_Section_Desc"); } }
        public static string Profile { get { return G("TC_Profile"); } }
        public static string ProfileAttended { get { return G("TC_Profile_Attended"); } }
        public static string ProfileUnattended { get { return G("TC_Profile_Unattended"); } }
        public static string ProfileNowFormat { get { return G("TC_Profile_NowFormat"); } }
        public static string Seconds { get { return G("TC_Seconds"); } }
        public static string Choice { get { return G("TC_Choice"); } }
        public static string Off { get { return G("TC_Off"); } }
        public static string SecondsFormat { get { return G("TC_SecondsFormat"); } }
        public static string MinutesFormat { get { return G("TC_MinutesFormat"); } }
        public static string Inherit { get { return G("TC_Inherit"); } }
        public static string ChooseYes { get { return G("TC_Yes"); } }
        public static string ChooseNo { get { return G("TC_No"); } }
        public static string Pause { get { return G("TC_Pause"); } }
        public static string Kinds { get { return G("TC_Kinds"); } }
        public static string KindGeneral { get { return G("TC_Kind_General"); } }
        public static string KindElevation { get { return G("TC_Kind_Elevation"); } }
        public static string KindInstall { get { return G("TC_Kind_Install"); } }
        public static string KindRestartShutdown { get { return G("TC_Kind_RestartShutdown"); } }
        public static string KindUpdate { get { return G("TC_Kind_Update"); } }
        public static string KindDelete { get { return G("TC_Kind_Delete"); } }
        public static string RiskyWarning { get { return G("TC_RiskyWarning"); } }
        public static string UacNote { get { return G("TC_UacNote"); } }
        public static string SaveFailed { get { return G("TC_SaveFailed"); } }
        public static string ResetDefaults { get { return G("TC_ResetDefaults"); } }
        public static string RemoteEmpty { get { return G("TC_RemoteEmpty"); } }
        public static string RemoteBadFormat { get { return G("TC_RemoteBadFormat"); } }
        public static string RemoteSaved { get { return G("TC_RemoteSaved"); } }
    }
}

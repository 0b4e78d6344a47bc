#pragma warning disable 1591

namespace DorraTra.UI.Resources {
    /// <summary>
    ///   XAML 내 사용자 대면 문자열 리소스.
    /// </summary>
    public static partial class Strings {
        
        public static string LineLevelDiffBetweenOldTextNewText {
            get {
                return ResourceManager.GetString("LineLevelDiffBetweenOldTextNewText", Culture) ?? "LineLevelDiffBetweenOldTextNewText";
            }
        }
        
        public static string LoadSampleImage1 {
            get {
                return ResourceManager.GetString("LoadSampleImage1", Culture) ?? "LoadSampleImage1";
            }
        }
        
        public static string LoadSampleImage2 {
            get {
                return ResourceManager.GetString("LoadSampleImage2", Culture) ?? "LoadSampleImage2";
            }
        }
        
        public static string LocalRadiusOverrideScopedToControls {
            get {
                return ResourceManager.GetString("LocalRadiusOverrideScopedToControls", Culture) ?? "LocalRadiusOverrideScopedToControls";
            }
        }
        
        public static string LogExport_Empty {
            get {
                return ResourceManager.GetString("LogExport_Empty", Culture) ?? "LogExport_Empty";
            }
        }
        
        public static string LogExport_Failed {
            get {
                return ResourceManager.GetString("LogExport_Failed", Culture) ?? "LogExport_Failed";
            }
        }
        
        public static string LogExport_Saved {
            get {
                return ResourceManager.GetString("LogExport_Saved", Culture) ?? "LogExport_Saved";
            }
        }
        
        public static string Login_AutoLogin {
            get {
                return ResourceManager.GetString("Login_AutoLogin", Culture) ?? "Login_AutoLogin";
            }
        }
        
        public static string Login_Cancel {
            get {
                return ResourceManager.GetString("Login_Cancel", Culture) ?? "Login_Cancel";
            }
        }
        
        public static string Login_CapsLock {
            get {
                return ResourceManager.GetString("Login_CapsLock", Culture) ?? "Login_CapsLock";
            }
        }
        
        public static string Login_EscExitHint {
            get {
                return ResourceManager.GetString("Login_EscExitHint", Culture) ?? "Login_EscExitHint";
            }
        }
        
        public static string Login_Exit {
            get {
                return ResourceManager.GetString("Login_Exit", Culture) ?? "Login_Exit";
            }
        }
        
        public static string Login_GenericFail {
            get {
                return ResourceManager.GetString("Login_GenericFail", Culture) ?? "Login_GenericFail";
            }
        }
        
        public static string Login_Intro {
            get {
                return ResourceManager.GetString("Login_Intro", Culture) ?? "Login_Intro";
            }
        }
        
        public static string Login_MissingInput {
            get {
                return ResourceManager.GetString("Login_MissingInput", Culture) ?? "Login_MissingInput";
            }
        }
        
        public static string Login_PassLabel {
            get {
                return ResourceManager.GetString("Login_PassLabel", Culture) ?? "Login_PassLabel";
            }
        }
        
        public static string Login_Register {
            get {
                return ResourceManager.GetString("Login_Register", Culture) ?? "Login_Register";
            }
        }
        
        public static string Login_RememberPass {
            get {
                return ResourceManager.GetString("Login_RememberPass", Culture) ?? "Login_RememberPass";
            }
        }
        
        public static string Login_RememberPassHint {
            get {
                return ResourceManager.GetString("Login_RememberPassHint", Culture) ?? "Login_RememberPassHint";
            }
        }
        
        public static string Login_RememberPassShort {
            get {
                return ResourceManager.GetString("Login_RememberPassShort", Culture) ?? "Login_RememberPassShort";
            }
        }
        
        public static string Login_RememberUser {
            get {
                return ResourceManager.GetString("Login_RememberUser", Culture) ?? "Login_RememberUser";
            }
        }
        
        public static string Login_Role {
            get {
                return ResourceManager.GetString("Login_Role", Culture) ?? "Login_Role";
            }
        }
        
        public static string Login_Submit {
            get {
                return ResourceManager.GetString("Login_Submit", Culture) ?? "Login_Submit";
            }
        }
        
        public static string Login_Submitting {
            get {
                return ResourceManager.GetString("Login_Submitting", Culture) ?? "Login_Submitting";
            }
        }
        
        public static string Login_Timeout {
            get {
                return ResourceManager.GetString("Login_Timeout", Culture) ?? "Login_Timeout";
            }
        }
        
        public static string Login_Title {
            get {
                return ResourceManager.GetString("Login_Title", Culture) ?? "Login_Title";
            }
        }
        
        public static string Login_UserLabel {
            get {
                return ResourceManager.GetString("Login_UserLabel", Culture) ?? "Login_UserLabel";
            }
        }
        
        public static string LogPanel_AllCategory {
            get {
                return ResourceManager.GetString("LogPanel_AllCategory", Culture) ?? "LogPanel_AllCategory";
            }
        }
        
        public static string LogPanel_Clear {
            get {
                return ResourceManager.GetString("LogPanel_Clear", Culture) ?? "LogPanel_Clear";
            }
        }
        
        public static string LogPanel_CopyAllVisible {
            get {
                return ResourceManager.GetString("LogPanel_CopyAllVisible", Culture) ?? "LogPanel_CopyAllVisible";
            }
        }
        
        public static string LogPanel_CopyMessage {
            get {
                return ResourceManager.GetString("LogPanel_CopyMessage", Culture) ?? "LogPanel_CopyMessage";
            }
        }
        
        public static string LogPanel_Export {
            get {
                return ResourceManager.GetString("LogPanel_Export", Culture) ?? "LogPanel_Export";
            }
        }
        
        public static string LogPanel_ExportMenu {
            get {
                return ResourceManager.GetString("LogPanel_ExportMenu", Culture) ?? "LogPanel_ExportMenu";
            }
        }
        
        public static string LogPanel_FollowOff {
            get {
                return ResourceManager.GetString("LogPanel_FollowOff", Culture) ?? "LogPanel_FollowOff";
            }
        }
        
        public static string LogPanel_FollowOn {
            get {
                return ResourceManager.GetString("LogPanel_FollowOn", Culture) ?? "LogPanel_FollowOn";
            }
        }
        
        public static string LogPanel_JumpLatest {
            get {
                return ResourceManager.GetString("LogPanel_JumpLatest", Culture) ?? "LogPanel_JumpLatest";
            }
        }
        
        public static string LogPanel_JumpLatestTip {
            get {
                return ResourceManager.GetString("LogPanel_JumpLatestTip", Culture) ?? "LogPanel_JumpLatestTip";
            }
        }
        
        public static string LogPanel_MinLevel {
            get {
                return ResourceManager.GetString("LogPanel_MinLevel", Culture) ?? "LogPanel_MinLevel";
            }
        }
        
        public static string LogPanel_NothingSelected {
            get {
                return ResourceManager.GetString("LogPanel_NothingSelected", Culture) ?? "LogPanel_NothingSelected";
            }
        }
        
        public static string LogPanel_OpenFile {
            get {
                return ResourceManager.GetString("LogPanel_OpenFile", Culture) ?? "LogPanel_OpenFile";
            }
        }
        
        public static string LogPanel_OpenFileHint {
            get {
                return ResourceManager.GetString("LogPanel_OpenFileHint", Culture) ?? "LogPanel_OpenFileHint";
            }
        }
        
        public static string LogPanel_SearchPlaceholder {
            get {
                return ResourceManager.GetString("LogPanel_SearchPlaceholder", Culture) ?? "LogPanel_SearchPlaceholder";
            }
        }
        
        public static string LogPanel_SessionFilterFailed {
            get {
                return ResourceManager.GetString("LogPanel_SessionFilterFailed", Culture) ?? "LogPanel_SessionFilterFailed";
            }
        }
        
        public static string LogPanel_ShowVerbose {
            get {
                return ResourceManager.GetString("LogPanel_ShowVerbose", Culture) ?? "LogPanel_ShowVerbose";
            }
        }
        
        public static string LogPanel_StatusLive {
            get {
                return ResourceManager.GetString("LogPanel_StatusLive", Culture) ?? "LogPanel_StatusLive";
            }
        }
        
        public static string LogPanel_Title {
            get {
                return ResourceManager.GetString("LogPanel_Title", Culture) ?? "LogPanel_Title";
            }
        }
        
        public static string LogPanelEventRowsCategoryFilter {
            get {
                return ResourceManager.GetString("LogPanelEventRowsCategoryFilter", Culture) ?? "LogPanelEventRowsCategoryFilter";
            }
        }
        
        public static string LogViewer_Copy {
            get {
                return ResourceManager.GetString("LogViewer_Copy", Culture) ?? "LogViewer_Copy";
            }
        }
        
        public static string LogViewer_Refresh {
            get {
                return ResourceManager.GetString("LogViewer_Refresh", Culture) ?? "LogViewer_Refresh";
            }
        }
        
        public static string LogViewerSingleTextBlobSearchFilter {
            get {
                return ResourceManager.GetString("LogViewerSingleTextBlobSearchFilter", Culture) ?? "LogViewerSingleTextBlobSearchFilter";
            }
        }
        
        public static string LookAtTheTitleBarAbove {
            get {
                return ResourceManager.GetString("LookAtTheTitleBarAbove", Culture) ?? "LookAtTheTitleBarAbove";
            }
        }
        
        public static string LooksLikeALabelUntilClicked {
            get {
                return ResourceManager.GetString("LooksLikeALabelUntilClicked", Culture) ?? "LooksLikeALabelUntilClicked";
            }
        }
        
        public static string LowDiskSpace {
            get {
                return ResourceManager.GetString("LowDiskSpace", Culture) ?? "LowDiskSpace";
            }
        }
        
        public static string Malaysia {
            get {
                return ResourceManager.GetString("Malaysia", Culture) ?? "Malaysia";
            }
        }
        
        public static string MangwonDong {
            get {
                return ResourceManager.GetString("MangwonDong", Culture) ?? "MangwonDong";
            }
        }
        
        public static string MapoGu {
            get {
                return ResourceManager.GetString("MapoGu", Culture) ?? "MapoGu";
            }
        }
        
        public static string MasterToggleForEveryUITransition {
            get {
                return ResourceManager.GetString("MasterToggleForEveryUITransition", Culture) ?? "MasterToggleForEveryUITransition";
            }
        }
        
        public static string MatchedPortionsAreEmphasizedInBold {
            get {
                return ResourceManager.GetString("MatchedPortionsAreEmphasizedInBold", Culture) ?? "MatchedPortionsAreEmphasizedInBold";
            }
        }
        
        public static string Maximize {
            get {
                return ResourceManager.GetString("Maximize", Culture) ?? "Maximize";
            }
        }
        
        public static string Md_ImagePrefix {
            get {
                return ResourceManager.GetString("Md_ImagePrefix", Culture) ?? "Md_ImagePrefix";
            }
        }
        
        public static string Menu {
            get {
                return ResourceManager.GetString("Menu", Culture) ?? "Menu";
            }
        }
        
        public static string Menu_About {
            get {
                return ResourceManager.GetString("Menu_About", Culture) ?? "Menu_About";
            }
        }
        
        public static string Menu_Exit {
            get {
                return ResourceManager.GetString("Menu_Exit", Culture) ?? "Menu_Exit";
            }
        }
        
        public static string Menu_File {
            get {
                return ResourceManager.GetString("Menu_File", Culture) ?? "Menu_File";
            }
        }
        
        public static string Menu_FileSearch {
            get {
                return ResourceManager.GetString("Menu_FileSearch", Culture) ?? "Menu_FileSearch";
            }
        }
        
        public static string Menu_Guide {
            get {
                return ResourceManager.GetString("Menu_Guide", Culture) ?? "Menu_Guide";
            }
        }
        
        public static string Menu_Help {
            get {
                return ResourceManager.GetString("Menu_Help", Culture) ?? "Menu_Help";
            }
        }
        
        public static string Menu_MoreItems {
            get {
                return ResourceManager.GetString("Menu_MoreItems", Culture) ?? "Menu_MoreItems";
            }
        }
        
        public static string Menu_NotificationCenter {
            get {
                return ResourceManager.GetString("Menu_NotificationCenter", Culture) ?? "Menu_NotificationCenter";
            }
        }
        
        public static string Menu_Settings {
            get {
                return ResourceManager.GetString("Menu_Settings", Culture) ?? "Menu_Settings";
            }
        }
        
        public static string Menu_Tools {
            get {
                return ResourceManager.GetString("Menu_Tools", Culture) ?? "Menu_Tools";
            }
        }
        
        public static string Menu_VirtualFolderManager {
            get {
                return ResourceManager.GetString("Menu_VirtualFolderManager", Culture) ?? "Menu_VirtualFolderManager";
            }
        }
        
        public static string Merge {
            get {
                return ResourceManager.GetString("Merge", Culture) ?? "Merge";
            }
        }
        
        public static string Mexico {
            get {
                return ResourceManager.GetString("Mexico", Culture) ?? "Mexico";
            }
        }
        
        public static string MiddleEast {
            get {
                return ResourceManager.GetString("MiddleEast", Culture) ?? "MiddleEast";
            }
        }
        
        public static string Minimize {
            get {
                return ResourceManager.GetString("Minimize", Culture) ?? "Minimize";
            }
        }
        
        public static string Modified {
            get {
                return ResourceManager.GetString("Modified", Culture) ?? "Modified";
            }
        }
        
        public static string MoreDiscoverableThanToolTipClickOnly {
            get {
                return ResourceManager.GetString("MoreDiscoverableThanToolTipClickOnly", Culture) ?? "MoreDiscoverableThanToolTipClickOnly";
            }
        }
        
        public static string MountingVirtualDriveX {
            get {
                return ResourceManager.GetString("MountingVirtualDriveX", Culture) ?? "MountingVirtualDriveX";
            }
        }
        
        public static string MsgBox_ConfirmTitle {
            get {
                return ResourceManager.GetString("MsgBox_ConfirmTitle", Culture) ?? "MsgBox_ConfirmTitle";
            }
        }
        
        public static string MsgBox_InfoTitle {
            get {
                return ResourceManager.GetString("MsgBox_InfoTitle", Culture) ?? "MsgBox_InfoTitle";
            }
        }
        
        public static string MultiSelectWithCtrlShift {
            get {
                return ResourceManager.GetString("MultiSelectWithCtrlShift", Culture) ?? "MultiSelectWithCtrlShift";
            }
        }
        
        public static string Music {
            get {
                return ResourceManager.GetString("Music", Culture) ?? "Music";
            }
        }
        
        public static string Name {
            get {
                return ResourceManager.GetString("Name", Culture) ?? "Name";
            }
        }
        
        public static string Name_2 {
            get {
                return ResourceManager.GetString("Name_2", Culture) ?? "Name_2";
            }
        }
        
        public static string Netherlands {
            get {
                return ResourceManager.GetString("Netherlands", Culture) ?? "Netherlands";
            }
        }
        
        public static string Network {
            get {
                return ResourceManager.GetString("Network", Culture) ?? "Network";
            }
        }
        
        public static string NetworkRequestFailedTimeout {
            get {
                return ResourceManager.GetString("NetworkRequestFailedTimeout", Culture) ?? "NetworkRequestFailedTimeout";
            }
        }
        
        public static string New {
            get {
                return ResourceManager.GetString("New", Culture) ?? "New";
            }
        }
        
        public static string NewFile {
            get {
                return ResourceManager.GetString("NewFile", Culture) ?? "NewFile";
            }
        }
        
        public static string NewZealand {
            get {
                return ResourceManager.GetString("NewZealand", Culture) ?? "NewZealand";
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", Culture) ?? "No";
            }
        }
        
        public static string NoChangesYet {
            get {
                return ResourceManager.GetString("NoChangesYet", Culture) ?? "NoChangesYet";
            }
        }
        
        public static string NoDataToDisplay {
            get {
                return ResourceManager.GetString("NoDataToDisplay", Culture) ?? "NoDataToDisplay";
            }
        }
        
        public static string NoFilesYet {
            get {
                return ResourceManager.GetString("NoFilesYet", Culture) ?? "NoFilesYet";
            }
        }
        
        public static string NoMatchingCommands {
            get {
                return ResourceManager.GetString("NoMatchingCommands", Culture) ?? "NoMatchingCommands";
            }
        }
        
        public static string NoneSelected {
            get {
                return ResourceManager.GetString("NoneSelected", Culture) ?? "NoneSelected";
            }
        }
        
        public static string NoneSelected_2 {
            get {
                return ResourceManager.GetString("NoneSelected_2", Culture) ?? "NoneSelected_2";
            }
        }
        
        public static string NoRecentNotifications {
            get {
                return ResourceManager.GetString("NoRecentNotifications", Culture) ?? "NoRecentNotifications";
            }
        }
        
        public static string NoResults {
            get {
                return ResourceManager.GetString("NoResults", Culture) ?? "NoResults";
            }
        }
        
        public static string Norway {
            get {
                return ResourceManager.GetString("Norway", Culture) ?? "Norway";
            }
        }
        
        public static string NoSearchResults {
            get {
                return ResourceManager.GetString("NoSearchResults", Culture) ?? "NoSearchResults";
            }
        }
        
        public static string NoShortcuts {
            get {
                return ResourceManager.GetString("NoShortcuts", Culture) ?? "NoShortcuts";
            }
        }
        
        public static string NothingToShow {
            get {
                return ResourceManager.GetString("NothingToShow", Culture) ?? "NothingToShow";
            }
        }
        
        public static string Notices_Missing {
            get {
                return ResourceManager.GetString("Notices_Missing", Culture) ?? "Notices_Missing";
            }
        }
        
        public static string NotifCenter_All {
            get {
                return ResourceManager.GetString("NotifCenter_All", Culture) ?? "NotifCenter_All";
            }
        }
        
        public static string NotifCenter_CountFormat {
            get {
                return ResourceManager.GetString("NotifCenter_CountFormat", Culture) ?? "NotifCenter_CountFormat";
            }
        }
        
        public static string NotifCenter_LevelChipFormat {
            get {
                return ResourceManager.GetString("NotifCenter_LevelChipFormat", Culture) ?? "NotifCenter_LevelChipFormat";
            }
        }
        
        public static string NotifCenter_LevelError {
            get {
                return ResourceManager.GetString("NotifCenter_LevelError", Culture) ?? "NotifCenter_LevelError";
            }
        }
        
        public static string NotifCenter_LevelFilterTip {
            get {
                return ResourceManager.GetString("NotifCenter_LevelFilterTip", Culture) ?? "NotifCenter_LevelFilterTip";
            }
        }
        
        public static string NotifCenter_LevelInfo {
            get {
                return ResourceManager.GetString("NotifCenter_LevelInfo", Culture) ?? "NotifCenter_LevelInfo";
            }
        }
        
        public static string NotifCenter_LevelWarning {
            get {
                return ResourceManager.GetString("NotifCenter_LevelWarning", Culture) ?? "NotifCenter_LevelWarning";
            }
        }
        
        public static string NotifCenter_MarkAllRead {
            get {
                return ResourceManager.GetString("NotifCenter_MarkAllRead", Culture) ?? "NotifCenter_MarkAllRead";
            }
        }
        
        public static string NotifCenter_NoMatch {
            get {
                return ResourceManager.GetString("NotifCenter_NoMatch", Culture) ?? "NotifCenter_NoMatch";
            }
        }
        
        public static string NotifCenter_NoNew {
            get {
                return ResourceManager.GetString("NotifCenter_NoNew", Culture) ?? "NotifCenter_NoNew";
            }
        }
        
        public static string NotifCenter_NoNewDesc {
            get {
                return ResourceManager.GetString("NotifCenter_NoNewDesc", Culture) ?? "NotifCenter_NoNewDesc";
            }
        }
        
        public static string NotifCenter_OpenWindow {
            get {
                return ResourceManager.GetString("NotifCenter_OpenWindow", Culture) ?? "NotifCenter_OpenWindow";
            }
        }
        
        public static string NotifCenter_Role {
            get {
                return ResourceManager.GetString("NotifCenter_Role", Culture) ?? "NotifCenter_Role";
            }
        }
        
        public static string NotifCenter_Unread {
            get {
                return ResourceManager.GetString("NotifCenter_Unread", Culture) ?? "NotifCenter_Unread";
            }
        }
        
        public static string NotifCenter_WindowTitle {
            get {
                return ResourceManager.GetString("NotifCenter_WindowTitle", Culture) ?? "NotifCenter_WindowTitle";
            }
        }
        
        public static string NotificationCenterBellNotificationLog {
            get {
                return ResourceManager.GetString("NotificationCenterBellNotificationLog", Culture) ?? "NotificationCenterBellNotificationLog";
            }
        }
        
        public static string Notifications {
            get {
                return ResourceManager.GetString("Notifications", Culture) ?? "Notifications";
            }
        }
        
        public static string Notifications_2 {
            get {
                return ResourceManager.GetString("Notifications_2", Culture) ?? "Notifications_2";
            }
        }
        
        public static string NotifyPanel {
            get {
                return ResourceManager.GetString("NotifyPanel", Culture) ?? "NotifyPanel";
            }
        }
        
        public static string Now {
            get {
                return ResourceManager.GetString("Now", Culture) ?? "Now";
            }
        }
        
        public static string NumericBox_Decrease {
            get {
                return ResourceManager.GetString("NumericBox_Decrease", Culture) ?? "NumericBox_Decrease";
            }
        }
        
        public static string NumericBox_Increase {
            get {
                return ResourceManager.GetString("NumericBox_Increase", Culture) ?? "NumericBox_Increase";
            }
        }
        
        public static string Offline {
            get {
                return ResourceManager.GetString("Offline", Culture) ?? "Offline";
            }
        }
        
        public static string OK {
            get {
                return ResourceManager.GetString("OK", Culture) ?? "OK";
            }
        }
        
        public static string Open {
            get {
                return ResourceManager.GetString("Open", Culture) ?? "Open";
            }
        }
        
        public static string Open_2 {
            get {
                return ResourceManager.GetString("Open_2", Culture) ?? "Open_2";
            }
        }
        
        public static string Open_3 {
            get {
                return ResourceManager.GetString("Open_3", Culture) ?? "Open_3";
            }
        }
        
        public static string Open_4 {
            get {
                return ResourceManager.GetString("Open_4", Culture) ?? "Open_4";
            }
        }
        
        public static string OpenAppSettings {
            get {
                return ResourceManager.GetString("OpenAppSettings", Culture) ?? "OpenAppSettings";
            }
        }
        
        public static string OpenAsModal {
            get {
                return ResourceManager.GetString("OpenAsModal", Culture) ?? "OpenAsModal";
            }
        }
        
        public static string OpenCalendarPrevNextDayPgUp {
            get {
                return ResourceManager.GetString("OpenCalendarPrevNextDayPgUp", Culture) ?? "OpenCalendarPrevNextDayPgUp";
            }
        }
        
        public static string OpenCommandPalette {
            get {
                return ResourceManager.GetString("OpenCommandPalette", Culture) ?? "OpenCommandPalette";
            }
        }
        
        public static string OpenDrawer {
            get {
                return ResourceManager.GetString("OpenDrawer", Culture) ?? "OpenDrawer";
            }
        }
        
        public static string OpenFile {
            get {
                return ResourceManager.GetString("OpenFile", Culture) ?? "OpenFile";
            }
        }
        
        public static string OpenFile_2 {
            get {
                return ResourceManager.GetString("OpenFile_2", Culture) ?? "OpenFile_2";
            }
        }
        
        public static string OpenFileThemed {
            get {
                return ResourceManager.GetString("OpenFileThemed", Culture) ?? "OpenFileThemed";
            }
        }
        
        public static string OpenFolder {
            get {
                return ResourceManager.GetString("OpenFolder", Culture) ?? "OpenFolder";
            }
        }
        
        public static string OpenFromFile {
            get {
                return ResourceManager.GetString("OpenFromFile", Culture) ?? "OpenFromFile";
            }
        }
        
        public static string OpenMultipleFilesThemed {
            get {
                return ResourceManager.GetString("OpenMultipleFilesThemed", Culture) ?? "OpenMultipleFilesThemed";
            }
        }
        
        public static string OpenOSFile {
            get {
                return ResourceManager.GetString("OpenOSFile", Culture) ?? "OpenOSFile";
            }
        }
        
        public static string OpenOSFile_2 {
            get {
                return ResourceManager.GetString("OpenOSFile_2", Culture) ?? "OpenOSFile_2";
            }
        }
        
        public static string OpenSettings {
            get {
                return ResourceManager.GetString("OpenSettings", Culture) ?? "OpenSettings";
            }
        }
        
        public static string OpenThemeFile {
            get {
                return ResourceManager.GetString("OpenThemeFile", Culture) ?? "OpenThemeFile";
            }
        }
        
        public static string OpenThemeFilesMulti {
            get {
                return ResourceManager.GetString("OpenThemeFilesMulti", Culture) ?? "OpenThemeFilesMulti";
            }
        }
        
        public static string OperationSucceeded {
            get {
                return ResourceManager.GetString("OperationSucceeded", Culture) ?? "OperationSucceeded";
            }
        }
        
        public static string Pagination_CurrentPage {
            get {
                return ResourceManager.GetString("Pagination_CurrentPage", Culture) ?? "Pagination_CurrentPage";
            }
        }
        
        public static string Pagination_CurrentStatus {
            get {
                return ResourceManager.GetString("Pagination_CurrentStatus", Culture) ?? "Pagination_CurrentStatus";
            }
        }
        
        public static string Pagination_Next {
            get {
                return ResourceManager.GetString("Pagination_Next", Culture) ?? "Pagination_Next";
            }
        }
        
        public static string Pagination_Page {
            get {
                return ResourceManager.GetString("Pagination_Page", Culture) ?? "Pagination_Page";
            }
        }
        
        public static string Pagination_Previous {
            get {
                return ResourceManager.GetString("Pagination_Previous", Culture) ?? "Pagination_Previous";
            }
        }
        
        public static string ParentFolder {
            get {
                return ResourceManager.GetString("ParentFolder", Culture) ?? "ParentFolder";
            }
        }
        
        public static string Paste {
            get {
                return ResourceManager.GetString("Paste", Culture) ?? "Paste";
            }
        }
        
        public static string PathField_Browse {
            get {
                return ResourceManager.GetString("PathField_Browse", Culture) ?? "PathField_Browse";
            }
        }
        
        public static string PathField_BrowseFileTip {
            get {
                return ResourceManager.GetString("PathField_BrowseFileTip", Culture) ?? "PathField_BrowseFileTip";
            }
        }
        
        public static string PathField_BrowseFolderTip {
            get {
                return ResourceManager.GetString("PathField_BrowseFolderTip", Culture) ?? "PathField_BrowseFolderTip";
            }
        }
        
        public static string PermissionsJsonDownloadFailed403Forbidden {
            get {
                return ResourceManager.GetString("PermissionsJsonDownloadFailed403Forbidden", Culture) ?? "PermissionsJsonDownloadFailed403Forbidden";
            }
        }
        
        public static string Philippines {
            get {
                return ResourceManager.GetString("Philippines", Culture) ?? "Philippines";
            }
        }
        
        public static string Pick {
            get {
                return ResourceManager.GetString("Pick", Culture) ?? "Pick";
            }
        }
        
        public static string PickADate {
            get {
                return ResourceManager.GetString("PickADate", Culture) ?? "PickADate";
            }
        }
        
        public static string PickADate_2 {
            get {
                return ResourceManager.GetString("PickADate_2", Culture) ?? "PickADate_2";
            }
        }
        
        public static string PickADifferentLocationOrRefresh {
            get {
                return ResourceManager.GetString("PickADifferentLocationOrRefresh", Culture) ?? "PickADifferentLocationOrRefresh";
            }
        }
        
        public static string PickAFile {
            get {
                return ResourceManager.GetString("PickAFile", Culture) ?? "PickAFile";
            }
        }
        
        public static string PickARange {
            get {
                return ResourceManager.GetString("PickARange", Culture) ?? "PickARange";
            }
        }
        
        public static string PickFile {
            get {
                return ResourceManager.GetString("PickFile", Culture) ?? "PickFile";
            }
        }
        
        public static string PickFolderThemed {
            get {
                return ResourceManager.GetString("PickFolderThemed", Culture) ?? "PickFolderThemed";
            }
        }
        
        public static string PickFromRecentFilesOrOpen {
            get {
                return ResourceManager.GetString("PickFromRecentFilesOrOpen", Culture) ?? "PickFromRecentFilesOrOpen";
            }
        }
        
        public static string PickOSFolder {
            get {
                return ResourceManager.GetString("PickOSFolder", Culture) ?? "PickOSFolder";
            }
        }
        
        public static string PickOSFolder_2 {
            get {
                return ResourceManager.GetString("PickOSFolder_2", Culture) ?? "PickOSFolder_2";
            }
        }
        
        public static string PickStartEndDatesTogetherEnd {
            get {
                return ResourceManager.GetString("PickStartEndDatesTogetherEnd", Culture) ?? "PickStartEndDatesTogetherEnd";
            }
        }
        
        public static string PickThemeFolder {
            get {
                return ResourceManager.GetString("PickThemeFolder", Culture) ?? "PickThemeFolder";
            }
        }
        
        public static string Pictures {
            get {
                return ResourceManager.GetString("Pictures", Culture) ?? "Pictures";
            }
        }
        
        public static string Platform_AlreadyRunningFormat {
            get {
                return ResourceManager.GetString("Platform_AlreadyRunningFormat", Culture) ?? "Platform_AlreadyRunningFormat";
            }
        }
        
        public static string Platform_Settings_ExportCorruptFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ExportCorruptFormat", Culture) ?? "Platform_Settings_ExportCorruptFormat";
            }
        }
        
        public static string Platform_Settings_ExportNotObjectFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ExportNotObjectFormat", Culture) ?? "Platform_Settings_ExportNotObjectFormat";
            }
        }
        
        public static string Platform_Settings_ImportAccessDeniedFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ImportAccessDeniedFormat", Culture) ?? "Platform_Settings_ImportAccessDeniedFormat";
            }
        }
        
        public static string Platform_Settings_ImportBadStructure {
            get {
                return ResourceManager.GetString("Platform_Settings_ImportBadStructure", Culture) ?? "Platform_Settings_ImportBadStructure";
            }
        }
        
        public static string Platform_Settings_ImportNotFound {
            get {
                return ResourceManager.GetString("Platform_Settings_ImportNotFound", Culture) ?? "Platform_Settings_ImportNotFound";
            }
        }
        
        public static string Platform_Settings_ImportParseFailedFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ImportParseFailedFormat", Culture) ?? "Platform_Settings_ImportParseFailedFormat";
            }
        }
        
        public static string Platform_Settings_ImportReadFailedFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ImportReadFailedFormat", Culture) ?? "Platform_Settings_ImportReadFailedFormat";
            }
        }
        
        public static string Platform_Settings_ImportSaveFailedFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ImportSaveFailedFormat", Culture) ?? "Platform_Settings_ImportSaveFailedFormat";
            }
        }
        
        public static string Platform_Settings_ImportSchemaTooNewFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ImportSchemaTooNewFormat", Culture) ?? "Platform_Settings_ImportSchemaTooNewFormat";
            }
        }
        
        public static string Platform_Settings_MigrationFailedFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_MigrationFailedFormat", Culture) ?? "Platform_Settings_MigrationFailedFormat";
            }
        }
        
        public static string Platform_Settings_ReadFailedFormat {
            get {
                return ResourceManager.GetString("Platform_Settings_ReadFailedFormat", Culture) ?? "Platform_Settings_ReadFailedFormat";
            }
        }
        
        public static string Poland {
            get {
                return ResourceManager.GetString("Poland", Culture) ?? "Poland";
            }
        }
        
        public static string PopupContainerFloatingNearTheTrigger {
            get {
                return ResourceManager.GetString("PopupContainerFloatingNearTheTrigger", Culture) ?? "PopupContainerFloatingNearTheTrigger";
            }
        }
        
        public static string Portugal {
            get {
                return ResourceManager.GetString("Portugal", Culture) ?? "Portugal";
            }
        }
        
        public static string PR482AddedSplitterStatTimeline {
            get {
                return ResourceManager.GetString("PR482AddedSplitterStatTimeline", Culture) ?? "PR482AddedSplitterStatTimeline";
            }
        }
        
        public static string PressAKeyCombination {
            get {
                return ResourceManager.GetString("PressAKeyCombination", Culture) ?? "PressAKeyCombination";
            }
        }
    }
}

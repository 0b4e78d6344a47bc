namespace DorraTra.UI.Resources {
    public static partial class Strings {

        public static string Remote_Setup_PreparingMoonlightUninstall {
            get {
                return ResourceManager.GetString("Remote_Setup_PreparingMoonlightUninstall", Culture) ?? "Remote_Setup_PreparingMoonlightUninstall";
            }
        }


        public static string Remote_Setup_PreparingSunshineUninstall {
            get {
                return ResourceManager.GetString("Remote_Setup_PreparingSunshineUninstall", Culture) ?? "Remote_Setup_PreparingSunshineUninstall";
            }
        }


        public static string Remote_Setup_PreparingSunshineUpgrade {
            get {
                return ResourceManager.GetString("Remote_Setup_PreparingSunshineUpgrade", Culture) ?? "Remote_Setup_PreparingSunshineUpgrade";
            }
        }


        public static string Remote_Setup_PreparingTailscaleUninstall {
            get {
                return ResourceManager.GetString("Remote_Setup_PreparingTailscaleUninstall", Culture) ?? "Remote_Setup_PreparingTailscaleUninstall";
            }
        }


        public static string Remote_Setup_PreparingTailscaleUpgrade {
            get {
                return ResourceManager.GetString("Remote_Setup_PreparingTailscaleUpgrade", Culture) ?? "Remote_Setup_PreparingTailscaleUpgrade";
            }
        }


        public static string Remote_Setup_RemoveComplete {
            get {
                return ResourceManager.GetString("Remote_Setup_RemoveComplete", Culture) ?? "Remote_Setup_RemoveComplete";
            }
        }


        public static string Remote_Setup_RemovingMoonlight {
            get {
                return ResourceManager.GetString("Remote_Setup_RemovingMoonlight", Culture) ?? "Remote_Setup_RemovingMoonlight";
            }
        }


        public static string Remote_Setup_RemovingOldNsisInstall {
            get {
                return ResourceManager.GetString("Remote_Setup_RemovingOldNsisInstall", Culture) ?? "Remote_Setup_RemovingOldNsisInstall";
            }
        }


        public static string Remote_Setup_RemovingSunshine {
            get {
                return ResourceManager.GetString("Remote_Setup_RemovingSunshine", Culture) ?? "Remote_Setup_RemovingSunshine";
            }
        }


        public static string Remote_Setup_RemovingTailscale {
            get {
                return ResourceManager.GetString("Remote_Setup_RemovingTailscale", Culture) ?? "Remote_Setup_RemovingTailscale";
            }
        }


        public static string Remote_Setup_SunshineInstallerUrlNotFound {
            get {
                return ResourceManager.GetString("Remote_Setup_SunshineInstallerUrlNotFound", Culture) ?? "Remote_Setup_SunshineInstallerUrlNotFound";
            }
        }


        public static string Remote_Setup_SunshineUninstallerNotFound {
            get {
                return ResourceManager.GetString("Remote_Setup_SunshineUninstallerNotFound", Culture) ?? "Remote_Setup_SunshineUninstallerNotFound";
            }
        }


        public static string Remote_Setup_TailscaleUninstallerNotFound {
            get {
                return ResourceManager.GetString("Remote_Setup_TailscaleUninstallerNotFound", Culture) ?? "Remote_Setup_TailscaleUninstallerNotFound";
            }
        }


        public static string Remote_Setup_UninstallerNotExistFormat {
            get {
                return ResourceManager.GetString("Remote_Setup_UninstallerNotExistFormat", Culture) ?? "Remote_Setup_UninstallerNotExistFormat";
            }
        }


        public static string Remote_Setup_UninstallFailedExitCodeFormat {
            get {
                return ResourceManager.GetString("Remote_Setup_UninstallFailedExitCodeFormat", Culture) ?? "Remote_Setup_UninstallFailedExitCodeFormat";
            }
        }


        public static string Remote_Setup_UninstallFailedFormat {
            get {
                return ResourceManager.GetString("Remote_Setup_UninstallFailedFormat", Culture) ?? "Remote_Setup_UninstallFailedFormat";
            }
        }


        public static string Remote_Sig_BadDigestFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_BadDigestFormat", Culture) ?? "Remote_Sig_BadDigestFormat";
            }
        }


        public static string Remote_Sig_DistrustedFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_DistrustedFormat", Culture) ?? "Remote_Sig_DistrustedFormat";
            }
        }


        public static string Remote_Sig_FileErrorFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_FileErrorFormat", Culture) ?? "Remote_Sig_FileErrorFormat";
            }
        }


        public static string Remote_Sig_SignerFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_SignerFormat", Culture) ?? "Remote_Sig_SignerFormat";
            }
        }


        public static string Remote_Sig_UnknownCodeFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_UnknownCodeFormat", Culture) ?? "Remote_Sig_UnknownCodeFormat";
            }
        }


        public static string Remote_Sig_UnsignedFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_UnsignedFormat", Culture) ?? "Remote_Sig_UnsignedFormat";
            }
        }


        public static string Remote_Sig_UntrustedChainFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_UntrustedChainFormat", Culture) ?? "Remote_Sig_UntrustedChainFormat";
            }
        }


        public static string Remote_Sig_ValidFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_ValidFormat", Culture) ?? "Remote_Sig_ValidFormat";
            }
        }


        public static string Remote_Sig_WintrustLoadFailedFormat {
            get {
                return ResourceManager.GetString("Remote_Sig_WintrustLoadFailedFormat", Culture) ?? "Remote_Sig_WintrustLoadFailedFormat";
            }
        }


        public static string Remote_Status_NetworkError_CheckInternet {
            get {
                return ResourceManager.GetString("Remote_Status_NetworkError_CheckInternet", Culture) ?? "Remote_Status_NetworkError_CheckInternet";
            }
        }


        public static string Remote_Status_ResponseParseFailed {
            get {
                return ResourceManager.GetString("Remote_Status_ResponseParseFailed", Culture) ?? "Remote_Status_ResponseParseFailed";
            }
        }


        public static string Remote_Update_GitHubRateLimitRetry1hShort {
            get {
                return ResourceManager.GetString("Remote_Update_GitHubRateLimitRetry1hShort", Culture) ?? "Remote_Update_GitHubRateLimitRetry1hShort";
            }
        }


        public static string Remote_Update_VersionCheckFailed {
            get {
                return ResourceManager.GetString("Remote_Update_VersionCheckFailed", Culture) ?? "Remote_Update_VersionCheckFailed";
            }
        }


        public static string RemoveFromFavorites {
            get {
                return ResourceManager.GetString("RemoveFromFavorites", Culture) ?? "RemoveFromFavorites";
            }
        }


        public static string Rename {
            get {
                return ResourceManager.GetString("Rename", Culture) ?? "Rename";
            }
        }


        public static string Rename_EmptyName {
            get {
                return ResourceManager.GetString("Rename_EmptyName", Culture) ?? "Rename_EmptyName";
            }
        }


        public static string Rename_InvalidCharsFormat {
            get {
                return ResourceManager.GetString("Rename_InvalidCharsFormat", Culture) ?? "Rename_InvalidCharsFormat";
            }
        }


        public static string Rename_ReservedFormat {
            get {
                return ResourceManager.GetString("Rename_ReservedFormat", Culture) ?? "Rename_ReservedFormat";
            }
        }


        public static string Persist_RevertedFormat {
            get {
                return ResourceManager.GetString("Persist_RevertedFormat", Culture) ?? "Persist_RevertedFormat";
            }
        }


        public static string Persist_Failed {
            get {
                return ResourceManager.GetString("Persist_Failed", Culture) ?? "Persist_Failed";
            }
        }


        public static string Storage_ReadFailedFormat {
            get {
                return ResourceManager.GetString("Storage_ReadFailedFormat", Culture) ?? "Storage_ReadFailedFormat";
            }
        }


        public static string Storage_SaveBlockedFormat {
            get {
                return ResourceManager.GetString("Storage_SaveBlockedFormat", Culture) ?? "Storage_SaveBlockedFormat";
            }
        }


        public static string ReplaceTag {
            get {
                return ResourceManager.GetString("ReplaceTag", Culture) ?? "ReplaceTag";
            }
        }


        public static string ReportFinalV2DocxUploadComplete {
            get {
                return ResourceManager.GetString("ReportFinalV2DocxUploadComplete", Culture) ?? "ReportFinalV2DocxUploadComplete";
            }
        }


        public static string Reset {
            get {
                return ResourceManager.GetString("Reset", Culture) ?? "Reset";
            }
        }


        public static string ResizableNote {
            get {
                return ResourceManager.GetString("ResizableNote", Culture) ?? "ResizableNote";
            }
        }


        public static string RestoreSize {
            get {
                return ResourceManager.GetString("RestoreSize", Culture) ?? "RestoreSize";
            }
        }


        public static string Retry {
            get {
                return ResourceManager.GetString("Retry", Culture) ?? "Retry";
            }
        }


        public static string Ribbon_MoreOptions {
            get {
                return ResourceManager.GetString("Ribbon_MoreOptions", Culture) ?? "Ribbon_MoreOptions";
            }
        }


        public static string Ribbon_MoreOptionsForFormat {
            get {
                return ResourceManager.GetString("Ribbon_MoreOptionsForFormat", Culture) ?? "Ribbon_MoreOptionsForFormat";
            }
        }


        public static string Ribbon_TabMenu {
            get {
                return ResourceManager.GetString("Ribbon_TabMenu", Culture) ?? "Ribbon_TabMenu";
            }
        }


        public static string Ribbon_ToggleCollapse {
            get {
                return ResourceManager.GetString("Ribbon_ToggleCollapse", Culture) ?? "Ribbon_ToggleCollapse";
            }
        }


        public static string RightClickThisAreaToOpen {
            get {
                return ResourceManager.GetString("RightClickThisAreaToOpen", Culture) ?? "RightClickThisAreaToOpen";
            }
        }


        public static string RightPaneDragTheGripperTo {
            get {
                return ResourceManager.GetString("RightPaneDragTheGripperTo", Culture) ?? "RightPaneDragTheGripperTo";
            }
        }


        public static string RotateLeft {
            get {
                return ResourceManager.GetString("RotateLeft", Culture) ?? "RotateLeft";
            }
        }


        public static string RotateRight {
            get {
                return ResourceManager.GetString("RotateRight", Culture) ?? "RotateRight";
            }
        }


        public static string RoundedCornersShadowOwnTitleBar {
            get {
                return ResourceManager.GetString("RoundedCornersShadowOwnTitleBar", Culture) ?? "RoundedCornersShadowOwnTitleBar";
            }
        }


        public static string Run {
            get {
                return ResourceManager.GetString("Run", Culture) ?? "Run";
            }
        }


        public static string RunAnyCommandByKeyboard {
            get {
                return ResourceManager.GetString("RunAnyCommandByKeyboard", Culture) ?? "RunAnyCommandByKeyboard";
            }
        }


        public static string Russia {
            get {
                return ResourceManager.GetString("Russia", Culture) ?? "Russia";
            }
        }


        public static string SameFlowToastHostButStacksToastsInside {
            get {
                return ResourceManager.GetString("SameFlowToastHostButStacksToastsInside", Culture) ?? "SameFlowToastHostButStacksToastsInside";
            }
        }


        public static string SampleApp {
            get {
                return ResourceManager.GetString("SampleApp", Culture) ?? "SampleApp";
            }
        }


        public static string SamseongDong {
            get {
                return ResourceManager.GetString("SamseongDong", Culture) ?? "SamseongDong";
            }
        }


        public static string Save {
            get {
                return ResourceManager.GetString("Save", Culture) ?? "Save";
            }
        }


        public static string Save_2 {
            get {
                return ResourceManager.GetString("Save_2", Culture) ?? "Save_2";
            }
        }


        public static string SaveACopy {
            get {
                return ResourceManager.GetString("SaveACopy", Culture) ?? "SaveACopy";
            }
        }


        public static string SaveAs {
            get {
                return ResourceManager.GetString("SaveAs", Culture) ?? "SaveAs";
            }
        }


        public static string Saved {
            get {
                return ResourceManager.GetString("Saved", Culture) ?? "Saved";
            }
        }


        public static string Saved_2 {
            get {
                return ResourceManager.GetString("Saved_2", Culture) ?? "Saved_2";
            }
        }


        public static string SaveFile {
            get {
                return ResourceManager.GetString("SaveFile", Culture) ?? "SaveFile";
            }
        }


        public static string SaveTheme {
            get {
                return ResourceManager.GetString("SaveTheme", Culture) ?? "SaveTheme";
            }
        }


        public static string SaveThemed {
            get {
                return ResourceManager.GetString("SaveThemed", Culture) ?? "SaveThemed";
            }
        }


        public static string Search {
            get {
                return ResourceManager.GetString("Search", Culture) ?? "Search";
            }
        }


        public static string Search_2 {
            get {
                return ResourceManager.GetString("Search_2", Culture) ?? "Search_2";
            }
        }


        public static string Search_3 {
            get {
                return ResourceManager.GetString("Search_3", Culture) ?? "Search_3";
            }
        }


        public static string SearchCommandsOrFiles {
            get {
                return ResourceManager.GetString("SearchCommandsOrFiles", Culture) ?? "SearchCommandsOrFiles";
            }
        }


        public static string SearchLogs {
            get {
                return ResourceManager.GetString("SearchLogs", Culture) ?? "SearchLogs";
            }
        }


        public static string Select {
            get {
                return ResourceManager.GetString("Select", Culture) ?? "Select";
            }
        }


        public static string Select_2 {
            get {
                return ResourceManager.GetString("Select_2", Culture) ?? "Select_2";
            }
        }


        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", Culture) ?? "SelectAll";
            }
        }


        public static string Selected {
            get {
                return ResourceManager.GetString("Selected", Culture) ?? "Selected";
            }
        }


        public static string SelectedFilesForUpload {
            get {
                return ResourceManager.GetString("SelectedFilesForUpload", Culture) ?? "SelectedFilesForUpload";
            }
        }


        public static string SelectedItemsAppearHere {
            get {
                return ResourceManager.GetString("SelectedItemsAppearHere", Culture) ?? "SelectedItemsAppearHere";
            }
        }


        public static string SelectFileOrEnterName {
            get {
                return ResourceManager.GetString("SelectFileOrEnterName", Culture) ?? "SelectFileOrEnterName";
            }
        }


        public static string SelectFolder {
            get {
                return ResourceManager.GetString("SelectFolder", Culture) ?? "SelectFolder";
            }
        }


        public static string SelectionToLeft {
            get {
                return ResourceManager.GetString("SelectionToLeft", Culture) ?? "SelectionToLeft";
            }
        }


        public static string SelectionToRight {
            get {
                return ResourceManager.GetString("SelectionToRight", Culture) ?? "SelectionToRight";
            }
        }


        public static string Seoul {
            get {
                return ResourceManager.GetString("Seoul", Culture) ?? "Seoul";
            }
        }


        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", Culture) ?? "Settings";
            }
        }


        public static string Settings_2 {
            get {
                return ResourceManager.GetString("Settings_2", Culture) ?? "Settings_2";
            }
        }


        public static string Settings_AppWideTooltip {
            get {
                return ResourceManager.GetString("Settings_AppWideTooltip", Culture) ?? "Settings_AppWideTooltip";
            }
        }


        public static string Settings_LanguageThemeTooltip {
            get {
                return ResourceManager.GetString("Settings_LanguageThemeTooltip", Culture) ?? "Settings_LanguageThemeTooltip";
            }
        }


        public static string Settings_NotificationSound {
            get {
                return ResourceManager.GetString("Settings_NotificationSound", Culture) ?? "Settings_NotificationSound";
            }
        }


        public static string Settings_NotificationSoundTooltip {
            get {
                return ResourceManager.GetString("Settings_NotificationSoundTooltip", Culture) ?? "Settings_NotificationSoundTooltip";
            }
        }


        public static string Settings_SystemSound {
            get {
                return ResourceManager.GetString("Settings_SystemSound", Culture) ?? "Settings_SystemSound";
            }
        }


        public static string ShortcutCaptureControlClickAndPress {
            get {
                return ResourceManager.GetString("ShortcutCaptureControlClickAndPress", Culture) ?? "ShortcutCaptureControlClickAndPress";
            }
        }


        public static string ShortcutRecorder_HelpText {
            get {
                return ResourceManager.GetString("ShortcutRecorder_HelpText", Culture) ?? "ShortcutRecorder_HelpText";
            }
        }


        public static string ShortcutRecorder_PressSpaceToRecord {
            get {
                return ResourceManager.GetString("ShortcutRecorder_PressSpaceToRecord", Culture) ?? "ShortcutRecorder_PressSpaceToRecord";
            }
        }


        public static string ShortcutRecorder_RecordingHint {
            get {
                return ResourceManager.GetString("ShortcutRecorder_RecordingHint", Culture) ?? "ShortcutRecorder_RecordingHint";
            }
        }


        public static string ShortDescriptionTextClickToEdit {
            get {
                return ResourceManager.GetString("ShortDescriptionTextClickToEdit", Culture) ?? "ShortDescriptionTextClickToEdit";
            }
        }


        public static string Showcase_ChromeTogglesUnavailableFormat {
            get {
                return ResourceManager.GetString("Showcase_ChromeTogglesUnavailableFormat", Culture) ?? "Showcase_ChromeTogglesUnavailableFormat";
            }
        }


        public static string Showcase_WindowTitle {
            get {
                return ResourceManager.GetString("Showcase_WindowTitle", Culture) ?? "Showcase_WindowTitle";
            }
        }


        public static string ShowDrives {
            get {
                return ResourceManager.GetString("ShowDrives", Culture) ?? "ShowDrives";
            }
        }


        public static string ShowHidePassword {
            get {
                return ResourceManager.GetString("ShowHidePassword", Culture) ?? "ShowHidePassword";
            }
        }


        public static string ShowsAPreExistingLogText {
            get {
                return ResourceManager.GetString("ShowsAPreExistingLogText", Culture) ?? "ShowsAPreExistingLogText";
            }
        }


        public static string Sidebar_ToggleCollapse {
            get {
                return ResourceManager.GetString("Sidebar_ToggleCollapse", Culture) ?? "Sidebar_ToggleCollapse";
            }
        }


        public static string SidebarDrawerMode {
            get {
                return ResourceManager.GetString("SidebarDrawerMode", Culture) ?? "SidebarDrawerMode";
            }
        }


        public static string SignHere {
            get {
                return ResourceManager.GetString("SignHere", Culture) ?? "SignHere";
            }
        }


        public static string SimpleSingleLineTooltip {
            get {
                return ResourceManager.GetString("SimpleSingleLineTooltip", Culture) ?? "SimpleSingleLineTooltip";
            }
        }


        public static string Singapore {
            get {
                return ResourceManager.GetString("Singapore", Culture) ?? "Singapore";
            }
        }


        public static string Size {
            get {
                return ResourceManager.GetString("Size", Culture) ?? "Size";
            }
        }


        public static string SkeletonLoadingPlaceholder {
            get {
                return ResourceManager.GetString("SkeletonLoadingPlaceholder", Culture) ?? "SkeletonLoadingPlaceholder";
            }
        }


        public static string SouthKorea {
            get {
                return ResourceManager.GetString("SouthKorea", Culture) ?? "SouthKorea";
            }
        }


        public static string Spain {
            get {
                return ResourceManager.GetString("Spain", Culture) ?? "Spain";
            }
        }


        public static string SrvPanel_AccountFormat {
            get {
                return ResourceManager.GetString("SrvPanel_AccountFormat", Culture) ?? "SrvPanel_AccountFormat";
            }
        }


        public static string SrvPanel_Logout {
            get {
                return ResourceManager.GetString("SrvPanel_Logout", Culture) ?? "SrvPanel_Logout";
            }
        }


        public static string SrvPanel_NotSignedIn {
            get {
                return ResourceManager.GetString("SrvPanel_NotSignedIn", Culture) ?? "SrvPanel_NotSignedIn";
            }
        }


        public static string SrvPanel_ServerFormat {
            get {
                return ResourceManager.GetString("SrvPanel_ServerFormat", Culture) ?? "SrvPanel_ServerFormat";
            }
        }


        public static string SrvPanel_SignedIn {
            get {
                return ResourceManager.GetString("SrvPanel_SignedIn", Culture) ?? "SrvPanel_SignedIn";
            }
        }


        public static string SrvPanel_SignInAgain {
            get {
                return ResourceManager.GetString("SrvPanel_SignInAgain", Culture) ?? "SrvPanel_SignInAgain";
            }
        }


        public static string SrvPanel_TestConnection {
            get {
                return ResourceManager.GetString("SrvPanel_TestConnection", Culture) ?? "SrvPanel_TestConnection";
            }
        }


        public static string SrvPanel_Working {
            get {
                return ResourceManager.GetString("SrvPanel_Working", Culture) ?? "SrvPanel_Working";
            }
        }


        public static string Start {
            get {
                return ResourceManager.GetString("Start", Culture) ?? "Start";
            }
        }


        public static string StartInstallSim {
            get {
                return ResourceManager.GetString("StartInstallSim", Culture) ?? "StartInstallSim";
            }
        }


        public static string Startup_AdminRequiredLocked {
            get {
                return ResourceManager.GetString("Startup_AdminRequiredLocked", Culture) ?? "Startup_AdminRequiredLocked";
            }
        }


        public static string Startup_AlwaysRunAsAdmin {
            get {
                return ResourceManager.GetString("Startup_AlwaysRunAsAdmin", Culture) ?? "Startup_AlwaysRunAsAdmin";
            }
        }


        public static string Startup_AlwaysRunAsAdminDesc {
            get {
                return ResourceManager.GetString("Startup_AlwaysRunAsAdminDesc", Culture) ?? "Startup_AlwaysRunAsAdminDesc";
            }
        }


        public static string Startup_AlwaysStartInTray {
            get {
                return ResourceManager.GetString("Startup_AlwaysStartInTray", Culture) ?? "Startup_AlwaysStartInTray";
            }
        }


        public static string Startup_AlwaysStartInTrayDesc {
            get {
                return ResourceManager.GetString("Startup_AlwaysStartInTrayDesc", Culture) ?? "Startup_AlwaysStartInTrayDesc";
            }
        }


        public static string Startup_ApplyFailed {
            get {
                return ResourceManager.GetString("Startup_ApplyFailed", Culture) ?? "Startup_ApplyFailed";
            }
        }


        public static string Startup_AutoLaunchOnBootDesc {
            get {
                return ResourceManager.GetString("Startup_AutoLaunchOnBootDesc", Culture) ?? "Startup_AutoLaunchOnBootDesc";
            }
        }


        public static string Startup_CardHeader {
            get {
                return ResourceManager.GetString("Startup_CardHeader", Culture) ?? "Startup_CardHeader";
            }
        }


        public static string Startup_MinimizeCloseToTray {
            get {
                return ResourceManager.GetString("Startup_MinimizeCloseToTray", Culture) ?? "Startup_MinimizeCloseToTray";
            }
        }


        public static string Startup_Role {
            get {
                return ResourceManager.GetString("Startup_Role", Culture) ?? "Startup_Role";
            }
        }


        public static string Startup_RunAsAdmin {
            get {
                return ResourceManager.GetString("Startup_RunAsAdmin", Culture) ?? "Startup_RunAsAdmin";
            }
        }


        public static string Startup_RunAtStartup {
            get {
                return ResourceManager.GetString("Startup_RunAtStartup", Culture) ?? "Startup_RunAtStartup";
            }
        }


        public static string Startup_StartInTrayWhenAuto {
            get {
                return ResourceManager.GetString("Startup_StartInTrayWhenAuto", Culture) ?? "Startup_StartInTrayWhenAuto";
            }
        }


        public static string Startup_StartInTrayWhenAutoDesc {
            get {
                return ResourceManager.GetString("Startup_StartInTrayWhenAutoDesc", Culture) ?? "Startup_StartInTrayWhenAutoDesc";
            }
        }


        public static string Startup_Title {
            get {
                return ResourceManager.GetString("Startup_Title", Culture) ?? "Startup_Title";
            }
        }


        public static string Startup_ViaTaskSchedulerDesc {
            get {
                return ResourceManager.GetString("Startup_ViaTaskSchedulerDesc", Culture) ?? "Startup_ViaTaskSchedulerDesc";
            }
        }


        public static string StateOnlineOfflineWarningErrorInfo {
            get {
                return ResourceManager.GetString("StateOnlineOfflineWarningErrorInfo", Culture) ?? "StateOnlineOfflineWarningErrorInfo";
            }
        }


        public static string Status {
            get {
                return ResourceManager.GetString("Status", Culture) ?? "Status";
            }
        }


        public static string StepperWizardProgressSteps {
            get {
                return ResourceManager.GetString("StepperWizardProgressSteps", Culture) ?? "StepperWizardProgressSteps";
            }
        }


        public static string SuccessInPanel {
            get {
                return ResourceManager.GetString("SuccessInPanel", Culture) ?? "SuccessInPanel";
            }
        }


        public static string Sweden {
            get {
                return ResourceManager.GetString("Sweden", Culture) ?? "Sweden";
            }
        }


        public static string Switzerland {
            get {
                return ResourceManager.GetString("Switzerland", Culture) ?? "Switzerland";
            }
        }


        public static string Sync {
            get {
                return ResourceManager.GetString("Sync", Culture) ?? "Sync";
            }
        }


        public static string SyncComplete {
            get {
                return ResourceManager.GetString("SyncComplete", Culture) ?? "SyncComplete";
            }
        }


        public static string SyncDelayed {
            get {
                return ResourceManager.GetString("SyncDelayed", Culture) ?? "SyncDelayed";
            }
        }


        public static string Tab1Content {
            get {
                return ResourceManager.GetString("Tab1Content", Culture) ?? "Tab1Content";
            }
        }


        public static string Tab2Content {
            get {
                return ResourceManager.GetString("Tab2Content", Culture) ?? "Tab2Content";
            }
        }


        public static string Tab3Content {
            get {
                return ResourceManager.GetString("Tab3Content", Culture) ?? "Tab3Content";
            }
        }


        public static string Text {
            get {
                return ResourceManager.GetString("Text", Culture) ?? "Text";
            }
        }


        public static string TextTxtMarkdownMdAllFiles {
            get {
                return ResourceManager.GetString("TextTxtMarkdownMdAllFiles", Culture) ?? "TextTxtMarkdownMdAllFiles";
            }
        }


        public static string Thailand {
            get {
                return ResourceManager.GetString("Thailand", Culture) ?? "Thailand";
            }
        }


        public static string TheLeftRailIsTheActual {
            get {
                return ResourceManager.GetString("TheLeftRailIsTheActual", Culture) ?? "TheLeftRailIsTheActual";
            }
        }


        public static string Theme {
            get {
                return ResourceManager.GetString("Theme", Culture) ?? "Theme";
            }
        }


        public static string Theme_Dark {
            get {
                return ResourceManager.GetString("Theme_Dark", Culture) ?? "Theme_Dark";
            }
        }


        public static string Theme_HighContrast {
            get {
                return ResourceManager.GetString("Theme_HighContrast", Culture) ?? "Theme_HighContrast";
            }
        }


        public static string Theme_Label {
            get {
                return ResourceManager.GetString("Theme_Label", Culture) ?? "Theme_Label";
            }
        }


        public static string Theme_Light {
            get {
                return ResourceManager.GetString("Theme_Light", Culture) ?? "Theme_Light";
            }
        }


        public static string Theme_System {
            get {
                return ResourceManager.GetString("Theme_System", Culture) ?? "Theme_System";
            }
        }


        public static string Theme_Toggle {
            get {
                return ResourceManager.GetString("Theme_Toggle", Culture) ?? "Theme_Toggle";
            }
        }


        public static string ThemeAwareLabelUseInsteadOf {
            get {
                return ResourceManager.GetString("ThemeAwareLabelUseInsteadOf", Culture) ?? "ThemeAwareLabelUseInsteadOf";
            }
        }


        public static string TheOperationCompletedSuccessfully {
            get {
                return ResourceManager.GetString("TheOperationCompletedSuccessfully", Culture) ?? "TheOperationCompletedSuccessfully";
            }
        }


        public static string ThisDemoIsDisabled {
            get {
                return ResourceManager.GetString("ThisDemoIsDisabled", Culture) ?? "ThisDemoIsDisabled";
            }
        }


        public static string ThisFolderIsEmpty {
            get {
                return ResourceManager.GetString("ThisFolderIsEmpty", Culture) ?? "ThisFolderIsEmpty";
            }
        }


        public static string ThisIsAnInfoMessage {
            get {
                return ResourceManager.GetString("ThisIsAnInfoMessage", Culture) ?? "ThisIsAnInfoMessage";
            }
        }


        public static string ThisPC {
            get {
                return ResourceManager.GetString("ThisPC", Culture) ?? "ThisPC";
            }
        }


        public static string ThisViewerItselfIsAFlowWindow {
            get {
                return ResourceManager.GetString("ThisViewerItselfIsAFlowWindow", Culture) ?? "ThisViewerItselfIsAFlowWindow";
            }
        }


        public static string Time_DaysAgoFormat {
            get {
                return ResourceManager.GetString("Time_DaysAgoFormat", Culture) ?? "Time_DaysAgoFormat";
            }
        }


        public static string Time_HoursAgoFormat {
            get {
                return ResourceManager.GetString("Time_HoursAgoFormat", Culture) ?? "Time_HoursAgoFormat";
            }
        }


        public static string Time_JustNow {
            get {
                return ResourceManager.GetString("Time_JustNow", Culture) ?? "Time_JustNow";
            }
        }


        public static string Time_MinutesAgoFormat {
            get {
                return ResourceManager.GetString("Time_MinutesAgoFormat", Culture) ?? "Time_MinutesAgoFormat";
            }
        }


        public static string TimePicker_Hour {
            get {
                return ResourceManager.GetString("TimePicker_Hour", Culture) ?? "TimePicker_Hour";
            }
        }


        public static string TimePicker_Minute {
            get {
                return ResourceManager.GetString("TimePicker_Minute", Culture) ?? "TimePicker_Minute";
            }
        }


        public static string TitleBar {
            get {
                return ResourceManager.GetString("TitleBar", Culture) ?? "TitleBar";
            }
        }


        public static string TitleBarCaptionButtonToggles {
            get {
                return ResourceManager.GetString("TitleBarCaptionButtonToggles", Culture) ?? "TitleBarCaptionButtonToggles";
            }
        }


        public static string TitleDescription {
            get {
                return ResourceManager.GetString("TitleDescription", Culture) ?? "TitleDescription";
            }
        }


        public static string TitleOnly {
            get {
                return ResourceManager.GetString("TitleOnly", Culture) ?? "TitleOnly";
            }
        }


        public static string TLS13HandshakeCompleteAuthentication {
            get {
                return ResourceManager.GetString("TLS13HandshakeCompleteAuthentication", Culture) ?? "TLS13HandshakeCompleteAuthentication";
            }
        }


        public static string ToastStaticPreview {
            get {
                return ResourceManager.GetString("ToastStaticPreview", Culture) ?? "ToastStaticPreview";
            }
        }


        public static string ToggleChrome {
            get {
                return ResourceManager.GetString("ToggleChrome", Culture) ?? "ToggleChrome";
            }
        }


        public static string ToggleState {
            get {
                return ResourceManager.GetString("ToggleState", Culture) ?? "ToggleState";
            }
        }


        public static string ToggleTheme {
            get {
                return ResourceManager.GetString("ToggleTheme", Culture) ?? "ToggleTheme";
            }
        }
    }
}

namespace DorraTra.UI.Resources {
    public static partial class Strings {
        
        public static string FlowDock_HideTip {
            get {
                return ResourceManager.GetString("FlowDock_HideTip", Culture) ?? "FlowDock_HideTip";
            }
        }
        
        public static string FlowDock_MoreActions {
            get {
                return ResourceManager.GetString("FlowDock_MoreActions", Culture) ?? "FlowDock_MoreActions";
            }
        }
        
        public static string FlowDock_MoreActionsTip {
            get {
                return ResourceManager.GetString("FlowDock_MoreActionsTip", Culture) ?? "FlowDock_MoreActionsTip";
            }
        }
        
        public static string FlowDock_PopOut {
            get {
                return ResourceManager.GetString("FlowDock_PopOut", Culture) ?? "FlowDock_PopOut";
            }
        }
        
        public static string FlowDock_PopOutTip {
            get {
                return ResourceManager.GetString("FlowDock_PopOutTip", Culture) ?? "FlowDock_PopOutTip";
            }
        }
        
        public static string FlowDock_ShowTipFormat {
            get {
                return ResourceManager.GetString("FlowDock_ShowTipFormat", Culture) ?? "FlowDock_ShowTipFormat";
            }
        }
        
        public static string FlowDropZoneFileDragArea {
            get {
                return ResourceManager.GetString("FlowDropZoneFileDragArea", Culture) ?? "FlowDropZoneFileDragArea";
            }
        }
        
        public static string FlowFileDialogFlowFileExplorerBackedThemedDia {
            get {
                return ResourceManager.GetString("FlowFileDialogFlowFileExplorerBackedThemedDia", Culture) ?? "FlowFileDialogFlowFileExplorerBackedThemedDia";
            }
        }
        
        public static string FlowFormFieldLabelAboveInputBelowHint {
            get {
                return ResourceManager.GetString("FlowFormFieldLabelAboveInputBelowHint", Culture) ?? "FlowFormFieldLabelAboveInputBelowHint";
            }
        }
        
        public static string FlowHelpPopoverClickNextToALabel {
            get {
                return ResourceManager.GetString("FlowHelpPopoverClickNextToALabel", Culture) ?? "FlowHelpPopoverClickNextToALabel";
            }
        }
        
        public static string FlowListViewGridViewColumns {
            get {
                return ResourceManager.GetString("FlowListViewGridViewColumns", Culture) ?? "FlowListViewGridViewColumns";
            }
        }
        
        public static string FlowMenu_Shortcuts {
            get {
                return ResourceManager.GetString("FlowMenu_Shortcuts", Culture) ?? "FlowMenu_Shortcuts";
            }
        }
        
        public static string FlowMessageBoxIsDestructiveTrueHasNoEffect {
            get {
                return ResourceManager.GetString("FlowMessageBoxIsDestructiveTrueHasNoEffect", Culture) ?? "FlowMessageBoxIsDestructiveTrueHasNoEffect";
            }
        }
        
        public static string FlowMiniWindowFloatingCardWindow {
            get {
                return ResourceManager.GetString("FlowMiniWindowFloatingCardWindow", Culture) ?? "FlowMiniWindowFloatingCardWindow";
            }
        }
        
        public static string FlowNav_Header {
            get {
                return ResourceManager.GetString("FlowNav_Header", Culture) ?? "FlowNav_Header";
            }
        }
        
        public static string FlowSearchHighlightMatchEmphasis {
            get {
                return ResourceManager.GetString("FlowSearchHighlightMatchEmphasis", Culture) ?? "FlowSearchHighlightMatchEmphasis";
            }
        }
        
        public static string FlowSectionHeaderSectionTitle {
            get {
                return ResourceManager.GetString("FlowSectionHeaderSectionTitle", Culture) ?? "FlowSectionHeaderSectionTitle";
            }
        }
        
        public static string FlowSettingRowOneRowInASettings {
            get {
                return ResourceManager.GetString("FlowSettingRowOneRowInASettings", Culture) ?? "FlowSettingRowOneRowInASettings";
            }
        }
        
        public static string FlowStatusDotStatusIndicator {
            get {
                return ResourceManager.GetString("FlowStatusDotStatusIndicator", Culture) ?? "FlowStatusDotStatusIndicator";
            }
        }
        
        public static string FlowStyle_CardToggleTip {
            get {
                return ResourceManager.GetString("FlowStyle_CardToggleTip", Culture) ?? "FlowStyle_CardToggleTip";
            }
        }
        
        public static string FlowStyle_UsageCount {
            get {
                return ResourceManager.GetString("FlowStyle_UsageCount", Culture) ?? "FlowStyle_UsageCount";
            }
        }
        
        public static string FlowStyle_UsageZero {
            get {
                return ResourceManager.GetString("FlowStyle_UsageZero", Culture) ?? "FlowStyle_UsageZero";
            }
        }
        
        public static string FlowStyle_ViewDetailed {
            get {
                return ResourceManager.GetString("FlowStyle_ViewDetailed", Culture) ?? "FlowStyle_ViewDetailed";
            }
        }
        
        public static string FlowStyle_ViewSimple {
            get {
                return ResourceManager.GetString("FlowStyle_ViewSimple", Culture) ?? "FlowStyle_ViewSimple";
            }
        }
        
        public static string FlowStyle_ViewToggleTip {
            get {
                return ResourceManager.GetString("FlowStyle_ViewToggleTip", Culture) ?? "FlowStyle_ViewToggleTip";
            }
        }
        
        public static string FlowToastHostBottomRightScreenStack {
            get {
                return ResourceManager.GetString("FlowToastHostBottomRightScreenStack", Culture) ?? "FlowToastHostBottomRightScreenStack";
            }
        }
        
        public static string FlowToastHostShowInPanelEmbedInPanel {
            get {
                return ResourceManager.GetString("FlowToastHostShowInPanelEmbedInPanel", Culture) ?? "FlowToastHostShowInPanelEmbedInPanel";
            }
        }
        
        public static string FlowTooltipSupportsTitleDescriptionShortcutIc {
            get {
                return ResourceManager.GetString("FlowTooltipSupportsTitleDescriptionShortcutIc", Culture) ?? "FlowTooltipSupportsTitleDescriptionShortcutIc";
            }
        }
        
        public static string Folder {
            get {
                return ResourceManager.GetString("Folder", Culture) ?? "Folder";
            }
        }
        
        public static string FolderName {
            get {
                return ResourceManager.GetString("FolderName", Culture) ?? "FolderName";
            }
        }
        
        public static string Forward {
            get {
                return ResourceManager.GetString("Forward", Culture) ?? "Forward";
            }
        }
        
        public static string ForwardAlt {
            get {
                return ResourceManager.GetString("ForwardAlt", Culture) ?? "ForwardAlt";
            }
        }
        
        public static string France {
            get {
                return ResourceManager.GetString("France", Culture) ?? "France";
            }
        }
        
        public static string GangnamGu {
            get {
                return ResourceManager.GetString("GangnamGu", Culture) ?? "GangnamGu";
            }
        }
        
        public static string Germany {
            get {
                return ResourceManager.GetString("Germany", Culture) ?? "Germany";
            }
        }
        
        public static string Greece {
            get {
                return ResourceManager.GetString("Greece", Culture) ?? "Greece";
            }
        }
        
        public static string HaeundaeGu {
            get {
                return ResourceManager.GetString("HaeundaeGu", Culture) ?? "HaeundaeGu";
            }
        }
        
        public static string HapjeongDong {
            get {
                return ResourceManager.GetString("HapjeongDong", Culture) ?? "HapjeongDong";
            }
        }
        
        public static string HashCheckFailed {
            get {
                return ResourceManager.GetString("HashCheckFailed", Culture) ?? "HashCheckFailed";
            }
        }
        
        public static string Help {
            get {
                return ResourceManager.GetString("Help", Culture) ?? "Help";
            }
        }
        
        public static string Help_2 {
            get {
                return ResourceManager.GetString("Help_2", Culture) ?? "Help_2";
            }
        }
        
        public static string HiddenFiles {
            get {
                return ResourceManager.GetString("HiddenFiles", Culture) ?? "HiddenFiles";
            }
        }
        
        public static string Home {
            get {
                return ResourceManager.GetString("Home", Culture) ?? "Home";
            }
        }
        
        public static string Hotkey_FailedToastFormat {
            get {
                return ResourceManager.GetString("Hotkey_FailedToastFormat", Culture) ?? "Hotkey_FailedToastFormat";
            }
        }
        
        public static string Hotkey_Overview_ColAction {
            get {
                return ResourceManager.GetString("Hotkey_Overview_ColAction", Culture) ?? "Hotkey_Overview_ColAction";
            }
        }
        
        public static string Hotkey_Overview_ColApp {
            get {
                return ResourceManager.GetString("Hotkey_Overview_ColApp", Culture) ?? "Hotkey_Overview_ColApp";
            }
        }
        
        public static string Hotkey_Overview_ColCombo {
            get {
                return ResourceManager.GetString("Hotkey_Overview_ColCombo", Culture) ?? "Hotkey_Overview_ColCombo";
            }
        }
        
        public static string Hotkey_Overview_ColState {
            get {
                return ResourceManager.GetString("Hotkey_Overview_ColState", Culture) ?? "Hotkey_Overview_ColState";
            }
        }
        
        public static string Hotkey_Overview_Desc {
            get {
                return ResourceManager.GetString("Hotkey_Overview_Desc", Culture) ?? "Hotkey_Overview_Desc";
            }
        }
        
        public static string Hotkey_Overview_Empty {
            get {
                return ResourceManager.GetString("Hotkey_Overview_Empty", Culture) ?? "Hotkey_Overview_Empty";
            }
        }
        
        public static string Hotkey_Overview_NotRunning {
            get {
                return ResourceManager.GetString("Hotkey_Overview_NotRunning", Culture) ?? "Hotkey_Overview_NotRunning";
            }
        }
        
        public static string Hotkey_Overview_Refresh {
            get {
                return ResourceManager.GetString("Hotkey_Overview_Refresh", Culture) ?? "Hotkey_Overview_Refresh";
            }
        }
        
        public static string Hotkey_Overview_Title {
            get {
                return ResourceManager.GetString("Hotkey_Overview_Title", Culture) ?? "Hotkey_Overview_Title";
            }
        }
        
        public static string Hotkey_State_Disabled {
            get {
                return ResourceManager.GetString("Hotkey_State_Disabled", Culture) ?? "Hotkey_State_Disabled";
            }
        }
        
        public static string Hotkey_State_InUseByFlowAppFormat {
            get {
                return ResourceManager.GetString("Hotkey_State_InUseByFlowAppFormat", Culture) ?? "Hotkey_State_InUseByFlowAppFormat";
            }
        }
        
        public static string Hotkey_State_InUseByOtherProgram {
            get {
                return ResourceManager.GetString("Hotkey_State_InUseByOtherProgram", Culture) ?? "Hotkey_State_InUseByOtherProgram";
            }
        }
        
        public static string Hotkey_State_Invalid {
            get {
                return ResourceManager.GetString("Hotkey_State_Invalid", Culture) ?? "Hotkey_State_Invalid";
            }
        }
        
        public static string Hotkey_State_Registered {
            get {
                return ResourceManager.GetString("Hotkey_State_Registered", Culture) ?? "Hotkey_State_Registered";
            }
        }
        
        public static string HoverTheButtonsBelowToSee {
            get {
                return ResourceManager.GetString("HoverTheButtonsBelowToSee", Culture) ?? "HoverTheButtonsBelowToSee";
            }
        }
        
        public static string HSV2DPanelHueSliderRGB {
            get {
                return ResourceManager.GetString("HSV2DPanelHueSliderRGB", Culture) ?? "HSV2DPanelHueSliderRGB";
            }
        }
        
        public static string Hub_BulkInstallUnsupported {
            get {
                return ResourceManager.GetString("Hub_BulkInstallUnsupported", Culture) ?? "Hub_BulkInstallUnsupported";
            }
        }
        
        public static string Hub_ConfigRequestUnsupported {
            get {
                return ResourceManager.GetString("Hub_ConfigRequestUnsupported", Culture) ?? "Hub_ConfigRequestUnsupported";
            }
        }
        
        public static string Hub_Result_ExitCheckFailedFormat {
            get {
                return ResourceManager.GetString("Hub_Result_ExitCheckFailedFormat", Culture) ?? "Hub_Result_ExitCheckFailedFormat";
            }
        }
        
        public static string Hub_Result_QuitRequested {
            get {
                return ResourceManager.GetString("Hub_Result_QuitRequested", Culture) ?? "Hub_Result_QuitRequested";
            }
        }
        
        public static string Hub_Result_RestartRequested {
            get {
                return ResourceManager.GetString("Hub_Result_RestartRequested", Culture) ?? "Hub_Result_RestartRequested";
            }
        }
        
        public static string Hub_Result_RestartScheduleFailed {
            get {
                return ResourceManager.GetString("Hub_Result_RestartScheduleFailed", Culture) ?? "Hub_Result_RestartScheduleFailed";
            }
        }
        
        public static string Hub_Result_Shown {
            get {
                return ResourceManager.GetString("Hub_Result_Shown", Culture) ?? "Hub_Result_Shown";
            }
        }
        
        public static string Hub_Result_StatusRefreshed {
            get {
                return ResourceManager.GetString("Hub_Result_StatusRefreshed", Culture) ?? "Hub_Result_StatusRefreshed";
            }
        }
        
        public static string Hub_Result_UnsavedChanges {
            get {
                return ResourceManager.GetString("Hub_Result_UnsavedChanges", Culture) ?? "Hub_Result_UnsavedChanges";
            }
        }
        
        public static string Hub_UiTimeoutFormat {
            get {
                return ResourceManager.GetString("Hub_UiTimeoutFormat", Culture) ?? "Hub_UiTimeoutFormat";
            }
        }
        
        public static string Hub_UnsubscribedFormat {
            get {
                return ResourceManager.GetString("Hub_UnsubscribedFormat", Culture) ?? "Hub_UnsubscribedFormat";
            }
        }
        
        public static string Hub_UnsupportedCommand {
            get {
                return ResourceManager.GetString("Hub_UnsupportedCommand", Culture) ?? "Hub_UnsupportedCommand";
            }
        }
        
        public static string Hungary {
            get {
                return ResourceManager.GetString("Hungary", Culture) ?? "Hungary";
            }
        }
        
        public static string Iceland {
            get {
                return ResourceManager.GetString("Iceland", Culture) ?? "Iceland";
            }
        }
        
        public static string ImageFilesPngJpg {
            get {
                return ResourceManager.GetString("ImageFilesPngJpg", Culture) ?? "ImageFilesPngJpg";
            }
        }
        
        public static string ImageLoadFailed {
            get {
                return ResourceManager.GetString("ImageLoadFailed", Culture) ?? "ImageLoadFailed";
            }
        }
        
        public static string ImagePNG {
            get {
                return ResourceManager.GetString("ImagePNG", Culture) ?? "ImagePNG";
            }
        }
        
        public static string ImagesPngJpgJpegBmpGif {
            get {
                return ResourceManager.GetString("ImagesPngJpgJpegBmpGif", Culture) ?? "ImagesPngJpgJpegBmpGif";
            }
        }
        
        public static string ImagesPngJpgJpegBmpGif_2 {
            get {
                return ResourceManager.GetString("ImagesPngJpgJpegBmpGif_2", Culture) ?? "ImagesPngJpgJpegBmpGif_2";
            }
        }
        
        public static string ImagineThisAreaIsTheEditor {
            get {
                return ResourceManager.GetString("ImagineThisAreaIsTheEditor", Culture) ?? "ImagineThisAreaIsTheEditor";
            }
        }
        
        public static string India {
            get {
                return ResourceManager.GetString("India", Culture) ?? "India";
            }
        }
        
        public static string Indonesia {
            get {
                return ResourceManager.GetString("Indonesia", Culture) ?? "Indonesia";
            }
        }
        
        public static string Info {
            get {
                return ResourceManager.GetString("Info", Culture) ?? "Info";
            }
        }
        
        public static string InfoEvent {
            get {
                return ResourceManager.GetString("InfoEvent", Culture) ?? "InfoEvent";
            }
        }
        
        public static string InProgress {
            get {
                return ResourceManager.GetString("InProgress", Culture) ?? "InProgress";
            }
        }
        
        public static string Input {
            get {
                return ResourceManager.GetString("Input", Culture) ?? "Input";
            }
        }
        
        public static string Input_Checking {
            get {
                return ResourceManager.GetString("Input_Checking", Culture) ?? "Input_Checking";
            }
        }
        
        public static string Input_CodeIncompleteFormat {
            get {
                return ResourceManager.GetString("Input_CodeIncompleteFormat", Culture) ?? "Input_CodeIncompleteFormat";
            }
        }
        
        public static string Input_Required {
            get {
                return ResourceManager.GetString("Input_Required", Culture) ?? "Input_Required";
            }
        }
        
        public static string Inst_Cancelled {
            get {
                return ResourceManager.GetString("Inst_Cancelled", Culture) ?? "Inst_Cancelled";
            }
        }
        
        public static string Inst_ExtraInstanceNotAllowedFormat {
            get {
                return ResourceManager.GetString("Inst_ExtraInstanceNotAllowedFormat", Culture) ?? "Inst_ExtraInstanceNotAllowedFormat";
            }
        }
        
        public static string Inst_InstallerTimeoutFormat {
            get {
                return ResourceManager.GetString("Inst_InstallerTimeoutFormat", Culture) ?? "Inst_InstallerTimeoutFormat";
            }
        }
        
        public static string Inst_NoSha {
            get {
                return ResourceManager.GetString("Inst_NoSha", Culture) ?? "Inst_NoSha";
            }
        }
        
        public static string Inst_NotReplacedFormat {
            get {
                return ResourceManager.GetString("Inst_NotReplacedFormat", Culture) ?? "Inst_NotReplacedFormat";
            }
        }
        
        public static string Inst_PathNotFound {
            get {
                return ResourceManager.GetString("Inst_PathNotFound", Culture) ?? "Inst_PathNotFound";
            }
        }
        
        public static string Inst_ProcessStartFailed {
            get {
                return ResourceManager.GetString("Inst_ProcessStartFailed", Culture) ?? "Inst_ProcessStartFailed";
            }
        }
        
        public static string Inst_ReinstallTimeoutFormat {
            get {
                return ResourceManager.GetString("Inst_ReinstallTimeoutFormat", Culture) ?? "Inst_ReinstallTimeoutFormat";
            }
        }
        
        public static string Inst_ShaMismatch {
            get {
                return ResourceManager.GetString("Inst_ShaMismatch", Culture) ?? "Inst_ShaMismatch";
            }
        }
        
        public static string Inst_ShaMismatchBeforeRun {
            get {
                return ResourceManager.GetString("Inst_ShaMismatchBeforeRun", Culture) ?? "Inst_ShaMismatchBeforeRun";
            }
        }
        
        public static string Inst_SignatureRejected {
            get {
                return ResourceManager.GetString("Inst_SignatureRejected", Culture) ?? "Inst_SignatureRejected";
            }
        }
        
        public static string Inst_SizeMismatchFormat {
            get {
                return ResourceManager.GetString("Inst_SizeMismatchFormat", Culture) ?? "Inst_SizeMismatchFormat";
            }
        }
        
        public static string Inst_StalledFormat {
            get {
                return ResourceManager.GetString("Inst_StalledFormat", Culture) ?? "Inst_StalledFormat";
            }
        }
        
        public static string Inst_UninstallTimeoutFormat {
            get {
                return ResourceManager.GetString("Inst_UninstallTimeoutFormat", Culture) ?? "Inst_UninstallTimeoutFormat";
            }
        }
        
        public static string Inst_Upg_Choices {
            get {
                return ResourceManager.GetString("Inst_Upg_Choices", Culture) ?? "Inst_Upg_Choices";
            }
        }
        
        public static string Inst_Upg_FailedFormat {
            get {
                return ResourceManager.GetString("Inst_Upg_FailedFormat", Culture) ?? "Inst_Upg_FailedFormat";
            }
        }
        
        public static string Inst_Upg_Question {
            get {
                return ResourceManager.GetString("Inst_Upg_Question", Culture) ?? "Inst_Upg_Question";
            }
        }
        
        public static string Inst_Upg_RebuildVersionLineFormat {
            get {
                return ResourceManager.GetString("Inst_Upg_RebuildVersionLineFormat", Culture) ?? "Inst_Upg_RebuildVersionLineFormat";
            }
        }
        
        public static string Inst_Upg_RunningNoteFormat {
            get {
                return ResourceManager.GetString("Inst_Upg_RunningNoteFormat", Culture) ?? "Inst_Upg_RunningNoteFormat";
            }
        }
        
        public static string Inst_Upg_TitleFormat {
            get {
                return ResourceManager.GetString("Inst_Upg_TitleFormat", Culture) ?? "Inst_Upg_TitleFormat";
            }
        }
        
        public static string Inst_Upg_VersionLinesFormat {
            get {
                return ResourceManager.GetString("Inst_Upg_VersionLinesFormat", Culture) ?? "Inst_Upg_VersionLinesFormat";
            }
        }
        
        public static string Inst_Win_BrowseTitleFormat {
            get {
                return ResourceManager.GetString("Inst_Win_BrowseTitleFormat", Culture) ?? "Inst_Win_BrowseTitleFormat";
            }
        }
        
        public static string Inst_Win_Cancel {
            get {
                return ResourceManager.GetString("Inst_Win_Cancel", Culture) ?? "Inst_Win_Cancel";
            }
        }
        
        public static string Inst_Win_Cancelling {
            get {
                return ResourceManager.GetString("Inst_Win_Cancelling", Culture) ?? "Inst_Win_Cancelling";
            }
        }
        
        public static string Inst_Win_ChooseOptions {
            get {
                return ResourceManager.GetString("Inst_Win_ChooseOptions", Culture) ?? "Inst_Win_ChooseOptions";
            }
        }
        
        public static string Inst_Win_ConfirmPathTitle {
            get {
                return ResourceManager.GetString("Inst_Win_ConfirmPathTitle", Culture) ?? "Inst_Win_ConfirmPathTitle";
            }
        }
        
        public static string Inst_Win_DesktopShortcut {
            get {
                return ResourceManager.GetString("Inst_Win_DesktopShortcut", Culture) ?? "Inst_Win_DesktopShortcut";
            }
        }
        
        public static string Inst_Win_ExeFilter {
            get {
                return ResourceManager.GetString("Inst_Win_ExeFilter", Culture) ?? "Inst_Win_ExeFilter";
            }
        }
        
        public static string Inst_Win_ExtraFailedTitle {
            get {
                return ResourceManager.GetString("Inst_Win_ExtraFailedTitle", Culture) ?? "Inst_Win_ExtraFailedTitle";
            }
        }
        
        public static string Inst_Win_FilesAndFoldersFormat {
            get {
                return ResourceManager.GetString("Inst_Win_FilesAndFoldersFormat", Culture) ?? "Inst_Win_FilesAndFoldersFormat";
            }
        }
        
        public static string Inst_Win_FilesFormat {
            get {
                return ResourceManager.GetString("Inst_Win_FilesFormat", Culture) ?? "Inst_Win_FilesFormat";
            }
        }
        
        public static string Inst_Win_FoldersFormat {
            get {
                return ResourceManager.GetString("Inst_Win_FoldersFormat", Culture) ?? "Inst_Win_FoldersFormat";
            }
        }
        
        public static string Inst_Win_Install {
            get {
                return ResourceManager.GetString("Inst_Win_Install", Culture) ?? "Inst_Win_Install";
            }
        }
        
        public static string Inst_Win_InstallErrorFormat {
            get {
                return ResourceManager.GetString("Inst_Win_InstallErrorFormat", Culture) ?? "Inst_Win_InstallErrorFormat";
            }
        }
        
        public static string Inst_Win_InstallFailedTitle {
            get {
                return ResourceManager.GetString("Inst_Win_InstallFailedTitle", Culture) ?? "Inst_Win_InstallFailedTitle";
            }
        }
        
        public static string Inst_Win_InstanceHint {
            get {
                return ResourceManager.GetString("Inst_Win_InstanceHint", Culture) ?? "Inst_Win_InstanceHint";
            }
        }
        
        public static string Inst_Win_InstanceLabel {
            get {
                return ResourceManager.GetString("Inst_Win_InstanceLabel", Culture) ?? "Inst_Win_InstanceLabel";
            }
        }
        
        public static string Inst_Win_IntroPrefix {
            get {
                return ResourceManager.GetString("Inst_Win_IntroPrefix", Culture) ?? "Inst_Win_IntroPrefix";
            }
        }
        
        public static string Inst_Win_IntroSuffix {
            get {
                return ResourceManager.GetString("Inst_Win_IntroSuffix", Culture) ?? "Inst_Win_IntroSuffix";
            }
        }
        
        public static string Inst_Win_NonEmptyFolderFormat {
            get {
                return ResourceManager.GetString("Inst_Win_NonEmptyFolderFormat", Culture) ?? "Inst_Win_NonEmptyFolderFormat";
            }
        }
        
        public static string Inst_Win_PathEmpty {
            get {
                return ResourceManager.GetString("Inst_Win_PathEmpty", Culture) ?? "Inst_Win_PathEmpty";
            }
        }
        
        public static string Inst_Win_PathErrorTitle {
            get {
                return ResourceManager.GetString("Inst_Win_PathErrorTitle", Culture) ?? "Inst_Win_PathErrorTitle";
            }
        }
        
        public static string Inst_Win_PathFormatErrorFormat {
            get {
                return ResourceManager.GetString("Inst_Win_PathFormatErrorFormat", Culture) ?? "Inst_Win_PathFormatErrorFormat";
            }
        }
        
        public static string Inst_Win_PathLabel {
            get {
                return ResourceManager.GetString("Inst_Win_PathLabel", Culture) ?? "Inst_Win_PathLabel";
            }
        }
        
        public static string Inst_Win_PathNoFolder {
            get {
                return ResourceManager.GetString("Inst_Win_PathNoFolder", Culture) ?? "Inst_Win_PathNoFolder";
            }
        }
        
        public static string Inst_Win_PathNotExe {
            get {
                return ResourceManager.GetString("Inst_Win_PathNotExe", Culture) ?? "Inst_Win_PathNotExe";
            }
        }
        
        public static string Inst_Win_Preparing {
            get {
                return ResourceManager.GetString("Inst_Win_Preparing", Culture) ?? "Inst_Win_Preparing";
            }
        }
        
        public static string Inst_Win_RunOnStartup {
            get {
                return ResourceManager.GetString("Inst_Win_RunOnStartup", Culture) ?? "Inst_Win_RunOnStartup";
            }
        }
        
        public static string Inst_Win_Title {
            get {
                return ResourceManager.GetString("Inst_Win_Title", Culture) ?? "Inst_Win_Title";
            }
        }
        
        public static string Inst_Win_TitleFormat {
            get {
                return ResourceManager.GetString("Inst_Win_TitleFormat", Culture) ?? "Inst_Win_TitleFormat";
            }
        }
        
        public static string Inst_Win_VersionPrefix {
            get {
                return ResourceManager.GetString("Inst_Win_VersionPrefix", Culture) ?? "Inst_Win_VersionPrefix";
            }
        }
        
        public static string Installer_Err_AccessDeniedFormat {
            get {
                return ResourceManager.GetString("Installer_Err_AccessDeniedFormat", Culture) ?? "Installer_Err_AccessDeniedFormat";
            }
        }
        
        public static string Installer_Err_Cancelled {
            get {
                return ResourceManager.GetString("Installer_Err_Cancelled", Culture) ?? "Installer_Err_Cancelled";
            }
        }
        
        public static string Installer_Err_DiskFullFormat {
            get {
                return ResourceManager.GetString("Installer_Err_DiskFullFormat", Culture) ?? "Installer_Err_DiskFullFormat";
            }
        }
        
        public static string Installer_Err_FileInUseFormat {
            get {
                return ResourceManager.GetString("Installer_Err_FileInUseFormat", Culture) ?? "Installer_Err_FileInUseFormat";
            }
        }
        
        public static string Installer_Err_NotEnoughSpaceFormat {
            get {
                return ResourceManager.GetString("Installer_Err_NotEnoughSpaceFormat", Culture) ?? "Installer_Err_NotEnoughSpaceFormat";
            }
        }
        
        public static string Installer_Step_Autostart {
            get {
                return ResourceManager.GetString("Installer_Step_Autostart", Culture) ?? "Installer_Step_Autostart";
            }
        }
        
        public static string Installer_Step_ControlPanel {
            get {
                return ResourceManager.GetString("Installer_Step_ControlPanel", Culture) ?? "Installer_Step_ControlPanel";
            }
        }
        
        public static string Installer_Step_CopyFiles {
            get {
                return ResourceManager.GetString("Installer_Step_CopyFiles", Culture) ?? "Installer_Step_CopyFiles";
            }
        }
        
        public static string Installer_Step_DesktopShortcut {
            get {
                return ResourceManager.GetString("Installer_Step_DesktopShortcut", Culture) ?? "Installer_Step_DesktopShortcut";
            }
        }
        
        public static string Installer_Step_Done {
            get {
                return ResourceManager.GetString("Installer_Step_Done", Culture) ?? "Installer_Step_Done";
            }
        }
        
        public static string Installer_Step_PayloadFormat {
            get {
                return ResourceManager.GetString("Installer_Step_PayloadFormat", Culture) ?? "Installer_Step_PayloadFormat";
            }
        }
        
        public static string Installer_Step_PrepareFolder {
            get {
                return ResourceManager.GetString("Installer_Step_PrepareFolder", Culture) ?? "Installer_Step_PrepareFolder";
            }
        }
        
        public static string Installer_Step_StartMenu {
            get {
                return ResourceManager.GetString("Installer_Step_StartMenu", Culture) ?? "Installer_Step_StartMenu";
            }
        }
        
        public static string InstallNow {
            get {
                return ResourceManager.GetString("InstallNow", Culture) ?? "InstallNow";
            }
        }
        
        public static string Ireland {
            get {
                return ResourceManager.GetString("Ireland", Culture) ?? "Ireland";
            }
        }
        
        public static string IsInteractiveTrueLiftOnHoverHand {
            get {
                return ResourceManager.GetString("IsInteractiveTrueLiftOnHoverHand", Culture) ?? "IsInteractiveTrueLiftOnHoverHand";
            }
        }
        
        public static string Italy {
            get {
                return ResourceManager.GetString("Italy", Culture) ?? "Italy";
            }
        }
        
        public static string Japan {
            get {
                return ResourceManager.GetString("Japan", Culture) ?? "Japan";
            }
        }
        
        public static string JohnDoe {
            get {
                return ResourceManager.GetString("JohnDoe", Culture) ?? "JohnDoe";
            }
        }
        
        public static string KeyboardShortcuts {
            get {
                return ResourceManager.GetString("KeyboardShortcuts", Culture) ?? "KeyboardShortcuts";
            }
        }
        
        public static string Kind {
            get {
                return ResourceManager.GetString("Kind", Culture) ?? "Kind";
            }
        }
        
        public static string LabelHintOptionalRightSideInput {
            get {
                return ResourceManager.GetString("LabelHintOptionalRightSideInput", Culture) ?? "LabelHintOptionalRightSideInput";
            }
        }
        
        public static string Language {
            get {
                return ResourceManager.GetString("Language", Culture) ?? "Language";
            }
        }
        
        public static string Language_SharedAcrossApps {
            get {
                return ResourceManager.GetString("Language_SharedAcrossApps", Culture) ?? "Language_SharedAcrossApps";
            }
        }
        
        public static string LargeDot12px {
            get {
                return ResourceManager.GetString("LargeDot12px", Culture) ?? "LargeDot12px";
            }
        }
        
        public static string Later {
            get {
                return ResourceManager.GetString("Later", Culture) ?? "Later";
            }
        }
        
        public static string Later_2 {
            get {
                return ResourceManager.GetString("Later_2", Culture) ?? "Later_2";
            }
        }
        
        public static string LeftNavigationRailHoldFlowSidebarItemChildren {
            get {
                return ResourceManager.GetString("LeftNavigationRailHoldFlowSidebarItemChildren", Culture) ?? "LeftNavigationRailHoldFlowSidebarItemChildren";
            }
        }
        
        public static string LessThan10DiskSpaceRemaining {
            get {
                return ResourceManager.GetString("LessThan10DiskSpaceRemaining", Culture) ?? "LessThan10DiskSpaceRemaining";
            }
        }
        
        public static string LightweightMarkdownFlowDocumentRendererHeadin {
            get {
                return ResourceManager.GetString("LightweightMarkdownFlowDocumentRendererHeadin", Culture) ?? "LightweightMarkdownFlowDocumentRendererHeadin";
            }
        }
    }
}

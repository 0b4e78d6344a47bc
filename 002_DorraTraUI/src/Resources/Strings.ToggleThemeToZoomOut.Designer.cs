namespace DorraTra.UI.Resources
{
    #pragma warning disable 1591
    public static partial class Strings {

        public static string ToggleTheme_2 {
            get {
                return ResourceManager.GetString("ToggleTheme_2", Culture) ?? "ToggleTheme_2";
            }
        }
        
        public static string TogglingTheseDirectlyMutatesThisViewer {
            get {
                return ResourceManager.GetString("TogglingTheseDirectlyMutatesThisViewer", Culture) ?? "TogglingTheseDirectlyMutatesThisViewer";
            }
        }
        
        public static string Toolbar {
            get {
                return ResourceManager.GetString("Toolbar", Culture) ?? "Toolbar";
            }
        }
        
        public static string ToolbarAll {
            get {
                return ResourceManager.GetString("ToolbarAll", Culture) ?? "ToolbarAll";
            }
        }
        
        public static string TryADifferentKeyword {
            get {
                return ResourceManager.GetString("TryADifferentKeyword", Culture) ?? "TryADifferentKeyword";
            }
        }
        
        public static string Türkiye {
            get {
                return ResourceManager.GetString("Türkiye", Culture) ?? "Türkiye";
            }
        }
        
        public static string TypeATagAndPressEnter {
            get {
                return ResourceManager.GetString("TypeATagAndPressEnter", Culture) ?? "TypeATagAndPressEnter";
            }
        }
        
        public static string TypeToFilterToMoveEnter {
            get {
                return ResourceManager.GetString("TypeToFilterToMoveEnter", Culture) ?? "TypeToFilterToMoveEnter";
            }
        }
        
        public static string Udong {
            get {
                return ResourceManager.GetString("Udong", Culture) ?? "Udong";
            }
        }
        
        public static string Ukraine {
            get {
                return ResourceManager.GetString("Ukraine", Culture) ?? "Ukraine";
            }
        }
        
        public static string Undo {
            get {
                return ResourceManager.GetString("Undo", Culture) ?? "Undo";
            }
        }
        
        public static string Undo_2 {
            get {
                return ResourceManager.GetString("Undo_2", Culture) ?? "Undo_2";
            }
        }
        
        public static string UnitedKingdom {
            get {
                return ResourceManager.GetString("UnitedKingdom", Culture) ?? "UnitedKingdom";
            }
        }
        
        public static string UnitedStates {
            get {
                return ResourceManager.GetString("UnitedStates", Culture) ?? "UnitedStates";
            }
        }
        
        public static string Unused {
            get {
                return ResourceManager.GetString("Unused", Culture) ?? "Unused";
            }
        }
        
        public static string Upd_ActionIgnoreVersion {
            get {
                return ResourceManager.GetString("Upd_ActionIgnoreVersion", Culture) ?? "Upd_ActionIgnoreVersion";
            }
        }
        
        public static string Upd_ActionRollback {
            get {
                return ResourceManager.GetString("Upd_ActionRollback", Culture) ?? "Upd_ActionRollback";
            }
        }
        
        public static string Upd_ActionUpdate {
            get {
                return ResourceManager.GetString("Upd_ActionUpdate", Culture) ?? "Upd_ActionUpdate";
            }
        }
        
        public static string Upd_AlreadyApplying {
            get {
                return ResourceManager.GetString("Upd_AlreadyApplying", Culture) ?? "Upd_AlreadyApplying";
            }
        }
        
        public static string Upd_AlreadyInProgressFormat {
            get {
                return ResourceManager.GetString("Upd_AlreadyInProgressFormat", Culture) ?? "Upd_AlreadyInProgressFormat";
            }
        }
        
        public static string Upd_ApplyFailedFormat {
            get {
                return ResourceManager.GetString("Upd_ApplyFailedFormat", Culture) ?? "Upd_ApplyFailedFormat";
            }
        }
        
        public static string Upd_AutoOffPromptLine {
            get {
                return ResourceManager.GetString("Upd_AutoOffPromptLine", Culture) ?? "Upd_AutoOffPromptLine";
            }
        }
        
        public static string Upd_AutoOffWarnBodyFormat {
            get {
                return ResourceManager.GetString("Upd_AutoOffWarnBodyFormat", Culture) ?? "Upd_AutoOffWarnBodyFormat";
            }
        }
        
        public static string Upd_AutoOffWarnTitleFormat {
            get {
                return ResourceManager.GetString("Upd_AutoOffWarnTitleFormat", Culture) ?? "Upd_AutoOffWarnTitleFormat";
            }
        }
        
        public static string Upd_BuildLineFormat {
            get {
                return ResourceManager.GetString("Upd_BuildLineFormat", Culture) ?? "Upd_BuildLineFormat";
            }
        }
        
        public static string Upd_ChangesFormat {
            get {
                return ResourceManager.GetString("Upd_ChangesFormat", Culture) ?? "Upd_ChangesFormat";
            }
        }
        
        public static string Upd_Check_BadManifest {
            get {
                return ResourceManager.GetString("Upd_Check_BadManifest", Culture) ?? "Upd_Check_BadManifest";
            }
        }
        
        public static string Upd_Check_LoginRequired {
            get {
                return ResourceManager.GetString("Upd_Check_LoginRequired", Culture) ?? "Upd_Check_LoginRequired";
            }
        }
        
        public static string Upd_Check_NoServer {
            get {
                return ResourceManager.GetString("Upd_Check_NoServer", Culture) ?? "Upd_Check_NoServer";
            }
        }
        
        public static string Upd_Check_UnsignedRequire {
            get {
                return ResourceManager.GetString("Upd_Check_UnsignedRequire", Culture) ?? "Upd_Check_UnsignedRequire";
            }
        }
        
        public static string Upd_DeltaAvailable {
            get {
                return ResourceManager.GetString("Upd_DeltaAvailable", Culture) ?? "Upd_DeltaAvailable";
            }
        }
        
        public static string Upd_DownloadDoneFormat {
            get {
                return ResourceManager.GetString("Upd_DownloadDoneFormat", Culture) ?? "Upd_DownloadDoneFormat";
            }
        }
        
        public static string Upd_DownloadFailed {
            get {
                return ResourceManager.GetString("Upd_DownloadFailed", Culture) ?? "Upd_DownloadFailed";
            }
        }
        
        public static string Upd_Downloading {
            get {
                return ResourceManager.GetString("Upd_Downloading", Culture) ?? "Upd_Downloading";
            }
        }
        
        public static string Upd_ErrorFormat {
            get {
                return ResourceManager.GetString("Upd_ErrorFormat", Culture) ?? "Upd_ErrorFormat";
            }
        }
        
        public static string Upd_IgnoredVersionFormat {
            get {
                return ResourceManager.GetString("Upd_IgnoredVersionFormat", Culture) ?? "Upd_IgnoredVersionFormat";
            }
        }
        
        public static string Upd_LaunchFailedPrevious {
            get {
                return ResourceManager.GetString("Upd_LaunchFailedPrevious", Culture) ?? "Upd_LaunchFailedPrevious";
            }
        }
        
        public static string Upd_NewVersionAvailableFormat {
            get {
                return ResourceManager.GetString("Upd_NewVersionAvailableFormat", Culture) ?? "Upd_NewVersionAvailableFormat";
            }
        }
        
        public static string Upd_NotAppliedNowFormat {
            get {
                return ResourceManager.GetString("Upd_NotAppliedNowFormat", Culture) ?? "Upd_NotAppliedNowFormat";
            }
        }
        
        public static string Upd_PatchDownloading {
            get {
                return ResourceManager.GetString("Upd_PatchDownloading", Culture) ?? "Upd_PatchDownloading";
            }
        }
        
        public static string Upd_PatchFailedRetry {
            get {
                return ResourceManager.GetString("Upd_PatchFailedRetry", Culture) ?? "Upd_PatchFailedRetry";
            }
        }
        
        public static string Upd_PatchReadyFormat {
            get {
                return ResourceManager.GetString("Upd_PatchReadyFormat", Culture) ?? "Upd_PatchReadyFormat";
            }
        }
        
        public static string Upd_PatchVerifyFailedRetry {
            get {
                return ResourceManager.GetString("Upd_PatchVerifyFailedRetry", Culture) ?? "Upd_PatchVerifyFailedRetry";
            }
        }
        
        public static string Upd_PatchVerifying {
            get {
                return ResourceManager.GetString("Upd_PatchVerifying", Culture) ?? "Upd_PatchVerifying";
            }
        }
        
        public static string Upd_PreparingFormat {
            get {
                return ResourceManager.GetString("Upd_PreparingFormat", Culture) ?? "Upd_PreparingFormat";
            }
        }
        
        public static string Upd_PromptBodyFormat {
            get {
                return ResourceManager.GetString("Upd_PromptBodyFormat", Culture) ?? "Upd_PromptBodyFormat";
            }
        }
        
        public static string Upd_PromptTitleFormat {
            get {
                return ResourceManager.GetString("Upd_PromptTitleFormat", Culture) ?? "Upd_PromptTitleFormat";
            }
        }
        
        public static string Upd_RebuildPublishedFormat {
            get {
                return ResourceManager.GetString("Upd_RebuildPublishedFormat", Culture) ?? "Upd_RebuildPublishedFormat";
            }
        }
        
        public static string Upd_RebuildTitleFormat {
            get {
                return ResourceManager.GetString("Upd_RebuildTitleFormat", Culture) ?? "Upd_RebuildTitleFormat";
            }
        }
        
        public static string Upd_Result_AlreadyAppliedFormat {
            get {
                return ResourceManager.GetString("Upd_Result_AlreadyAppliedFormat", Culture) ?? "Upd_Result_AlreadyAppliedFormat";
            }
        }
        
        public static string Upd_Result_AutoUpdateOff {
            get {
                return ResourceManager.GetString("Upd_Result_AutoUpdateOff", Culture) ?? "Upd_Result_AutoUpdateOff";
            }
        }
        
        public static string Upd_Result_Cancelled {
            get {
                return ResourceManager.GetString("Upd_Result_Cancelled", Culture) ?? "Upd_Result_Cancelled";
            }
        }
        
        public static string Upd_Result_CheckFailedFormat {
            get {
                return ResourceManager.GetString("Upd_Result_CheckFailedFormat", Culture) ?? "Upd_Result_CheckFailedFormat";
            }
        }
        
        public static string Upd_Result_DeclinedFormat {
            get {
                return ResourceManager.GetString("Upd_Result_DeclinedFormat", Culture) ?? "Upd_Result_DeclinedFormat";
            }
        }
        
        public static string Upd_Result_DevBuild {
            get {
                return ResourceManager.GetString("Upd_Result_DevBuild", Culture) ?? "Upd_Result_DevBuild";
            }
        }
        
        public static string Upd_Result_NoApplication {
            get {
                return ResourceManager.GetString("Upd_Result_NoApplication", Culture) ?? "Upd_Result_NoApplication";
            }
        }
        
        public static string Upd_Result_NotRegistered {
            get {
                return ResourceManager.GetString("Upd_Result_NotRegistered", Culture) ?? "Upd_Result_NotRegistered";
            }
        }
        
        public static string Upd_Result_PromptShownFormat {
            get {
                return ResourceManager.GetString("Upd_Result_PromptShownFormat", Culture) ?? "Upd_Result_PromptShownFormat";
            }
        }
        
        public static string Upd_Result_SpawnedFormat {
            get {
                return ResourceManager.GetString("Upd_Result_SpawnedFormat", Culture) ?? "Upd_Result_SpawnedFormat";
            }
        }
        
        public static string Upd_Result_ThrottledFormat {
            get {
                return ResourceManager.GetString("Upd_Result_ThrottledFormat", Culture) ?? "Upd_Result_ThrottledFormat";
            }
        }
        
        public static string Upd_Result_UpToDate {
            get {
                return ResourceManager.GetString("Upd_Result_UpToDate", Culture) ?? "Upd_Result_UpToDate";
            }
        }
        
        public static string Upd_RollbackAvailableFormat {
            get {
                return ResourceManager.GetString("Upd_RollbackAvailableFormat", Culture) ?? "Upd_RollbackAvailableFormat";
            }
        }
        
        public static string Upd_RollbackNotAppliedNowFormat {
            get {
                return ResourceManager.GetString("Upd_RollbackNotAppliedNowFormat", Culture) ?? "Upd_RollbackNotAppliedNowFormat";
            }
        }
        
        public static string Upd_RollbackPreparingFormat {
            get {
                return ResourceManager.GetString("Upd_RollbackPreparingFormat", Culture) ?? "Upd_RollbackPreparingFormat";
            }
        }
        
        public static string Upd_RollbackPromptBodyFormat {
            get {
                return ResourceManager.GetString("Upd_RollbackPromptBodyFormat", Culture) ?? "Upd_RollbackPromptBodyFormat";
            }
        }
        
        public static string Upd_RollbackPromptTitleFormat {
            get {
                return ResourceManager.GetString("Upd_RollbackPromptTitleFormat", Culture) ?? "Upd_RollbackPromptTitleFormat";
            }
        }
        
        public static string Upd_RollingBack {
            get {
                return ResourceManager.GetString("Upd_RollingBack", Culture) ?? "Upd_RollingBack";
            }
        }
        
        public static string Upd_ServiceError {
            get {
                return ResourceManager.GetString("Upd_ServiceError", Culture) ?? "Upd_ServiceError";
            }
        }
        
        public static string Upd_SignatureRejected {
            get {
                return ResourceManager.GetString("Upd_SignatureRejected", Culture) ?? "Upd_SignatureRejected";
            }
        }
        
        public static string Upd_ToastTitleFormat {
            get {
                return ResourceManager.GetString("Upd_ToastTitleFormat", Culture) ?? "Upd_ToastTitleFormat";
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", Culture) ?? "Update";
            }
        }
        
        public static string UpdateAvailable {
            get {
                return ResourceManager.GetString("UpdateAvailable", Culture) ?? "UpdateAvailable";
            }
        }
        
        public static string UpdateNotice {
            get {
                return ResourceManager.GetString("UpdateNotice", Culture) ?? "UpdateNotice";
            }
        }
        
        public static string UpdCmd_Checking {
            get {
                return ResourceManager.GetString("UpdCmd_Checking", Culture) ?? "UpdCmd_Checking";
            }
        }
        
        public static string UpdCmd_LoginRequired {
            get {
                return ResourceManager.GetString("UpdCmd_LoginRequired", Culture) ?? "UpdCmd_LoginRequired";
            }
        }
        
        public static string UpdPanel_AutoCheck {
            get {
                return ResourceManager.GetString("UpdPanel_AutoCheck", Culture) ?? "UpdPanel_AutoCheck";
            }
        }
        
        public static string UpdPanel_Check {
            get {
                return ResourceManager.GetString("UpdPanel_Check", Culture) ?? "UpdPanel_Check";
            }
        }
        
        public static string UpdPanel_CheckFailed {
            get {
                return ResourceManager.GetString("UpdPanel_CheckFailed", Culture) ?? "UpdPanel_CheckFailed";
            }
        }
        
        public static string UpdPanel_Checking {
            get {
                return ResourceManager.GetString("UpdPanel_Checking", Culture) ?? "UpdPanel_Checking";
            }
        }
        
        public static string UpdPanel_CurrentVersionFormat {
            get {
                return ResourceManager.GetString("UpdPanel_CurrentVersionFormat", Culture) ?? "UpdPanel_CurrentVersionFormat";
            }
        }
        
        public static string UpdPanel_Force {
            get {
                return ResourceManager.GetString("UpdPanel_Force", Culture) ?? "UpdPanel_Force";
            }
        }
        
        public static string UpdPanel_LatestUnknown {
            get {
                return ResourceManager.GetString("UpdPanel_LatestUnknown", Culture) ?? "UpdPanel_LatestUnknown";
            }
        }
        
        public static string UpdPanel_LatestVersionFormat {
            get {
                return ResourceManager.GetString("UpdPanel_LatestVersionFormat", Culture) ?? "UpdPanel_LatestVersionFormat";
            }
        }
        
        public static string UpdPanel_NewVersionAvailable {
            get {
                return ResourceManager.GetString("UpdPanel_NewVersionAvailable", Culture) ?? "UpdPanel_NewVersionAvailable";
            }
        }
        
        public static string UpdPanel_ResetIgnored {
            get {
                return ResourceManager.GetString("UpdPanel_ResetIgnored", Culture) ?? "UpdPanel_ResetIgnored";
            }
        }
        
        public static string UpdPanel_Rollback {
            get {
                return ResourceManager.GetString("UpdPanel_Rollback", Culture) ?? "UpdPanel_Rollback";
            }
        }
        
        public static string UpdPanel_UpToDate {
            get {
                return ResourceManager.GetString("UpdPanel_UpToDate", Culture) ?? "UpdPanel_UpToDate";
            }
        }
        
        public static string UploadComplete {
            get {
                return ResourceManager.GetString("UploadComplete", Culture) ?? "UploadComplete";
            }
        }
        
        public static string UploadFile {
            get {
                return ResourceManager.GetString("UploadFile", Culture) ?? "UploadFile";
            }
        }
        
        public static string Uploading {
            get {
                return ResourceManager.GetString("Uploading", Culture) ?? "Uploading";
            }
        }
        
        public static string Uploading_2 {
            get {
                return ResourceManager.GetString("Uploading_2", Culture) ?? "Uploading_2";
            }
        }
        
        public static string UseItWithButtonSetsThat {
            get {
                return ResourceManager.GetString("UseItWithButtonSetsThat", Culture) ?? "UseItWithButtonSetsThat";
            }
        }
        
        public static string UseProxy {
            get {
                return ResourceManager.GetString("UseProxy", Culture) ?? "UseProxy";
            }
        }
        
        public static string UsingSystemUsingSystemCollectionsGeneric {
            get {
                return ResourceManager.GetString("UsingSystemUsingSystemCollectionsGeneric", Culture) ?? "UsingSystemUsingSystemCollectionsGeneric";
            }
        }
        
        public static string V020IsReady {
            get {
                return ResourceManager.GetString("V020IsReady", Culture) ?? "V020IsReady";
            }
        }
        
        public static string V042ProductionCluster3 {
            get {
                return ResourceManager.GetString("V042ProductionCluster3", Culture) ?? "V042ProductionCluster3";
            }
        }
        
        public static string VariantAccentBarIconPlainSubtitleCollapses {
            get {
                return ResourceManager.GetString("VariantAccentBarIconPlainSubtitleCollapses", Culture) ?? "VariantAccentBarIconPlainSubtitleCollapses";
            }
        }
        
        public static string VerticalGroupForInputFormsDialogs {
            get {
                return ResourceManager.GetString("VerticalGroupForInputFormsDialogs", Culture) ?? "VerticalGroupForInputFormsDialogs";
            }
        }
        
        public static string VerticalIncludesStateError {
            get {
                return ResourceManager.GetString("VerticalIncludesStateError", Culture) ?? "VerticalIncludesStateError";
            }
        }
        
        public static string Video {
            get {
                return ResourceManager.GetString("Video", Culture) ?? "Video";
            }
        }
        
        public static string Vietnam {
            get {
                return ResourceManager.GetString("Vietnam", Culture) ?? "Vietnam";
            }
        }
        
        public static string View {
            get {
                return ResourceManager.GetString("View", Culture) ?? "View";
            }
        }
        
        public static string VSCodeStyleCommandPaletteTypeTo {
            get {
                return ResourceManager.GetString("VSCodeStyleCommandPaletteTypeTo", Culture) ?? "VSCodeStyleCommandPaletteTypeTo";
            }
        }
        
        public static string Waiting {
            get {
                return ResourceManager.GetString("Waiting", Culture) ?? "Waiting";
            }
        }
        
        public static string WarningCopyButton {
            get {
                return ResourceManager.GetString("WarningCopyButton", Culture) ?? "WarningCopyButton";
            }
        }
        
        public static string WarningErrorAutomaticallyShowACopy {
            get {
                return ResourceManager.GetString("WarningErrorAutomaticallyShowACopy", Culture) ?? "WarningErrorAutomaticallyShowACopy";
            }
        }
        
        public static string WebView2WrapperBindURLOrURI {
            get {
                return ResourceManager.GetString("WebView2WrapperBindURLOrURI", Culture) ?? "WebView2WrapperBindURLOrURI";
            }
        }
        
        public static string WheelToZoomDragToPan {
            get {
                return ResourceManager.GetString("WheelToZoomDragToPan", Culture) ?? "WheelToZoomDragToPan";
            }
        }
        
        public static string WithActions {
            get {
                return ResourceManager.GetString("WithActions", Culture) ?? "WithActions";
            }
        }
        
        public static string WithIcon {
            get {
                return ResourceManager.GetString("WithIcon", Culture) ?? "WithIcon";
            }
        }
        
        public static string WithShortcut {
            get {
                return ResourceManager.GetString("WithShortcut", Culture) ?? "WithShortcut";
            }
        }
        
        public static string XMountedDokan210 {
            get {
                return ResourceManager.GetString("XMountedDokan210", Culture) ?? "XMountedDokan210";
            }
        }
        
        public static string YeoksamDong {
            get {
                return ResourceManager.GetString("YeoksamDong", Culture) ?? "YeoksamDong";
            }
        }
        
        public static string ZoomIn {
            get {
                return ResourceManager.GetString("ZoomIn", Culture) ?? "ZoomIn";
            }
        }
        
        public static string ZoomOut {
            get {
                return ResourceManager.GetString("ZoomOut", Culture) ?? "ZoomOut";
            }
        }

        public static string InstPhase_Waiting { get { return ResourceManager.GetString("InstPhase_Waiting", Culture) ?? "InstPhase_Waiting"; } }
        public static string InstPhase_Downloading { get { return ResourceManager.GetString("InstPhase_Downloading", Culture) ?? "InstPhase_Downloading"; } }
        public static string InstPhase_Verifying { get { return ResourceManager.GetString("InstPhase_Verifying", Culture) ?? "InstPhase_Verifying"; } }
        public static string InstPhase_ClosingApp { get { return ResourceManager.GetString("InstPhase_ClosingApp", Culture) ?? "InstPhase_ClosingApp"; } }
        public static string InstPhase_ReplacingFiles { get { return ResourceManager.GetString("InstPhase_ReplacingFiles", Culture) ?? "InstPhase_ReplacingFiles"; } }
        public static string InstPhase_Confirming { get { return ResourceManager.GetString("InstPhase_Confirming", Culture) ?? "InstPhase_Confirming"; } }
        public static string InstPhase_Done { get { return ResourceManager.GetString("InstPhase_Done", Culture) ?? "InstPhase_Done"; } }
        public static string InstPhase_Failed { get { return ResourceManager.GetString("InstPhase_Failed", Culture) ?? "InstPhase_Failed"; } }
        public static string InstPhase_Canceled { get { return ResourceManager.GetString("InstPhase_Canceled", Culture) ?? "InstPhase_Canceled"; } }
        public static string InstPhase_RemainingFormat { get { return ResourceManager.GetString("InstPhase_RemainingFormat", Culture) ?? "InstPhase_RemainingFormat"; } }
        public static string InstPhase_FailedAtFormat { get { return ResourceManager.GetString("InstPhase_FailedAtFormat", Culture) ?? "InstPhase_FailedAtFormat"; } }
        public static string InstPhase_DurationHmFormat { get { return ResourceManager.GetString("InstPhase_DurationHmFormat", Culture) ?? "InstPhase_DurationHmFormat"; } }
        public static string InstPhase_DurationMsFormat { get { return ResourceManager.GetString("InstPhase_DurationMsFormat", Culture) ?? "InstPhase_DurationMsFormat"; } }
        public static string InstPhase_DurationSFormat { get { return ResourceManager.GetString("InstPhase_DurationSFormat", Culture) ?? "InstPhase_DurationSFormat"; } }
        public static string Inst_CanceledRolledBack { get { return ResourceManager.GetString("Inst_CanceledRolledBack", Culture) ?? "Inst_CanceledRolledBack"; } }
        public static string Inst_CanceledDownload { get { return ResourceManager.GetString("Inst_CanceledDownload", Culture) ?? "Inst_CanceledDownload"; } }
        public static string GameOrder_Title { get { return ResourceManager.GetString("GameOrder_Title", Culture) ?? "GameOrder_Title"; } }
        public static string GameOrder_Up { get { return ResourceManager.GetString("GameOrder_Up", Culture) ?? "GameOrder_Up"; } }
        public static string GameOrder_Down { get { return ResourceManager.GetString("GameOrder_Down", Culture) ?? "GameOrder_Down"; } }
        public static string GameOrder_Default { get { return ResourceManager.GetString("GameOrder_Default", Culture) ?? "GameOrder_Default"; } }
        public static string GameOrder_Hint { get { return ResourceManager.GetString("GameOrder_Hint", Culture) ?? "GameOrder_Hint"; } }
        public static string Dialog_TypeToConfirmFormat { get { return ResourceManager.GetString("Dialog_TypeToConfirmFormat", Culture) ?? "Dialog_TypeToConfirmFormat"; } }
}
}

namespace DorraTra.UI.Resources
{
    public static partial class Strings
    {
        public static string Core_Expr_PowArgs {
            get {
                return ResourceManager.GetString("Core_Expr_PowArgs", Culture) ?? "Core_Expr_PowArgs";
            }
        }
        
        public static string Core_Expr_RoundArgs {
            get {
                return ResourceManager.GetString("Core_Expr_RoundArgs", Culture) ?? "Core_Expr_RoundArgs";
            }
        }
        
        public static string Core_Expr_RoundDigits {
            get {
                return ResourceManager.GetString("Core_Expr_RoundDigits", Culture) ?? "Core_Expr_RoundDigits";
            }
        }
        
        public static string Core_Expr_TooDeepFormat {
            get {
                return ResourceManager.GetString("Core_Expr_TooDeepFormat", Culture) ?? "Core_Expr_TooDeepFormat";
            }
        }
        
        public static string Core_Expr_UnclosedCallFormat {
            get {
                return ResourceManager.GetString("Core_Expr_UnclosedCallFormat", Culture) ?? "Core_Expr_UnclosedCallFormat";
            }
        }
        
        public static string Core_Expr_UnexpectedCharFormat {
            get {
                return ResourceManager.GetString("Core_Expr_UnexpectedCharFormat", Culture) ?? "Core_Expr_UnexpectedCharFormat";
            }
        }
        
        public static string Core_Expr_UnexpectedEnd {
            get {
                return ResourceManager.GetString("Core_Expr_UnexpectedEnd", Culture) ?? "Core_Expr_UnexpectedEnd";
            }
        }
        
        public static string Core_Expr_UnknownFunctionFormat {
            get {
                return ResourceManager.GetString("Core_Expr_UnknownFunctionFormat", Culture) ?? "Core_Expr_UnknownFunctionFormat";
            }
        }
        
        public static string Core_Expr_UnknownNameFormat {
            get {
                return ResourceManager.GetString("Core_Expr_UnknownNameFormat", Culture) ?? "Core_Expr_UnknownNameFormat";
            }
        }
        
        public static string Core_Http_401 {
            get {
                return ResourceManager.GetString("Core_Http_401", Culture) ?? "Core_Http_401";
            }
        }
        
        public static string Core_Http_403 {
            get {
                return ResourceManager.GetString("Core_Http_403", Culture) ?? "Core_Http_403";
            }
        }
        
        public static string Core_Http_404 {
            get {
                return ResourceManager.GetString("Core_Http_404", Culture) ?? "Core_Http_404";
            }
        }
        
        public static string Core_Http_408 {
            get {
                return ResourceManager.GetString("Core_Http_408", Culture) ?? "Core_Http_408";
            }
        }
        
        public static string Core_Http_429 {
            get {
                return ResourceManager.GetString("Core_Http_429", Culture) ?? "Core_Http_429";
            }
        }
        
        public static string Core_Http_5xxFormat {
            get {
                return ResourceManager.GetString("Core_Http_5xxFormat", Culture) ?? "Core_Http_5xxFormat";
            }
        }
        
        public static string Core_Http_OtherFormat {
            get {
                return ResourceManager.GetString("Core_Http_OtherFormat", Culture) ?? "Core_Http_OtherFormat";
            }
        }
        
        public static string Core_Log_ReadFailedFormat {
            get {
                return ResourceManager.GetString("Core_Log_ReadFailedFormat", Culture) ?? "Core_Log_ReadFailedFormat";
            }
        }
        
        public static string Core_Pw_Fair {
            get {
                return ResourceManager.GetString("Core_Pw_Fair", Culture) ?? "Core_Pw_Fair";
            }
        }
        
        public static string Core_Pw_Strong {
            get {
                return ResourceManager.GetString("Core_Pw_Strong", Culture) ?? "Core_Pw_Strong";
            }
        }
        
        public static string Core_Pw_VeryStrong {
            get {
                return ResourceManager.GetString("Core_Pw_VeryStrong", Culture) ?? "Core_Pw_VeryStrong";
            }
        }
        
        public static string Core_Pw_VeryWeak {
            get {
                return ResourceManager.GetString("Core_Pw_VeryWeak", Culture) ?? "Core_Pw_VeryWeak";
            }
        }
        
        public static string Core_Pw_Weak {
            get {
                return ResourceManager.GetString("Core_Pw_Weak", Culture) ?? "Core_Pw_Weak";
            }
        }
        
        public static string CouldnTLoadThePage {
            get {
                return ResourceManager.GetString("CouldnTLoadThePage", Culture) ?? "CouldnTLoadThePage";
            }
        }
        
        public static string CrashDlg_Heading {
            get {
                return ResourceManager.GetString("CrashDlg_Heading", Culture) ?? "CrashDlg_Heading";
            }
        }
        
        public static string CrashDlg_HideDetails {
            get {
                return ResourceManager.GetString("CrashDlg_HideDetails", Culture) ?? "CrashDlg_HideDetails";
            }
        }
        
        public static string CrashDlg_Hint {
            get {
                return ResourceManager.GetString("CrashDlg_Hint", Culture) ?? "CrashDlg_Hint";
            }
        }
        
        public static string CrashDlg_OpenFolder {
            get {
                return ResourceManager.GetString("CrashDlg_OpenFolder", Culture) ?? "CrashDlg_OpenFolder";
            }
        }
        
        public static string CrashDlg_ShowDetails {
            get {
                return ResourceManager.GetString("CrashDlg_ShowDetails", Culture) ?? "CrashDlg_ShowDetails";
            }
        }
        
        public static string Ctx_CopyName {
            get {
                return ResourceManager.GetString("Ctx_CopyName", Culture) ?? "Ctx_CopyName";
            }
        }
        
        public static string Ctx_CopyPath {
            get {
                return ResourceManager.GetString("Ctx_CopyPath", Culture) ?? "Ctx_CopyPath";
            }
        }
        
        public static string Ctx_CopyValue {
            get {
                return ResourceManager.GetString("Ctx_CopyValue", Culture) ?? "Ctx_CopyValue";
            }
        }
        
        public static string Ctx_Duplicate {
            get {
                return ResourceManager.GetString("Ctx_Duplicate", Culture) ?? "Ctx_Duplicate";
            }
        }
        
        public static string Ctx_MoveDown {
            get {
                return ResourceManager.GetString("Ctx_MoveDown", Culture) ?? "Ctx_MoveDown";
            }
        }
        
        public static string Ctx_MoveUp {
            get {
                return ResourceManager.GetString("Ctx_MoveUp", Culture) ?? "Ctx_MoveUp";
            }
        }
        
        public static string Ctx_OpenLocation {
            get {
                return ResourceManager.GetString("Ctx_OpenLocation", Culture) ?? "Ctx_OpenLocation";
            }
        }
        
        public static string Ctx_Pin {
            get {
                return ResourceManager.GetString("Ctx_Pin", Culture) ?? "Ctx_Pin";
            }
        }
        
        public static string Ctx_Properties {
            get {
                return ResourceManager.GetString("Ctx_Properties", Culture) ?? "Ctx_Properties";
            }
        }
        
        public static string Ctx_Refresh {
            get {
                return ResourceManager.GetString("Ctx_Refresh", Culture) ?? "Ctx_Refresh";
            }
        }
        
        public static string Ctx_SingleOnly {
            get {
                return ResourceManager.GetString("Ctx_SingleOnly", Culture) ?? "Ctx_SingleOnly";
            }
        }
        
        public static string Ctx_Unpin {
            get {
                return ResourceManager.GetString("Ctx_Unpin", Culture) ?? "Ctx_Unpin";
            }
        }
        
        public static string CurrentChars {
            get {
                return ResourceManager.GetString("CurrentChars", Culture) ?? "CurrentChars";
            }
        }
        
        public static string CurrentPage3 {
            get {
                return ResourceManager.GetString("CurrentPage3", Culture) ?? "CurrentPage3";
            }
        }
        
        public static string Cut {
            get {
                return ResourceManager.GetString("Cut", Culture) ?? "Cut";
            }
        }
        
        public static string CzechRepublic {
            get {
                return ResourceManager.GetString("CzechRepublic", Culture) ?? "CzechRepublic";
            }
        }
        
        public static string DateModified {
            get {
                return ResourceManager.GetString("DateModified", Culture) ?? "DateModified";
            }
        }
        
        public static string DecompressionFailedCRCMismatch {
            get {
                return ResourceManager.GetString("DecompressionFailedCRCMismatch", Culture) ?? "DecompressionFailedCRCMismatch";
            }
        }
        
        public static string DefaultBorderedCardMainlyForGrouping {
            get {
                return ResourceManager.GetString("DefaultBorderedCardMainlyForGrouping", Culture) ?? "DefaultBorderedCardMainlyForGrouping";
            }
        }
        
        public static string DefaultEnvironment {
            get {
                return ResourceManager.GetString("DefaultEnvironment", Culture) ?? "DefaultEnvironment";
            }
        }
        
        public static string DefaultMiniWindow {
            get {
                return ResourceManager.GetString("DefaultMiniWindow", Culture) ?? "DefaultMiniWindow";
            }
        }
        
        public static string DefaultOutOf5 {
            get {
                return ResourceManager.GetString("DefaultOutOf5", Culture) ?? "DefaultOutOf5";
            }
        }
        
        public static string DefaultTooltip {
            get {
                return ResourceManager.GetString("DefaultTooltip", Culture) ?? "DefaultTooltip";
            }
        }
        
        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", Culture) ?? "Delete";
            }
        }
        
        public static string DeletedSimulated {
            get {
                return ResourceManager.GetString("DeletedSimulated", Culture) ?? "DeletedSimulated";
            }
        }
        
        public static string DeleteHost {
            get {
                return ResourceManager.GetString("DeleteHost", Culture) ?? "DeleteHost";
            }
        }
        
        public static string Denmark {
            get {
                return ResourceManager.GetString("Denmark", Culture) ?? "Denmark";
            }
        }
        
        public static string Density_Comfortable {
            get {
                return ResourceManager.GetString("Density_Comfortable", Culture) ?? "Density_Comfortable";
            }
        }
        
        public static string Density_Compact {
            get {
                return ResourceManager.GetString("Density_Compact", Culture) ?? "Density_Compact";
            }
        }
        
        public static string Density_Header {
            get {
                return ResourceManager.GetString("Density_Header", Culture) ?? "Density_Header";
            }
        }
        
        public static string Density_Tooltip {
            get {
                return ResourceManager.GetString("Density_Tooltip", Culture) ?? "Density_Tooltip";
            }
        }
        
        public static string DeployComplete {
            get {
                return ResourceManager.GetString("DeployComplete", Culture) ?? "DeployComplete";
            }
        }
        
        public static string DescriptionMultiline {
            get {
                return ResourceManager.GetString("DescriptionMultiline", Culture) ?? "DescriptionMultiline";
            }
        }
        
        public static string DesignSystemShowcasePickACategory {
            get {
                return ResourceManager.GetString("DesignSystemShowcasePickACategory", Culture) ?? "DesignSystemShowcasePickACategory";
            }
        }
        
        public static string Desktop {
            get {
                return ResourceManager.GetString("Desktop", Culture) ?? "Desktop";
            }
        }
        
        public static string DestructiveConfirmRed {
            get {
                return ResourceManager.GetString("DestructiveConfirmRed", Culture) ?? "DestructiveConfirmRed";
            }
        }
        
        public static string Details {
            get {
                return ResourceManager.GetString("Details", Culture) ?? "Details";
            }
        }
        
        public static string Details_DateCreated {
            get {
                return ResourceManager.GetString("Details_DateCreated", Culture) ?? "Details_DateCreated";
            }
        }
        
        public static string Details_Dimensions {
            get {
                return ResourceManager.GetString("Details_Dimensions", Culture) ?? "Details_Dimensions";
            }
        }
        
        public static string Details_Duration {
            get {
                return ResourceManager.GetString("Details_Duration", Culture) ?? "Details_Duration";
            }
        }
        
        public static string Details_FolderItemsFormat {
            get {
                return ResourceManager.GetString("Details_FolderItemsFormat", Culture) ?? "Details_FolderItemsFormat";
            }
        }
        
        public static string Details_FrameRate {
            get {
                return ResourceManager.GetString("Details_FrameRate", Culture) ?? "Details_FrameRate";
            }
        }
        
        public static string Details_FrameRateFormat {
            get {
                return ResourceManager.GetString("Details_FrameRateFormat", Culture) ?? "Details_FrameRateFormat";
            }
        }
        
        public static string Details_FrameSize {
            get {
                return ResourceManager.GetString("Details_FrameSize", Culture) ?? "Details_FrameSize";
            }
        }
        
        public static string Details_ItemsSelectedFormat {
            get {
                return ResourceManager.GetString("Details_ItemsSelectedFormat", Culture) ?? "Details_ItemsSelectedFormat";
            }
        }
        
        public static string Details_TotalSize {
            get {
                return ResourceManager.GetString("Details_TotalSize", Culture) ?? "Details_TotalSize";
            }
        }
        
        public static string Details_TotalSizeFormat {
            get {
                return ResourceManager.GetString("Details_TotalSizeFormat", Culture) ?? "Details_TotalSizeFormat";
            }
        }
        
        public static string Diff_TooLargeFormat {
            get {
                return ResourceManager.GetString("Diff_TooLargeFormat", Culture) ?? "Diff_TooLargeFormat";
            }
        }
        
        public static string Disconnected {
            get {
                return ResourceManager.GetString("Disconnected", Culture) ?? "Disconnected";
            }
        }
        
        public static string DiskSpaceIsRunningLow {
            get {
                return ResourceManager.GetString("DiskSpaceIsRunningLow", Culture) ?? "DiskSpaceIsRunningLow";
            }
        }
        
        public static string DisplaySettings {
            get {
                return ResourceManager.GetString("DisplaySettings", Culture) ?? "DisplaySettings";
            }
        }
        
        public static string DisplaysLiveAppEventsLevelCategory {
            get {
                return ResourceManager.GetString("DisplaysLiveAppEventsLevelCategory", Culture) ?? "DisplaysLiveAppEventsLevelCategory";
            }
        }
        
        public static string Documents {
            get {
                return ResourceManager.GetString("Documents", Culture) ?? "Documents";
            }
        }
        
        public static string Done {
            get {
                return ResourceManager.GetString("Done", Culture) ?? "Done";
            }
        }
        
        public static string Done_2 {
            get {
                return ResourceManager.GetString("Done_2", Culture) ?? "Done_2";
            }
        }
        
        public static string DontAskAgain {
            get {
                return ResourceManager.GetString("DontAskAgain", Culture) ?? "DontAskAgain";
            }
        }
        
        public static string Download {
            get {
                return ResourceManager.GetString("Download", Culture) ?? "Download";
            }
        }
        
        public static string DragAFileOrPressUpload {
            get {
                return ResourceManager.GetString("DragAFileOrPressUpload", Culture) ?? "DragAFileOrPressUpload";
            }
        }
        
        public static string DragFilesHere {
            get {
                return ResourceManager.GetString("DragFilesHere", Culture) ?? "DragFilesHere";
            }
        }
        
        public static string DragFilesToCompress {
            get {
                return ResourceManager.GetString("DragFilesToCompress", Culture) ?? "DragFilesToCompress";
            }
        }
        
        public static string DragGhostGhostFollowingTheCursorWhile {
            get {
                return ResourceManager.GetString("DragGhostGhostFollowingTheCursorWhile", Culture) ?? "DragGhostGhostFollowingTheCursorWhile";
            }
        }
        
        public static string DragTheItemsBelowATranslucent {
            get {
                return ResourceManager.GetString("DragTheItemsBelowATranslucent", Culture) ?? "DragTheItemsBelowATranslucent";
            }
        }
        
        public static string DrawerMode {
            get {
                return ResourceManager.GetString("DrawerMode", Culture) ?? "DrawerMode";
            }
        }
        
        public static string DroppedFilePathsWillAppearHere {
            get {
                return ResourceManager.GetString("DroppedFilePathsWillAppearHere", Culture) ?? "DroppedFilePathsWillAppearHere";
            }
        }
        
        public static string EachButtonBarCanBeToggled {
            get {
                return ResourceManager.GetString("EachButtonBarCanBeToggled", Culture) ?? "EachButtonBarCanBeToggled";
            }
        }
        
        public static string Edit {
            get {
                return ResourceManager.GetString("Edit", Culture) ?? "Edit";
            }
        }
        
        public static string EditColor {
            get {
                return ResourceManager.GetString("EditColor", Culture) ?? "EditColor";
            }
        }
        
        public static string EditModeIsReadOnlyFalse {
            get {
                return ResourceManager.GetString("EditModeIsReadOnlyFalse", Culture) ?? "EditModeIsReadOnlyFalse";
            }
        }
        
        public static string EGGuard {
            get {
                return ResourceManager.GetString("EGGuard", Culture) ?? "EGGuard";
            }
        }
        
        public static string EmailAndName {
            get {
                return ResourceManager.GetString("EmailAndName", Culture) ?? "EmailAndName";
            }
        }
        
        public static string Empty {
            get {
                return ResourceManager.GetString("Empty", Culture) ?? "Empty";
            }
        }
        
        public static string Empty_2 {
            get {
                return ResourceManager.GetString("Empty_2", Culture) ?? "Empty_2";
            }
        }
        
        public static string EmptyDrop {
            get {
                return ResourceManager.GetString("EmptyDrop", Culture) ?? "EmptyDrop";
            }
        }
        
        public static string EmptyFieldPlaceholderShown {
            get {
                return ResourceManager.GetString("EmptyFieldPlaceholderShown", Culture) ?? "EmptyFieldPlaceholderShown";
            }
        }
        
        public static string EmptyFile {
            get {
                return ResourceManager.GetString("EmptyFile", Culture) ?? "EmptyFile";
            }
        }
        
        public static string EmptyStateEmptyListScreen {
            get {
                return ResourceManager.GetString("EmptyStateEmptyListScreen", Culture) ?? "EmptyStateEmptyListScreen";
            }
        }
        
        public static string EnterAName {
            get {
                return ResourceManager.GetString("EnterAName", Culture) ?? "EnterAName";
            }
        }
        
        public static string EnterYourPasswordToContinue {
            get {
                return ResourceManager.GetString("EnterYourPasswordToContinue", Culture) ?? "EnterYourPasswordToContinue";
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", Culture) ?? "Error";
            }
        }
        
        public static string ErrorCopyButton {
            get {
                return ResourceManager.GetString("ErrorCopyButton", Culture) ?? "ErrorCopyButton";
            }
        }
        
        public static string ErrorInPanel {
            get {
                return ResourceManager.GetString("ErrorInPanel", Culture) ?? "ErrorInPanel";
            }
        }
        
        public static string ErrorsOnly {
            get {
                return ResourceManager.GetString("ErrorsOnly", Culture) ?? "ErrorsOnly";
            }
        }
        
        public static string Exception {
            get {
                return ResourceManager.GetString("Exception", Culture) ?? "Exception";
            }
        }
        
        public static string ExceptionThrownSystemIOIOExceptionFile {
            get {
                return ResourceManager.GetString("ExceptionThrownSystemIOIOExceptionFile", Culture) ?? "ExceptionThrownSystemIOIOExceptionFile";
            }
        }
        
        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", Culture) ?? "Exit";
            }
        }
        
        public static string Explorer_ActionFailedFormat {
            get {
                return ResourceManager.GetString("Explorer_ActionFailedFormat", Culture) ?? "Explorer_ActionFailedFormat";
            }
        }
        
        public static string Explorer_CopyCurrentFolderPath {
            get {
                return ResourceManager.GetString("Explorer_CopyCurrentFolderPath", Culture) ?? "Explorer_CopyCurrentFolderPath";
            }
        }
        
        public static string Explorer_CopyPath {
            get {
                return ResourceManager.GetString("Explorer_CopyPath", Culture) ?? "Explorer_CopyPath";
            }
        }
        
        public static string Explorer_DeleteManyConfirmFormat {
            get {
                return ResourceManager.GetString("Explorer_DeleteManyConfirmFormat", Culture) ?? "Explorer_DeleteManyConfirmFormat";
            }
        }
        
        public static string Explorer_DeleteOneConfirmFormat {
            get {
                return ResourceManager.GetString("Explorer_DeleteOneConfirmFormat", Culture) ?? "Explorer_DeleteOneConfirmFormat";
            }
        }
        
        public static string Explorer_DeletePermanently {
            get {
                return ResourceManager.GetString("Explorer_DeletePermanently", Culture) ?? "Explorer_DeletePermanently";
            }
        }
        
        public static string Explorer_DetailsPane {
            get {
                return ResourceManager.GetString("Explorer_DetailsPane", Culture) ?? "Explorer_DetailsPane";
            }
        }
        
        public static string Explorer_DetailsPaneTip {
            get {
                return ResourceManager.GetString("Explorer_DetailsPaneTip", Culture) ?? "Explorer_DetailsPaneTip";
            }
        }
        
        public static string Explorer_Duplicate {
            get {
                return ResourceManager.GetString("Explorer_Duplicate", Culture) ?? "Explorer_Duplicate";
            }
        }
        
        public static string Explorer_EnterFileName {
            get {
                return ResourceManager.GetString("Explorer_EnterFileName", Culture) ?? "Explorer_EnterFileName";
            }
        }
        
        public static string Explorer_EnterNewName {
            get {
                return ResourceManager.GetString("Explorer_EnterNewName", Culture) ?? "Explorer_EnterNewName";
            }
        }
        
        public static string Explorer_FolderAccessDeniedFormat {
            get {
                return ResourceManager.GetString("Explorer_FolderAccessDeniedFormat", Culture) ?? "Explorer_FolderAccessDeniedFormat";
            }
        }
        
        public static string Explorer_FolderReadFailedFormat {
            get {
                return ResourceManager.GetString("Explorer_FolderReadFailedFormat", Culture) ?? "Explorer_FolderReadFailedFormat";
            }
        }
        
        public static string Explorer_HiddenItems {
            get {
                return ResourceManager.GetString("Explorer_HiddenItems", Culture) ?? "Explorer_HiddenItems";
            }
        }
        
        public static string Explorer_InvalidNameFormat {
            get {
                return ResourceManager.GetString("Explorer_InvalidNameFormat", Culture) ?? "Explorer_InvalidNameFormat";
            }
        }
        
        public static string Explorer_ItemCountActionFormat {
            get {
                return ResourceManager.GetString("Explorer_ItemCountActionFormat", Culture) ?? "Explorer_ItemCountActionFormat";
            }
        }
        
        public static string Explorer_NameAlreadyExistsFormat {
            get {
                return ResourceManager.GetString("Explorer_NameAlreadyExistsFormat", Culture) ?? "Explorer_NameAlreadyExistsFormat";
            }
        }
        
        public static string Explorer_NewTextDocument {
            get {
                return ResourceManager.GetString("Explorer_NewTextDocument", Culture) ?? "Explorer_NewTextDocument";
            }
        }
        
        public static string Explorer_NewTextDocumentDefaultName {
            get {
                return ResourceManager.GetString("Explorer_NewTextDocumentDefaultName", Culture) ?? "Explorer_NewTextDocumentDefaultName";
            }
        }
        
        public static string Explorer_NotAllowedForRoot {
            get {
                return ResourceManager.GetString("Explorer_NotAllowedForRoot", Culture) ?? "Explorer_NotAllowedForRoot";
            }
        }
        
        public static string Explorer_OpenInNewWindow {
            get {
                return ResourceManager.GetString("Explorer_OpenInNewWindow", Culture) ?? "Explorer_OpenInNewWindow";
            }
        }
        
        public static string Explorer_OpenTerminalHere {
            get {
                return ResourceManager.GetString("Explorer_OpenTerminalHere", Culture) ?? "Explorer_OpenTerminalHere";
            }
        }
        
        public static string Explorer_OpenWith {
            get {
                return ResourceManager.GetString("Explorer_OpenWith", Culture) ?? "Explorer_OpenWith";
            }
        }
        
        public static string Explorer_PreviewPane {
            get {
                return ResourceManager.GetString("Explorer_PreviewPane", Culture) ?? "Explorer_PreviewPane";
            }
        }
        
        public static string Explorer_PreviewPaneTip {
            get {
                return ResourceManager.GetString("Explorer_PreviewPaneTip", Culture) ?? "Explorer_PreviewPaneTip";
            }
        }
        
        public static string Explorer_Properties {
            get {
                return ResourceManager.GetString("Explorer_Properties", Culture) ?? "Explorer_Properties";
            }
        }
        
        public static string Explorer_Show {
            get {
                return ResourceManager.GetString("Explorer_Show", Culture) ?? "Explorer_Show";
            }
        }
        
        public static string Explorer_ShowFileExtensions {
            get {
                return ResourceManager.GetString("Explorer_ShowFileExtensions", Culture) ?? "Explorer_ShowFileExtensions";
            }
        }
        
        public static string Explorer_ShowHiddenItems {
            get {
                return ResourceManager.GetString("Explorer_ShowHiddenItems", Culture) ?? "Explorer_ShowHiddenItems";
            }
        }
        
        public static string Explorer_SortAscending {
            get {
                return ResourceManager.GetString("Explorer_SortAscending", Culture) ?? "Explorer_SortAscending";
            }
        }
        
        public static string Explorer_SortBy {
            get {
                return ResourceManager.GetString("Explorer_SortBy", Culture) ?? "Explorer_SortBy";
            }
        }
        
        public static string Explorer_SortDescending {
            get {
                return ResourceManager.GetString("Explorer_SortDescending", Culture) ?? "Explorer_SortDescending";
            }
        }
        
        public static string Explorer_View_Content {
            get {
                return ResourceManager.GetString("Explorer_View_Content", Culture) ?? "Explorer_View_Content";
            }
        }
        
        public static string Explorer_View_Details {
            get {
                return ResourceManager.GetString("Explorer_View_Details", Culture) ?? "Explorer_View_Details";
            }
        }
        
        public static string Explorer_View_ExtraLargeIcons {
            get {
                return ResourceManager.GetString("Explorer_View_ExtraLargeIcons", Culture) ?? "Explorer_View_ExtraLargeIcons";
            }
        }
        
        public static string Explorer_View_LargeIcons {
            get {
                return ResourceManager.GetString("Explorer_View_LargeIcons", Culture) ?? "Explorer_View_LargeIcons";
            }
        }
        
        public static string Explorer_View_List {
            get {
                return ResourceManager.GetString("Explorer_View_List", Culture) ?? "Explorer_View_List";
            }
        }
        
        public static string Explorer_View_MediumIcons {
            get {
                return ResourceManager.GetString("Explorer_View_MediumIcons", Culture) ?? "Explorer_View_MediumIcons";
            }
        }
        
        public static string Explorer_View_SmallIcons {
            get {
                return ResourceManager.GetString("Explorer_View_SmallIcons", Culture) ?? "Explorer_View_SmallIcons";
            }
        }
        
        public static string Explorer_View_Tiles {
            get {
                return ResourceManager.GetString("Explorer_View_Tiles", Culture) ?? "Explorer_View_Tiles";
            }
        }
        
        public static string Explorer_ViewButtonTip {
            get {
                return ResourceManager.GetString("Explorer_ViewButtonTip", Culture) ?? "Explorer_ViewButtonTip";
            }
        }
        
        public static string ExportDemo {
            get {
                return ResourceManager.GetString("ExportDemo", Culture) ?? "ExportDemo";
            }
        }
        
        public static string Failed {
            get {
                return ResourceManager.GetString("Failed", Culture) ?? "Failed";
            }
        }
        
        public static string Favorites {
            get {
                return ResourceManager.GetString("Favorites", Culture) ?? "Favorites";
            }
        }
        
        public static string Favorites_2 {
            get {
                return ResourceManager.GetString("Favorites_2", Culture) ?? "Favorites_2";
            }
        }
        
        public static string Feedback {
            get {
                return ResourceManager.GetString("Feedback", Culture) ?? "Feedback";
            }
        }
        
        public static string File {
            get {
                return ResourceManager.GetString("File", Culture) ?? "File";
            }
        }
        
        public static string File_2 {
            get {
                return ResourceManager.GetString("File_2", Culture) ?? "File_2";
            }
        }
        
        public static string FileCompressionComplete {
            get {
                return ResourceManager.GetString("FileCompressionComplete", Culture) ?? "FileCompressionComplete";
            }
        }
        
        public static string FileExplorerRealWindowsShellIcons {
            get {
                return ResourceManager.GetString("FileExplorerRealWindowsShellIcons", Culture) ?? "FileExplorerRealWindowsShellIcons";
            }
        }
        
        public static string FileName {
            get {
                return ResourceManager.GetString("FileName", Culture) ?? "FileName";
            }
        }
        
        public static string FileName_2 {
            get {
                return ResourceManager.GetString("FileName_2", Culture) ?? "FileName_2";
            }
        }
        
        public static string FileNameS {
            get {
                return ResourceManager.GetString("FileNameS", Culture) ?? "FileNameS";
            }
        }
        
        public static string FilePicker_FileNotFoundFormat {
            get {
                return ResourceManager.GetString("FilePicker_FileNotFoundFormat", Culture) ?? "FilePicker_FileNotFoundFormat";
            }
        }
        
        public static string FilePicker_FolderNotFoundFormat {
            get {
                return ResourceManager.GetString("FilePicker_FolderNotFoundFormat", Culture) ?? "FilePicker_FolderNotFoundFormat";
            }
        }
        
        public static string FilePicker_InvalidNameFormat {
            get {
                return ResourceManager.GetString("FilePicker_InvalidNameFormat", Culture) ?? "FilePicker_InvalidNameFormat";
            }
        }
        
        public static string FilePicker_OverwriteConfirmFormat {
            get {
                return ResourceManager.GetString("FilePicker_OverwriteConfirmFormat", Culture) ?? "FilePicker_OverwriteConfirmFormat";
            }
        }
        
        public static string FilePicker_RememberLastLocation {
            get {
                return ResourceManager.GetString("FilePicker_RememberLastLocation", Culture) ?? "FilePicker_RememberLastLocation";
            }
        }
        
        public static string FilePicker_RememberLastLocationTip {
            get {
                return ResourceManager.GetString("FilePicker_RememberLastLocationTip", Culture) ?? "FilePicker_RememberLastLocationTip";
            }
        }
        
        public static string FilePreview_PreviewBytesFormat {
            get {
                return ResourceManager.GetString("FilePreview_PreviewBytesFormat", Culture) ?? "FilePreview_PreviewBytesFormat";
            }
        }
        
        public static string FilePreview_TooLarge {
            get {
                return ResourceManager.GetString("FilePreview_TooLarge", Culture) ?? "FilePreview_TooLarge";
            }
        }
        
        public static string FilePreview_TotalBytesFormat {
            get {
                return ResourceManager.GetString("FilePreview_TotalBytesFormat", Culture) ?? "FilePreview_TotalBytesFormat";
            }
        }
        
        public static string FilePreviewTextImageHex {
            get {
                return ResourceManager.GetString("FilePreviewTextImageHex", Culture) ?? "FilePreviewTextImageHex";
            }
        }
        
        public static string FileUploadComplete {
            get {
                return ResourceManager.GetString("FileUploadComplete", Culture) ?? "FileUploadComplete";
            }
        }
        
        public static string Finland {
            get {
                return ResourceManager.GetString("Finland", Culture) ?? "Finland";
            }
        }
        
        public static string FireError {
            get {
                return ResourceManager.GetString("FireError", Culture) ?? "FireError";
            }
        }
        
        public static string FireNotice {
            get {
                return ResourceManager.GetString("FireNotice", Culture) ?? "FireNotice";
            }
        }
        
        public static string FireSuccess {
            get {
                return ResourceManager.GetString("FireSuccess", Culture) ?? "FireSuccess";
            }
        }
        
        public static string FireWarning {
            get {
                return ResourceManager.GetString("FireWarning", Culture) ?? "FireWarning";
            }
        }
        
        public static string FitToScreen {
            get {
                return ResourceManager.GetString("FitToScreen", Culture) ?? "FitToScreen";
            }
        }
        
        public static string FixedSizeNoResize {
            get {
                return ResourceManager.GetString("FixedSizeNoResize", Culture) ?? "FixedSizeNoResize";
            }
        }
        
        public static string FixedSizeNotice {
            get {
                return ResourceManager.GetString("FixedSizeNotice", Culture) ?? "FixedSizeNotice";
            }
        }
        
        public static string FlowDock_DockBack {
            get {
                return ResourceManager.GetString("FlowDock_DockBack", Culture) ?? "FlowDock_DockBack";
            }
        }
        
        public static string FlowDock_DockBackTip {
            get {
                return ResourceManager.GetString("FlowDock_DockBackTip", Culture) ?? "FlowDock_DockBackTip";
            }
        }
    }
}

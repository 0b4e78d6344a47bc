namespace DorraTra.UI.Resources;


/// <summary>발견된 한글 XAML 텍스트를 위한 강타입 리소스 접근자.
/// 생성일 4/25/2026 5:30:42 PM.</summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Extract-I18nXamlText.ps1", "1.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
public static partial class Strings
{
    static global::System.Resources.ResourceManager? _rm;

    public static global::System.Resources.ResourceManager ResourceManager =>
        _rm ?? (_rm = new global::System.Resources.ResourceManager(
            "DorraTra.UI.Resources.Strings",
            typeof(Strings).Assembly));

    public static global::System.Globalization.CultureInfo? Culture { get; set; }

    /// <summary>Looks up a localized string similar to 05 of 10 steps.</summary>
    public static string _05StepOutOf10 =>
        ResourceManager.GetString("_05StepOutOf10", Culture) ?? "_05StepOutOf10";

    /// <summary>Looks up a localized string similar to 100MB / 100MB (Complete).</summary>
    public static string _100MB100MBComplete =>
        ResourceManager.GetString("_100MB100MBComplete", Culture) ?? "_100MB100MBComplete";

    /// <summary>Looks up a localized string similar to 1.2 changed files detected.</summary>
    public static string _12ChangedFilesDetected =>
        ResourceManager.GetString("_12ChangedFilesDetected", Culture) ?? "_12ChangedFilesDetected";

    /// <summary>Looks up a localized string similar to _1 min.</summary>
    public static string _1Min =>
        ResourceManager.GetString("_1Min", Culture) ?? "_1Min";

    /// <summary>Looks up a localized string similar to _30 sec.</summary>
    public static string _30Sec =>
        ResourceManager.GetString("_30Sec", Culture) ?? "_30Sec";

    /// <summary>Looks up a localized string similar to _4-digit PIN.</summary>
    public static string _4DigitPIN =>
        ResourceManager.GetString("_4DigitPIN", Culture) ?? "_4DigitPIN";

    /// <summary>Looks up a localized string similar to _5 min.</summary>
    public static string _5Min =>
        ResourceManager.GetString("_5Min", Culture) ?? "_5Min";

    /// <summary>Looks up a localized string similar to _6-Alphanumeric chars.</summary>
    public static string _6AlphanumericChars =>
        ResourceManager.GetString("_6AlphanumericChars", Culture) ?? "_6AlphanumericChars";

    /// <summary>Looks up a localized string similar to _Edit.</summary>
    public static string _Edit =>
        ResourceManager.GetString("_Edit", Culture) ?? "_Edit";

    /// <summary>Looks up a localized string similar to _File.</summary>
    public static string _File =>
        ResourceManager.GetString("_File", Culture) ?? "_File";

    /// <summary>Looks up a localized string similar to _Help.</summary>
    public static string _Help =>
        ResourceManager.GetString("_Help", Culture) ?? "_Help";

    /// <summary>Looks up a localized string similar to _Name.</summary>
    public static string _Name =>
        ResourceManager.GetString("_Name", Culture) ?? "_Name";

    /// <summary>Looks up a localized string similar to _View.</summary>
    public static string _View =>
        ResourceManager.GetString("_View", Culture) ?? "_View";

    /// <summary>Looks up a localized string similar to 32-char alphanumeric issued by DorraTra admin.</summary>
    public static string A32CharAlphanumericIssuedBy =>
        ResourceManager.GetString("A32CharAlphanumericIssuedBy", Culture) ?? "A32CharAlphanumericIssuedBy";

    /// <summary>Looks up a localized string similar to Accent + Pin Focus Animation Demo.</summary>
    public static string AccentPinDemo =>
        ResourceManager.GetString("AccentPinDemo", Culture) ?? "AccentPinDemo";

    /// <summary>Looks up a localized string similar to Accent stripe + pin.</summary>
    public static string AccentStripePin =>
        ResourceManager.GetString("AccentStripePin", Culture) ?? "AccentStripePin";

    /// <summary>Looks up a localized string similar to Accepted extensions whitelist. Drag highlights the entire drop zone border when the dragged file extension matches.</summary>
    public static string AcceptedExtensionsWhitelistsDragHighlightsThe =>
        ResourceManager.GetString("AcceptedExtensionsWhitelistsDragHighlightsThe", Culture) ?? "AcceptedExtensionsWhitelistsDragHighlightsThe";

    /// <summary>Looks up a localized string similar to Access denied.</summary>
    public static string AccessDenied =>
        ResourceManager.GetString("AccessDenied", Culture) ?? "AccessDenied";

    /// <summary>Looks up a localized string similar to Account.</summary>
    public static string Acct_Account =>
        ResourceManager.GetString("Acct_Account", Culture) ?? "Acct_Account";

    /// <summary>Looks up a localized string similar to Currently signed in (click to change profile).</summary>
    public static string Acct_SignedInTip =>
        ResourceManager.GetString("Acct_SignedInTip", Culture) ?? "Acct_SignedInTip";

    /// <summary>Looks up a localized string similar to Sign in.</summary>
    public static string Acct_SignIn =>
        ResourceManager.GetString("Acct_SignIn", Culture) ?? "Acct_SignIn";

    /// <summary>Looks up a localized string similar to Sign out.</summary>
    public static string Acct_SignOut =>
        ResourceManager.GetString("Acct_SignOut", Culture) ?? "Acct_SignOut";

    /// <summary>Looks up a localized string similar to {0} (click to change profile)&#xD;&#xA;{1}&#xD;&#xA;Sign out clears the saved login and returns to the login screen.</summary>
    public static string Acct_UserTipFormat =>
        ResourceManager.GetString("Acct_UserTipFormat", Culture) ?? "Acct_UserTipFormat";

    public static string Acct_Info =>
        ResourceManager.GetString("Acct_Info", Culture) ?? "Acct_Info";

    public static string Acct_InfoFormat =>
        ResourceManager.GetString("Acct_InfoFormat", Culture) ?? "Acct_InfoFormat";

    public static string Login_KeepSignedIn =>
        ResourceManager.GetString("Login_KeepSignedIn", Culture) ?? "Login_KeepSignedIn";

    public static string Menu_SettingsEllipsis =>
        ResourceManager.GetString("Menu_SettingsEllipsis", Culture) ?? "Menu_SettingsEllipsis";

    public static string NavGroup_ExpandTip =>
        ResourceManager.GetString("NavGroup_ExpandTip", Culture) ?? "NavGroup_ExpandTip";

    public static string NavGroup_CollapseTip =>
        ResourceManager.GetString("NavGroup_CollapseTip", Culture) ?? "NavGroup_CollapseTip";

    public static string Acct_OfflinePass =>
        ResourceManager.GetString("Acct_OfflinePass", Culture) ?? "Acct_OfflinePass";

    public static string Acct_OfflinePassUntilFormat =>
        ResourceManager.GetString("Acct_OfflinePassUntilFormat", Culture) ?? "Acct_OfflinePassUntilFormat";

    public static string Acct_OfflinePassUnlimited =>
        ResourceManager.GetString("Acct_OfflinePassUnlimited", Culture) ?? "Acct_OfflinePassUnlimited";

    public static string Acct_OfflinePassServerOff =>
        ResourceManager.GetString("Acct_OfflinePassServerOff", Culture) ?? "Acct_OfflinePassServerOff";

    public static string OfflinePass_AddButton =>
        ResourceManager.GetString("OfflinePass_AddButton", Culture) ?? "OfflinePass_AddButton";

    public static string OfflinePass_PickTitle =>
        ResourceManager.GetString("OfflinePass_PickTitle", Culture) ?? "OfflinePass_PickTitle";

    public static string OfflinePass_FileFilter =>
        ResourceManager.GetString("OfflinePass_FileFilter", Culture) ?? "OfflinePass_FileFilter";

    public static string OfflinePass_PasswordPromptFormat =>
        ResourceManager.GetString("OfflinePass_PasswordPromptFormat", Culture) ?? "OfflinePass_PasswordPromptFormat";

    public static string OfflinePass_WrongPassword =>
        ResourceManager.GetString("OfflinePass_WrongPassword", Culture) ?? "OfflinePass_WrongPassword";

    public static string OfflinePass_BadFormat =>
        ResourceManager.GetString("OfflinePass_BadFormat", Culture) ?? "OfflinePass_BadFormat";

    public static string OfflinePass_BadSignature =>
        ResourceManager.GetString("OfflinePass_BadSignature", Culture) ?? "OfflinePass_BadSignature";

    public static string OfflinePass_WrongAppFormat =>
        ResourceManager.GetString("OfflinePass_WrongAppFormat", Culture) ?? "OfflinePass_WrongAppFormat";

    public static string OfflinePass_Expired =>
        ResourceManager.GetString("OfflinePass_Expired", Culture) ?? "OfflinePass_Expired";

    public static string OfflinePass_Revoked =>
        ResourceManager.GetString("OfflinePass_Revoked", Culture) ?? "OfflinePass_Revoked";

    public static string OfflinePass_ReadFailedFormat =>
        ResourceManager.GetString("OfflinePass_ReadFailedFormat", Culture) ?? "OfflinePass_ReadFailedFormat";

    public static string OfflinePass_Accepted =>
        ResourceManager.GetString("OfflinePass_Accepted", Culture) ?? "OfflinePass_Accepted";

    public static string OfflinePass_RemovedRevoked =>
        ResourceManager.GetString("OfflinePass_RemovedRevoked", Culture) ?? "OfflinePass_RemovedRevoked";

    /// <summary>Looks up a localized string similar to Actual Size.</summary>
    public static string ActualSize =>
        ResourceManager.GetString("ActualSize", Culture) ?? "ActualSize";

    /// <summary>Looks up a localized string similar to Add Debug.</summary>
    public static string AddDebug =>
        ResourceManager.GetString("AddDebug", Culture) ?? "AddDebug";

    /// <summary>Looks up a localized string similar to Add Error.</summary>
    public static string AddError =>
        ResourceManager.GetString("AddError", Culture) ?? "AddError";

    /// <summary>Looks up a localized string similar to Add Info.</summary>
    public static string AddInfo =>
        ResourceManager.GetString("AddInfo", Culture) ?? "AddInfo";

    /// <summary>Looks up a localized string similar to Additional settings appear here when the host wires an OptionsContent provider.</summary>
    public static string AdditionalSettingsAppearHereWhenThe =>
        ResourceManager.GetString("AdditionalSettingsAppearHereWhenThe", Culture) ?? "AdditionalSettingsAppearHereWhenThe";

    /// <summary>Looks up a localized string similar to Address or Search.</summary>
    public static string AddressOrSearch =>
        ResourceManager.GetString("AddressOrSearch", Culture) ?? "AddressOrSearch";

    /// <summary>Looks up a localized string similar to Add Success.</summary>
    public static string AddSuccess =>
        ResourceManager.GetString("AddSuccess", Culture) ?? "AddSuccess";

    /// <summary>Looks up a localized string similar to Add to Favorites.</summary>
    public static string AddToFavorites =>
        ResourceManager.GetString("AddToFavorites", Culture) ?? "AddToFavorites";

    /// <summary>Looks up a localized string similar to Add Warning.</summary>
    public static string AddWarning =>
        ResourceManager.GetString("AddWarning", Culture) ?? "AddWarning";

    /// <summary>Looks up a localized string similar to Adjusting any token reflects in real time on the same frame as the next animation tick..</summary>
    public static string AdjustingAnyTokenReflectsInReal =>
        ResourceManager.GetString("AdjustingAnyTokenReflectsInReal", Culture) ?? "AdjustingAnyTokenReflectsInReal";

    /// <summary>Looks up a localized string similar to Advanced Options.</summary>
    public static string AdvancedOptions =>
        ResourceManager.GetString("AdvancedOptions", Culture) ?? "AdvancedOptions";

    /// <summary>Looks up a localized string similar to All changes saved.</summary>
    public static string AllChangesSaved =>
        ResourceManager.GetString("AllChangesSaved", Culture) ?? "AllChangesSaved";

    /// <summary>Looks up a localized string similar to All files are synced to the latest state..</summary>
    public static string AllFilesAreSyncedToThe =>
        ResourceManager.GetString("AllFilesAreSyncedToThe", Culture) ?? "AllFilesAreSyncedToThe";

    /// <summary>Looks up a localized string similar to All On / Off (Master).</summary>
    public static string AllOnOffMaster =>
        ResourceManager.GetString("AllOnOffMaster", Culture) ?? "AllOnOffMaster";

    public static string AllToLeft =>
        ResourceManager.GetString("AllToLeft", Culture) ?? "AllToLeft";

    public static string AllToRight =>
        ResourceManager.GetString("AllToRight", Culture) ?? "AllToRight";

    /// <summary>Looks up a localized string similar to Always On Top.</summary>
    public static string AlwaysOnTop =>
        ResourceManager.GetString("AlwaysOnTop", Culture) ?? "AlwaysOnTop";

    /// <summary>Looks up a localized string similar to A new version is out! Update now to get the latest features.</summary>
    public static string ANewVersionIsOutUpdate =>
        ResourceManager.GetString("ANewVersionIsOutUpdate", Culture) ?? "ANewVersionIsOutUpdate";

    /// <summary>Looks up a localized string similar to Animation.</summary>
    public static string Animation =>
        ResourceManager.GetString("Animation", Culture) ?? "Animation";

    /// <summary>Looks up a localized string similar to API Key.</summary>
    public static string APIKey =>
        ResourceManager.GetString("APIKey", Culture) ?? "APIKey";

    /// <summary>Looks up a localized string similar to Argentina.</summary>
    public static string Argentina =>
        ResourceManager.GetString("Argentina", Culture) ?? "Argentina";

    /// <summary>Looks up a localized string similar to A shadowed, lifted card. Suits dialogs, list items, and detail panels..</summary>
    public static string AShadowedLiftedCardSuitsDialogs =>
        ResourceManager.GetString("AShadowedLiftedCardSuitsDialogs", Culture) ?? "AShadowedLiftedCardSuitsDialogs";

    /// <summary>Looks up a localized string similar to Ask for name.</summary>
    public static string AskForName =>
        ResourceManager.GetString("AskForName", Culture) ?? "AskForName";

    /// <summary>Looks up a localized string similar to Ask for password.</summary>
    public static string AskForPassword =>
        ResourceManager.GetString("AskForPassword", Culture) ?? "AskForPassword";

    /// <summary>Looks up a localized string similar to Australia.</summary>
    public static string Australia =>
        ResourceManager.GetString("Australia", Culture) ?? "Australia";

    /// <summary>Looks up a localized string similar to Austria.</summary>
    public static string Austria =>
        ResourceManager.GetString("Austria", Culture) ?? "Austria";

    public static string Auth_Login_Password =>
        ResourceManager.GetString("Auth_Login_Password", Culture) ?? "Auth_Login_Password";

    /// <summary>Looks up a localized string similar to Login failed — please check your password.</summary>
    public static string Auth_LoginFailedCheckPassword =>
        ResourceManager.GetString("Auth_LoginFailedCheckPassword", Culture) ?? "Auth_LoginFailedCheckPassword";

    /// <summary>Looks up a localized string similar to Auto Connect.</summary>
    public static string AutoConnect =>
        ResourceManager.GetString("AutoConnect", Culture) ?? "AutoConnect";

    /// <summary>Looks up a localized string similar to Automation suite 184/184 passed.</summary>
    public static string AutomationSuite184184Passed =>
        ResourceManager.GetString("AutomationSuite184184Passed", Culture) ?? "AutomationSuite184184Passed";

    public static string AutoSubscribesToFlowToastHostHistoryEvery =>
        ResourceManager.GetString("AutoSubscribesToFlowToastHostHistoryEvery", Culture) ?? "AutoSubscribesToFlowToastHostHistoryEvery";

    /// <summary>Looks up a localized string similar to Available.</summary>
    public static string Available =>
        ResourceManager.GetString("Available", Culture) ?? "Available";

    /// <summary>Looks up a localized string similar to Back.</summary>
    public static string Back =>
        ResourceManager.GetString("Back", Culture) ?? "Back";

    /// <summary>Looks up a localized string similar to Back (Alt+Left).</summary>
    public static string BackAlt =>
        ResourceManager.GetString("BackAlt", Culture) ?? "BackAlt";

    /// <summary>Looks up a localized string similar to Background sync idle, retrying in 30s.</summary>
    public static string BackgroundSyncIdleRetryingIn30s =>
        ResourceManager.GetString("BackgroundSyncIdleRetryingIn30s", Culture) ?? "BackgroundSyncIdleRetryingIn30s";

    /// <summary>Looks up a localized string similar to Banner / Persistent Inline Notice.</summary>
    public static string BannerPersistentInlineNotice =>
        ResourceManager.GetString("BannerPersistentInlineNotice", Culture) ?? "BannerPersistentInlineNotice";

    /// <summary>Looks up a localized string similar to Belgium.</summary>
    public static string Belgium =>
        ResourceManager.GetString("Belgium", Culture) ?? "Belgium";

    /// <summary>Looks up a localized string similar to Bookmark (Ctrl+D).</summary>
    public static string BookmarkCtrlD =>
        ResourceManager.GetString("BookmarkCtrlD", Culture) ?? "BookmarkCtrlD";

    /// <summary>Looks up a localized string similar to Brazil.</summary>
    public static string Brazil =>
        ResourceManager.GetString("Brazil", Culture) ?? "Brazil";

    /// <summary>Looks up a localized string similar to Build started.</summary>
    public static string BuildStarted =>
        ResourceManager.GetString("BuildStarted", Culture) ?? "BuildStarted";

    /// <summary>Looks up a localized string similar to Burst_10.</summary>
    public static string Burst10 =>
        ResourceManager.GetString("Burst10", Culture) ?? "Burst10";

    /// <summary>Looks up a localized string similar to Busan.</summary>
    public static string Busan =>
        ResourceManager.GetString("Busan", Culture) ?? "Busan";

    /// <summary>Looks up a localized string similar to Cache Directory Scan: 142 items 287 tokens.</summary>
    public static string CacheDirectoryScan142Items287 =>
        ResourceManager.GetString("CacheDirectoryScan142Items287", Culture) ?? "CacheDirectoryScan142Items287";

    /// <summary>Looks up a localized string similar to Next month.</summary>
    public static string Calendar_NextMonth =>
        ResourceManager.GetString("Calendar_NextMonth", Culture) ?? "Calendar_NextMonth";

    /// <summary>Looks up a localized string similar to Previous month.</summary>
    public static string Calendar_PreviousMonth =>
        ResourceManager.GetString("Calendar_PreviousMonth", Culture) ?? "Calendar_PreviousMonth";

    /// <summary>Looks up a localized string similar to Canada.</summary>
    public static string Canada =>
        ResourceManager.GetString("Canada", Culture) ?? "Canada";

    /// <summary>Looks up a localized string similar to Cancel.</summary>
    public static string Cancel =>
        ResourceManager.GetString("Cancel", Culture) ?? "Cancel";

    /// <summary>Looks up a localized string similar to Cancelled.</summary>
    public static string Cancelled =>
        ResourceManager.GetString("Cancelled", Culture) ?? "Cancelled";

    /// <summary>Looks up a localized string similar to Can&apos;t reach the server. Check your connection..</summary>
    public static string CanTReachTheServerCheck =>
        ResourceManager.GetString("CanTReachTheServerCheck", Culture) ?? "CanTReachTheServerCheck";

    /// <summary>Looks up a localized string similar to Card style window base for sticky notes, memos, and floating panels..</summary>
    public static string CardStyleWindowBaseForStickyNote =>
        ResourceManager.GetString("CardStyleWindowBaseForStickyNote", Culture) ?? "CardStyleWindowBaseForStickyNote";

    /// <summary>Looks up a localized string similar to Caution.</summary>
    public static string Caution =>
        ResourceManager.GetString("Caution", Culture) ?? "Caution";

    /// <summary>Looks up a localized string similar to Caution.</summary>
    public static string Caution_2 =>
        ResourceManager.GetString("Caution_2", Culture) ?? "Caution_2";

    /// <summary>Looks up a localized string similar to Caution: Response time exceeded threshold (1.24 seconds &gt; 500ms).</summary>
    public static string CautionResponseTimeExceededThreshold1 =>
        ResourceManager.GetString("CautionResponseTimeExceededThreshold1", Culture) ?? "CautionResponseTimeExceededThreshold1";

    /// <summary>Looks up a localized string similar to Change log appears here after Apply..</summary>
    public static string ChangeLogAppearsHere =>
        ResourceManager.GetString("ChangeLogAppearsHere", Culture) ?? "ChangeLogAppearsHere";

    /// <summary>Looks up a localized string similar to Cheongdam-dong.</summary>
    public static string CheongdamDong =>
        ResourceManager.GetString("CheongdamDong", Culture) ?? "CheongdamDong";

    /// <summary>Looks up a localized string similar to Chile.</summary>
    public static string Chile =>
        ResourceManager.GetString("Chile", Culture) ?? "Chile";

    /// <summary>Looks up a localized string similar to China.</summary>
    public static string China =>
        ResourceManager.GetString("China", Culture) ?? "China";

    /// <summary>Looks up a localized string similar to Remove.</summary>
    public static string Chip_Remove =>
        ResourceManager.GetString("Chip_Remove", Culture) ?? "Chip_Remove";

    /// <summary>Looks up a localized string similar to Clean Up.</summary>
    public static string CleanUp =>
        ResourceManager.GetString("CleanUp", Culture) ?? "CleanUp";

    /// <summary>Looks up a localized string similar to Clear.</summary>
    public static string Clear =>
        ResourceManager.GetString("Clear", Culture) ?? "Clear";

    /// <summary>Looks up a localized string similar to Clear all.</summary>
    public static string ClearAll =>
        ResourceManager.GetString("ClearAll", Culture) ?? "ClearAll";

    /// <summary>Looks up a localized string similar to Clear All.</summary>
    public static string ClearAll_2 =>
        ResourceManager.GetString("ClearAll_2", Culture) ?? "ClearAll_2";

    /// <summary>Looks up a localized string similar to Clear temporary files to free up space.</summary>
    public static string ClearTemporaryFilesToFreeUp =>
        ResourceManager.GetString("ClearTemporaryFilesToFreeUp", Culture) ?? "ClearTemporaryFilesToFreeUp";

    /// <summary>Looks up a localized string similar to Clickable card.</summary>
    public static string ClickableCard =>
        ResourceManager.GetString("ClickableCard", Culture) ?? "ClickableCard";

    /// <summary>Looks up a localized string similar to Click a column header to sort. Click again to reverse. Open AutoScroll and the sample streaks move quickly into view..</summary>
    public static string ClickAColumnHeaderToSort =>
        ResourceManager.GetString("ClickAColumnHeaderToSort", Culture) ?? "ClickAColumnHeaderToSort";

    /// <summary>Looks up a localized string similar to Click: IsLoading=True for 2s, then automatically reverts..</summary>
    public static string ClickIsLoadingTrueFor2sWith {
        get {
        return ResourceManager.GetString("ClickIsLoadingTrueFor2sWith", Culture) ?? "ClickIsLoadingTrueFor2sWith";
        }
    }

    /// <summary>Looks up a localized string similar to Click outside the Dimmed Area to Close.</summary>
    public static string ClickOutsideTheDimmedAreaTo =>
        ResourceManager.GetString("ClickOutsideTheDimmedAreaTo", Culture) ?? "ClickOutsideTheDimmedAreaTo";

    /// <summary>Looks up a localized string similar to Click the bell; Press a Toast...</summary>
    public static string ClickTheBellPressAToast =>
        ResourceManager.GetString("ClickTheBellPressAToast", Culture) ?? "ClickTheBellPressAToast";

    /// <summary>Looks up a localized string similar to Clipboard busy: copy failed ({0}).</summary>
    public static string ClipboardBusyCopyFailedFormat =>
        ResourceManager.GetString("ClipboardBusyCopyFailedFormat", Culture) ?? "ClipboardBusyCopyFailedFormat";

    /// <summary>Looks up a localized string similar to Clipboard copy failed (clipboard busy).</summary>
    public static string ClipboardCopyFailed =>
        ResourceManager.GetString("ClipboardCopyFailed", Culture) ?? "ClipboardCopyFailed";

    /// <summary>Looks up a localized string similar to Close.</summary>
    public static string Close =>
        ResourceManager.GetString("Close", Culture) ?? "Close";

    /// <summary>Looks up a localized string similar to Close.</summary>
    public static string Close_2 =>
        ResourceManager.GetString("Close_2", Culture) ?? "Close_2";

    public static string Code_CopyCode =>
        ResourceManager.GetString("Code_CopyCode", Culture) ?? "Code_CopyCode";

    public static string Code_DefaultLabel =>
        ResourceManager.GetString("Code_DefaultLabel", Culture) ?? "Code_DefaultLabel";

    public static string Code_SaveAs =>
        ResourceManager.GetString("Code_SaveAs", Culture) ?? "Code_SaveAs";

    public static string Code_Saved =>
        ResourceManager.GetString("Code_Saved", Culture) ?? "Code_Saved";

    public static string Code_WrapLines =>
        ResourceManager.GetString("Code_WrapLines", Culture) ?? "Code_WrapLines";

    /// <summary>Looks up a localized string similar to Code Editor Flow Code Viewer.</summary>
    public static string CodeEditorFlowCodeViewer =>
        ResourceManager.GetString("CodeEditorFlowCodeViewer", Culture) ?? "CodeEditorFlowCodeViewer";

    /// <summary>Looks up a localized string similar to Command palette.</summary>
    public static string CommandPalette =>
        ResourceManager.GetString("CommandPalette", Culture) ?? "CommandPalette";

    /// <summary>Looks up a localized string similar to Command Palette.</summary>
    public static string CommandPalette_2 =>
        ResourceManager.GetString("CommandPalette_2", Culture) ?? "CommandPalette_2";

    /// <summary>Looks up a localized string similar to Command Palette.</summary>
    public static string CommandPalette_3 =>
        ResourceManager.GetString("CommandPalette_3", Culture) ?? "CommandPalette_3";

    /// <summary>Looks up a localized string similar to 추가.</summary>
    public static string Common_Add =>
        ResourceManager.GetString("Common_Add", Culture) ?? "Common_Add";

    /// <summary>Looks up a localized string similar to 취소.</summary>
    public static string Common_Cancel =>
        ResourceManager.GetString("Common_Cancel", Culture) ?? "Common_Cancel";

    /// <summary>Looks up a localized string similar to 닫기.</summary>
    public static string Common_Close =>
        ResourceManager.GetString("Common_Close", Culture) ?? "Common_Close";

    /// <summary>Looks up a localized string similar to 복사됨.</summary>
    public static string Common_Copied =>
        ResourceManager.GetString("Common_Copied", Culture) ?? "Common_Copied";

    /// <summary>Looks up a localized string similar to 복사.</summary>
    public static string Common_Copy =>
        ResourceManager.GetString("Common_Copy", Culture) ?? "Common_Copy";

    /// <summary>Looks up a localized string similar to 잘라내기.</summary>
    public static string Common_Cut =>
        ResourceManager.GetString("Common_Cut", Culture) ?? "Common_Cut";

    /// <summary>Looks up a localized string similar to 삭제.</summary>
    public static string Common_Delete =>
        ResourceManager.GetString("Common_Delete", Culture) ?? "Common_Delete";

    /// <summary>Looks up a localized string similar to {0}개 항목을 삭제하시겠습니까?.</summary>
    public static string Common_DeleteConfirmMessage =>
        ResourceManager.GetString("Common_DeleteConfirmMessage", Culture) ?? "Common_DeleteConfirmMessage";

    /// <summary>Looks up a localized string similar to 삭제 확인.</summary>
    public static string Common_DeleteConfirmTitle =>
        ResourceManager.GetString("Common_DeleteConfirmTitle", Culture) ?? "Common_DeleteConfirmTitle";

    public static string Common_DescGlobPlaceholder =>
        ResourceManager.GetString("Common_DescGlobPlaceholder", Culture) ?? "Common_DescGlobPlaceholder";

    /// <summary>Looks up a localized string similar to 편집.</summary>
    public static string Common_Edit =>
        ResourceManager.GetString("Common_Edit", Culture) ?? "Common_Edit";

    /// <summary>Looks up a localized string similar to 폴더 이름을 입력하세요:.</summary>
    public static string Common_EnterFolderName =>
        ResourceManager.GetString("Common_EnterFolderName", Culture) ?? "Common_EnterFolderName";

    /// <summary>Looks up a localized string similar to Error.</summary>
    public static string Common_Error =>
        ResourceManager.GetString("Common_Error", Culture) ?? "Common_Error";

    /// <summary>Looks up a localized string similar to 내보내기 / 가져오기.</summary>
    public static string Common_ExportImport =>
        ResourceManager.GetString("Common_ExportImport", Culture) ?? "Common_ExportImport";

    /// <summary>Looks up a localized string similar to ItemsControl&apos;s ItemsSource does not match the data type in the XAML. Add/Update/Remove can be silently ignored..</summary>
    public static string Common_ItemsControlMismatch =>
        ResourceManager.GetString("Common_ItemsControlMismatch", Culture) ?? "Common_ItemsControlMismatch";

    /// <summary>Looks up a localized string similar to 실시간 모니터링.</summary>
    public static string Common_LiveMonitoring =>
        ResourceManager.GetString("Common_LiveMonitoring", Culture) ?? "Common_LiveMonitoring";

    /// <summary>Looks up a localized string similar to 로그아웃.</summary>
    public static string Common_Logout =>
        ResourceManager.GetString("Common_Logout", Culture) ?? "Common_Logout";

    /// <summary>Looks up a localized string similar to 새 폴더.</summary>
    public static string Common_NewFolder =>
        ResourceManager.GetString("Common_NewFolder", Culture) ?? "Common_NewFolder";

    /// <summary>Looks up a localized string similar to 아니오.</summary>
    public static string Common_No =>
        ResourceManager.GetString("Common_No", Culture) ?? "Common_No";

    /// <summary>Looks up a localized string similar to 확인.</summary>
    public static string Common_OK =>
        ResourceManager.GetString("Common_OK", Culture) ?? "Common_OK";

    /// <summary>Looks up a localized string similar to 열기.</summary>
    public static string Common_Open =>
        ResourceManager.GetString("Common_Open", Culture) ?? "Common_Open";

    /// <summary>Looks up a localized string similar to 붙여넣기.</summary>
    public static string Common_Paste =>
        ResourceManager.GetString("Common_Paste", Culture) ?? "Common_Paste";

    /// <summary>Looks up a localized string similar to 새로고침.</summary>
    public static string Common_Refresh =>
        ResourceManager.GetString("Common_Refresh", Culture) ?? "Common_Refresh";

    /// <summary>Looks up a localized string similar to 이름 변경.</summary>
    public static string Common_Rename =>
        ResourceManager.GetString("Common_Rename", Culture) ?? "Common_Rename";

    /// <summary>Looks up a localized string similar to 저장.</summary>
    public static string Common_Save =>
        ResourceManager.GetString("Common_Save", Culture) ?? "Common_Save";

    /// <summary>Looks up a localized string similar to 탐색기에서 열기.</summary>
    public static string Common_ShowInExplorer =>
        ResourceManager.GetString("Common_ShowInExplorer", Culture) ?? "Common_ShowInExplorer";

    /// <summary>Looks up a localized string similar to Warning.</summary>
    public static string Common_Warning =>
        ResourceManager.GetString("Common_Warning", Culture) ?? "Common_Warning";

    /// <summary>Looks up a localized string similar to 예.</summary>
    public static string Common_Yes =>
        ResourceManager.GetString("Common_Yes", Culture) ?? "Common_Yes";

    /// <summary>Looks up a localized string similar to Confirm Delete.</summary>
    public static string ConfirmDelete =>
        ResourceManager.GetString("ConfirmDelete", Culture) ?? "ConfirmDelete";

    /// <summary>Looks up a localized string similar to Confirm Overwrite.</summary>
    public static string ConfirmOverwrite =>
        ResourceManager.GetString("ConfirmOverwrite", Culture) ?? "ConfirmOverwrite";

    /// <summary>Looks up a localized string similar to Confirm?.</summary>
    public static string ConfirmQuestion =>
        ResourceManager.GetString("ConfirmQuestion", Culture) ?? "ConfirmQuestion";

    /// <summary>Looks up a localized string similar to Conflict detected; report_final.Docx modified (Disk version saved).</summary>
    public static string ConflictDetectedReportFinalDocxModified =>
        ResourceManager.GetString("ConflictDetectedReportFinalDocxModified", Culture) ?? "ConflictDetectedReportFinalDocxModified";

    /// <summary>Looks up a localized string similar to Connected.</summary>
    public static string Connected =>
        ResourceManager.GetString("Connected", Culture) ?? "Connected";

    /// <summary>Looks up a localized string similar to Connecting to remote server drive 1....</summary>
    public static string ConnectingToRemoteServerDrive1 =>
        ResourceManager.GetString("ConnectingToRemoteServerDrive1", Culture) ?? "ConnectingToRemoteServerDrive1";

    /// <summary>Looks up a localized string similar to Connection Error.</summary>
    public static string ConnectionError =>
        ResourceManager.GetString("ConnectionError", Culture) ?? "ConnectionError";

    /// <summary>Looks up a localized string similar to Connection failed, please try again.</summary>
    public static string ConnectionFailedPleaseTryAgain =>
        ResourceManager.GetString("ConnectionFailedPleaseTryAgain", Culture) ?? "ConnectionFailedPleaseTryAgain";

    /// <summary>Looks up a localized string similar to Multi-select skipped (only applies to the single-selection button).</summary>
    public static string ContextMenu_SingleSelectionOnly =>
        ResourceManager.GetString("ContextMenu_SingleSelectionOnly", Culture) ?? "ContextMenu_SingleSelectionOnly";

    /// <summary>Looks up a localized string similar to Context Menu (Right-click)&apos;.</summary>
    public static string ContextMenuRightClick =>
        ResourceManager.GetString("ContextMenuRightClick", Culture) ?? "ContextMenuRightClick";

    /// <summary>Looks up a localized string similar to Controls for displaying or editing documents with dynamically played animations..</summary>
    public static string ControlsForDisplayingOrEditingDocuments =>
        ResourceManager.GetString("ControlsForDisplayingOrEditingDocuments", Culture) ?? "ControlsForDisplayingOrEditingDocuments";

    /// <summary>Looks up a localized string similar to Copied!.</summary>
    public static string Copied =>
        ResourceManager.GetString("Copied", Culture) ?? "Copied";

    /// <summary>Looks up a localized string similar to Copied to clipboard.</summary>
    public static string CopiedToClipboard =>
        ResourceManager.GetString("CopiedToClipboard", Culture) ?? "CopiedToClipboard";

    /// <summary>Looks up a localized string similar to Copy.</summary>
    public static string Copy =>
        ResourceManager.GetString("Copy", Culture) ?? "Copy";

    public static string Core_Err_AccessDenied =>
        ResourceManager.GetString("Core_Err_AccessDenied", Culture) ?? "Core_Err_AccessDenied";

    public static string Core_Err_Cancelled =>
        ResourceManager.GetString("Core_Err_Cancelled", Culture) ?? "Core_Err_Cancelled";

    public static string Core_Err_DirNotFound =>
        ResourceManager.GetString("Core_Err_DirNotFound", Culture) ?? "Core_Err_DirNotFound";

    public static string Core_Err_DiskFull =>
        ResourceManager.GetString("Core_Err_DiskFull", Culture) ?? "Core_Err_DiskFull";

    public static string Core_Err_FileInUse =>
        ResourceManager.GetString("Core_Err_FileInUse", Culture) ?? "Core_Err_FileInUse";

    public static string Core_Err_FileNotFound =>
        ResourceManager.GetString("Core_Err_FileNotFound", Culture) ?? "Core_Err_FileNotFound";

    public static string Core_Err_FileNotFound2 =>
        ResourceManager.GetString("Core_Err_FileNotFound2", Culture) ?? "Core_Err_FileNotFound2";

    public static string Core_Err_FileNotFoundFormat =>
        ResourceManager.GetString("Core_Err_FileNotFoundFormat", Culture) ?? "Core_Err_FileNotFoundFormat";

    public static string Core_Err_Json =>
        ResourceManager.GetString("Core_Err_Json", Culture) ?? "Core_Err_Json";

    public static string Core_Err_OutOfMemory =>
        ResourceManager.GetString("Core_Err_OutOfMemory", Culture) ?? "Core_Err_OutOfMemory";

    public static string Core_Err_PathNotFound =>
        ResourceManager.GetString("Core_Err_PathNotFound", Culture) ?? "Core_Err_PathNotFound";

    public static string Core_Err_PathTooLong =>
        ResourceManager.GetString("Core_Err_PathTooLong", Culture) ?? "Core_Err_PathTooLong";

    public static string Core_Err_ServerUnreachable =>
        ResourceManager.GetString("Core_Err_ServerUnreachable", Culture) ?? "Core_Err_ServerUnreachable";

    public static string Core_Err_SocketFormat =>
        ResourceManager.GetString("Core_Err_SocketFormat", Culture) ?? "Core_Err_SocketFormat";

    public static string Core_Err_Timeout =>
        ResourceManager.GetString("Core_Err_Timeout", Culture) ?? "Core_Err_Timeout";

    public static string Core_Err_Unknown =>
        ResourceManager.GetString("Core_Err_Unknown", Culture) ?? "Core_Err_Unknown";

    public static string Core_Expr_Empty =>
        ResourceManager.GetString("Core_Expr_Empty", Culture) ?? "Core_Expr_Empty";

    public static string Core_Expr_MaxArgs =>
        ResourceManager.GetString("Core_Expr_MaxArgs", Culture) ?? "Core_Expr_MaxArgs";

    public static string Core_Expr_MinArgs =>
        ResourceManager.GetString("Core_Expr_MinArgs", Culture) ?? "Core_Expr_MinArgs";

    public static string Core_Expr_MissingCloseParen =>
        ResourceManager.GetString("Core_Expr_MissingCloseParen", Culture) ?? "Core_Expr_MissingCloseParen";

    public static string Core_Expr_NotNumberFormat =>
        ResourceManager.GetString("Core_Expr_NotNumberFormat", Culture) ?? "Core_Expr_NotNumberFormat";

    public static string Core_Expr_OneArgFormat =>
        ResourceManager.GetString("Core_Expr_OneArgFormat", Culture) ?? "Core_Expr_OneArgFormat";
}

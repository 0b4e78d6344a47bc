namespace DorraTra.UI.Resources {
    public static partial class Strings {
        public static string PressTheButtonToActuallyFire => ResourceManager.GetString("PressTheButtonToActuallyFire", Culture) ?? "PressTheButtonToActuallyFire";

        public static string Preview_CloudOnly => ResourceManager.GetString("Preview_CloudOnly", Culture) ?? "Preview_CloudOnly";

        public static string Preview_ImageInfoFormat => ResourceManager.GetString("Preview_ImageInfoFormat", Culture) ?? "Preview_ImageInfoFormat";

        public static string Preview_LineNumbers => ResourceManager.GetString("Preview_LineNumbers", Culture) ?? "Preview_LineNumbers";

        public static string Preview_Loading => ResourceManager.GetString("Preview_Loading", Culture) ?? "Preview_Loading";

        public static string Preview_MediaFailedFormat => ResourceManager.GetString("Preview_MediaFailedFormat", Culture) ?? "Preview_MediaFailedFormat";

        public static string Preview_Mute => ResourceManager.GetString("Preview_Mute", Culture) ?? "Preview_Mute";

        public static string Preview_NotAvailable => ResourceManager.GetString("Preview_NotAvailable", Culture) ?? "Preview_NotAvailable";

        public static string Preview_Pause => ResourceManager.GetString("Preview_Pause", Culture) ?? "Preview_Pause";

        public static string Preview_Play => ResourceManager.GetString("Preview_Play", Culture) ?? "Preview_Play";

        public static string Preview_Position => ResourceManager.GetString("Preview_Position", Culture) ?? "Preview_Position";

        public static string Preview_SelectFile => ResourceManager.GetString("Preview_SelectFile", Culture) ?? "Preview_SelectFile";

        public static string Preview_TextInfoFormat => ResourceManager.GetString("Preview_TextInfoFormat", Culture) ?? "Preview_TextInfoFormat";

        public static string Preview_TextTruncatedFormat => ResourceManager.GetString("Preview_TextTruncatedFormat", Culture) ?? "Preview_TextTruncatedFormat";

        public static string Preview_Unmute => ResourceManager.GetString("Preview_Unmute", Culture) ?? "Preview_Unmute";

        public static string Preview_VideoInfoFormat => ResourceManager.GetString("Preview_VideoInfoFormat", Culture) ?? "Preview_VideoInfoFormat";

        public static string PreviewUnavailable => ResourceManager.GetString("PreviewUnavailable", Culture) ?? "PreviewUnavailable";

        public static string PreviousLocations => ResourceManager.GetString("PreviousLocations", Culture) ?? "PreviousLocations";

        public static string Profile => ResourceManager.GetString("Profile", Culture) ?? "Profile";

        public static string Progress => ResourceManager.GetString("Progress", Culture) ?? "Progress";

        public static string Progress5s => ResourceManager.GetString("Progress5s", Culture) ?? "Progress5s";

        public static string ProjectAlpha => ResourceManager.GetString("ProjectAlpha", Culture) ?? "ProjectAlpha";

        public static string QAVerificationPassed => ResourceManager.GetString("QAVerificationPassed", Culture) ?? "QAVerificationPassed";

        public static string QuickAccess => ResourceManager.GetString("QuickAccess", Culture) ?? "QuickAccess";

        public static string RadiusTokensGlobalOverride => ResourceManager.GetString("RadiusTokensGlobalOverride", Culture) ?? "RadiusTokensGlobalOverride";

        public static string RangeSlider_HighThumb => ResourceManager.GetString("RangeSlider_HighThumb", Culture) ?? "RangeSlider_HighThumb";

        public static string RangeSlider_LowThumb => ResourceManager.GetString("RangeSlider_LowThumb", Culture) ?? "RangeSlider_LowThumb";

        public static string ReadFailed => ResourceManager.GetString("ReadFailed", Culture) ?? "ReadFailed";

        public static string ReadOnly => ResourceManager.GetString("ReadOnly", Culture) ?? "ReadOnly";

        public static string ReadOnlyViewerByDefaultSet => ResourceManager.GetString("ReadOnlyViewerByDefaultSet", Culture) ?? "ReadOnlyViewerByDefaultSet";

        public static string ReadyToInstallProceedNow => ResourceManager.GetString("ReadyToInstallProceedNow", Culture) ?? "ReadyToInstallProceedNow";

        public static string RecentFiles => ResourceManager.GetString("RecentFiles", Culture) ?? "RecentFiles";

        public static string RecentItems => ResourceManager.GetString("RecentItems", Culture) ?? "RecentItems";

        public static string Redo => ResourceManager.GetString("Redo", Culture) ?? "Redo";

        public static string Redo_2 => ResourceManager.GetString("Redo_2", Culture) ?? "Redo_2";

        public static string RefreshF5 => ResourceManager.GetString("RefreshF5", Culture) ?? "RefreshF5";

        public static string Register_Cancel => ResourceManager.GetString("Register_Cancel", Culture) ?? "Register_Cancel";

        public static string Register_DoneHint => ResourceManager.GetString("Register_DoneHint", Culture) ?? "Register_DoneHint";

        public static string Register_EmailLabel => ResourceManager.GetString("Register_EmailLabel", Culture) ?? "Register_EmailLabel";

        public static string Register_GenericFail => ResourceManager.GetString("Register_GenericFail", Culture) ?? "Register_GenericFail";

        public static string Register_Heading => ResourceManager.GetString("Register_Heading", Culture) ?? "Register_Heading";

        public static string Register_InvalidInput => ResourceManager.GetString("Register_InvalidInput", Culture) ?? "Register_InvalidInput";

        public static string Register_PassConfirm => ResourceManager.GetString("Register_PassConfirm", Culture) ?? "Register_PassConfirm";

        public static string Register_PassLabel => ResourceManager.GetString("Register_PassLabel", Culture) ?? "Register_PassLabel";

        public static string Register_PassMismatch => ResourceManager.GetString("Register_PassMismatch", Culture) ?? "Register_PassMismatch";

        public static string Register_Role => ResourceManager.GetString("Register_Role", Culture) ?? "Register_Role";

        public static string Register_Submit => ResourceManager.GetString("Register_Submit", Culture) ?? "Register_Submit";

        public static string Register_Submitting => ResourceManager.GetString("Register_Submitting", Culture) ?? "Register_Submitting";

        public static string Register_Timeout => ResourceManager.GetString("Register_Timeout", Culture) ?? "Register_Timeout";

        public static string Register_Title => ResourceManager.GetString("Register_Title", Culture) ?? "Register_Title";

        public static string Register_UserLabel => ResourceManager.GetString("Register_UserLabel", Culture) ?? "Register_UserLabel";

        public static string Release04XBranchCommit => ResourceManager.GetString("Release04XBranchCommit", Culture) ?? "Release04XBranchCommit";

        public static string Remote_FlowStreamHost_InstallFailedFormat => ResourceManager.GetString("Remote_FlowStreamHost_InstallFailedFormat", Culture) ?? "Remote_FlowStreamHost_InstallFailedFormat";

        public static string Remote_FlowStreamHost_HealthCheck => ResourceManager.GetString("Remote_FlowStreamHost_HealthCheck", Culture) ?? "Remote_FlowStreamHost_HealthCheck";

        public static string Remote_FlowStreamHost_NotHealthyFormat => ResourceManager.GetString("Remote_FlowStreamHost_NotHealthyFormat", Culture) ?? "Remote_FlowStreamHost_NotHealthyFormat";

        public static string Remote_Doctor_HdrLeft => ResourceManager.GetString("Remote_Doctor_HdrLeft", Culture) ?? "Remote_Doctor_HdrLeft";

        public static string Remote_Doctor_HdrStreaming => ResourceManager.GetString("Remote_Doctor_HdrStreaming", Culture) ?? "Remote_Doctor_HdrStreaming";

        public static string Remote_Doctor_HdrOff => ResourceManager.GetString("Remote_Doctor_HdrOff", Culture) ?? "Remote_Doctor_HdrOff";

        public static string Remote_Doctor_HdrNoPayload => ResourceManager.GetString("Remote_Doctor_HdrNoPayload", Culture) ?? "Remote_Doctor_HdrNoPayload";

        public static string Remote_Doctor_RebootPending => ResourceManager.GetString("Remote_Doctor_RebootPending", Culture) ?? "Remote_Doctor_RebootPending";

        public static string Remote_Doctor_DriversFormat => ResourceManager.GetString("Remote_Doctor_DriversFormat", Culture) ?? "Remote_Doctor_DriversFormat";

        public static string Remote_Doctor_Streaming => ResourceManager.GetString("Remote_Doctor_Streaming", Culture) ?? "Remote_Doctor_Streaming";

        public static string Remote_Doctor_PipeFormat => ResourceManager.GetString("Remote_Doctor_PipeFormat", Culture) ?? "Remote_Doctor_PipeFormat";

        public static string Remote_Doctor_NotListeningFormat => ResourceManager.GetString("Remote_Doctor_NotListeningFormat", Culture) ?? "Remote_Doctor_NotListeningFormat";

        public static string Remote_Doctor_ListeningFormat => ResourceManager.GetString("Remote_Doctor_ListeningFormat", Culture) ?? "Remote_Doctor_ListeningFormat";

        public static string Remote_Doctor_SkippedNotRunning => ResourceManager.GetString("Remote_Doctor_SkippedNotRunning", Culture) ?? "Remote_Doctor_SkippedNotRunning";

        public static string Remote_Doctor_PortsFreeFormat => ResourceManager.GetString("Remote_Doctor_PortsFreeFormat", Culture) ?? "Remote_Doctor_PortsFreeFormat";

        public static string Remote_Doctor_SwapHint => ResourceManager.GetString("Remote_Doctor_SwapHint", Culture) ?? "Remote_Doctor_SwapHint";

        public static string Remote_Doctor_PortBusyFormat => ResourceManager.GetString("Remote_Doctor_PortBusyFormat", Culture) ?? "Remote_Doctor_PortBusyFormat";

        public static string Remote_Doctor_ServiceFormat => ResourceManager.GetString("Remote_Doctor_ServiceFormat", Culture) ?? "Remote_Doctor_ServiceFormat";

        public static string Remote_Doctor_ServiceMissing => ResourceManager.GetString("Remote_Doctor_ServiceMissing", Culture) ?? "Remote_Doctor_ServiceMissing";

        public static string Remote_Doctor_NotInstalled => ResourceManager.GetString("Remote_Doctor_NotInstalled", Culture) ?? "Remote_Doctor_NotInstalled";

        public static string Remote_Doctor_InstalledFormat => ResourceManager.GetString("Remote_Doctor_InstalledFormat", Culture) ?? "Remote_Doctor_InstalledFormat";

        public static string Remote_HostDisplay_RemoveAllFailedFormat => ResourceManager.GetString("Remote_HostDisplay_RemoveAllFailedFormat", Culture) ?? "Remote_HostDisplay_RemoveAllFailedFormat";

        public static string Remote_FlowStreamHost_InstalledPortBusyFormat => ResourceManager.GetString("Remote_FlowStreamHost_InstalledPortBusyFormat", Culture) ?? "Remote_FlowStreamHost_InstalledPortBusyFormat";

        public static string Remote_HostDisplay_Removed => ResourceManager.GetString("Remote_HostDisplay_Removed", Culture) ?? "Remote_HostDisplay_Removed";

        public static string Remote_HostDisplay_RemovedReboot => ResourceManager.GetString("Remote_HostDisplay_RemovedReboot", Culture) ?? "Remote_HostDisplay_RemovedReboot";

        public static string Remote_HostDisplay_KeptDisplayFormat => ResourceManager.GetString("Remote_HostDisplay_KeptDisplayFormat", Culture) ?? "Remote_HostDisplay_KeptDisplayFormat";

        public static string Remote_HostDisplay_RemovedDisplay => ResourceManager.GetString("Remote_HostDisplay_RemovedDisplay", Culture) ?? "Remote_HostDisplay_RemovedDisplay";

        public static string Remote_HostDisplay_KeptSudoVdaFormat => ResourceManager.GetString("Remote_HostDisplay_KeptSudoVdaFormat", Culture) ?? "Remote_HostDisplay_KeptSudoVdaFormat";

        public static string Remote_HostDisplay_RemovedSudoVda => ResourceManager.GetString("Remote_HostDisplay_RemovedSudoVda", Culture) ?? "Remote_HostDisplay_RemovedSudoVda";

        public static string Remote_HostDisplay_RebootToFinish => ResourceManager.GetString("Remote_HostDisplay_RebootToFinish", Culture) ?? "Remote_HostDisplay_RebootToFinish";

        public static string Remote_HostDisplay_UsersUnknown => ResourceManager.GetString("Remote_HostDisplay_UsersUnknown", Culture) ?? "Remote_HostDisplay_UsersUnknown";

        public static string Remote_HostCert_MismatchFormat => ResourceManager.GetString("Remote_HostCert_MismatchFormat", Culture) ?? "Remote_HostCert_MismatchFormat";

        public static string Remote_FlowStreamHost_Installing => ResourceManager.GetString("Remote_FlowStreamHost_Installing", Culture) ?? "Remote_FlowStreamHost_Installing";

        public static string Remote_Drivers_OpFormat => ResourceManager.GetString("Remote_Drivers_OpFormat", Culture) ?? "Remote_Drivers_OpFormat";

        public static string Remote_Drivers_Busy => ResourceManager.GetString("Remote_Drivers_Busy", Culture) ?? "Remote_Drivers_Busy";

        public static string Remote_Drivers_AlreadyFormat => ResourceManager.GetString("Remote_Drivers_AlreadyFormat", Culture) ?? "Remote_Drivers_AlreadyFormat";

        public static string Remote_Drivers_SkippedFormat => ResourceManager.GetString("Remote_Drivers_SkippedFormat", Culture) ?? "Remote_Drivers_SkippedFormat";

        public static string Remote_Drivers_DownloadFailedFormat => ResourceManager.GetString("Remote_Drivers_DownloadFailedFormat", Culture) ?? "Remote_Drivers_DownloadFailedFormat";

        public static string Remote_Drivers_TimedOutFormat => ResourceManager.GetString("Remote_Drivers_TimedOutFormat", Culture) ?? "Remote_Drivers_TimedOutFormat";

        public static string Remote_Drivers_FailedFormat => ResourceManager.GetString("Remote_Drivers_FailedFormat", Culture) ?? "Remote_Drivers_FailedFormat";

        public static string Remote_Drivers_InstalledFormat => ResourceManager.GetString("Remote_Drivers_InstalledFormat", Culture) ?? "Remote_Drivers_InstalledFormat";

        public static string Remote_Drivers_RebootRequiredFormat => ResourceManager.GetString("Remote_Drivers_RebootRequiredFormat", Culture) ?? "Remote_Drivers_RebootRequiredFormat";

        public static string Remote_Drivers_RebootThenInstallFormat => ResourceManager.GetString("Remote_Drivers_RebootThenInstallFormat", Culture) ?? "Remote_Drivers_RebootThenInstallFormat";

        public static string Remote_Drivers_ExitFormat => ResourceManager.GetString("Remote_Drivers_ExitFormat", Culture) ?? "Remote_Drivers_ExitFormat";

        public static string Remote_Drivers_UnknownFormat => ResourceManager.GetString("Remote_Drivers_UnknownFormat", Culture) ?? "Remote_Drivers_UnknownFormat";

        public static string Remote_Drivers_State_Reboot => ResourceManager.GetString("Remote_Drivers_State_Reboot", Culture) ?? "Remote_Drivers_State_Reboot";

        public static string Remote_Drivers_State_Ok => ResourceManager.GetString("Remote_Drivers_State_Ok", Culture) ?? "Remote_Drivers_State_Ok";

        public static string Remote_Drivers_State_Outdated => ResourceManager.GetString("Remote_Drivers_State_Outdated", Culture) ?? "Remote_Drivers_State_Outdated";

        public static string Remote_Drivers_State_Partial => ResourceManager.GetString("Remote_Drivers_State_Partial", Culture) ?? "Remote_Drivers_State_Partial";

        public static string Remote_Drivers_State_Missing => ResourceManager.GetString("Remote_Drivers_State_Missing", Culture) ?? "Remote_Drivers_State_Missing";

        public static string Remote_HostDisplay_Op => ResourceManager.GetString("Remote_HostDisplay_Op", Culture) ?? "Remote_HostDisplay_Op";

        public static string Remote_HostDisplay_NoPayload => ResourceManager.GetString("Remote_HostDisplay_NoPayload", Culture) ?? "Remote_HostDisplay_NoPayload";

        public static string Remote_HostDisplay_ServiceBusy => ResourceManager.GetString("Remote_HostDisplay_ServiceBusy", Culture) ?? "Remote_HostDisplay_ServiceBusy";

        public static string Remote_HostDisplay_RebootRequired => ResourceManager.GetString("Remote_HostDisplay_RebootRequired", Culture) ?? "Remote_HostDisplay_RebootRequired";

        public static string Remote_HostDisplay_ReadyFormat => ResourceManager.GetString("Remote_HostDisplay_ReadyFormat", Culture) ?? "Remote_HostDisplay_ReadyFormat";

        public static string Remote_HostDisplay_NotInstalled => ResourceManager.GetString("Remote_HostDisplay_NotInstalled", Culture) ?? "Remote_HostDisplay_NotInstalled";

        public static string Remote_FlowStreamHost_LegacyRemoveFailedFormat => ResourceManager.GetString("Remote_FlowStreamHost_LegacyRemoveFailedFormat", Culture) ?? "Remote_FlowStreamHost_LegacyRemoveFailedFormat";

        public static string Remote_FlowStreamHost_RemovingLegacy => ResourceManager.GetString("Remote_FlowStreamHost_RemovingLegacy", Culture) ?? "Remote_FlowStreamHost_RemovingLegacy";

        public static string Remote_Pin_AuthFailed => ResourceManager.GetString("Remote_Pin_AuthFailed", Culture) ?? "Remote_Pin_AuthFailed";

        public static string Remote_Pin_Cancelled => ResourceManager.GetString("Remote_Pin_Cancelled", Culture) ?? "Remote_Pin_Cancelled";

        public static string Remote_Pin_ConnectFailedFormat => ResourceManager.GetString("Remote_Pin_ConnectFailedFormat", Culture) ?? "Remote_Pin_ConnectFailedFormat";

        public static string Remote_Pin_HostEmpty => ResourceManager.GetString("Remote_Pin_HostEmpty", Culture) ?? "Remote_Pin_HostEmpty";

        public static string Remote_Pin_HttpStatusFormat => ResourceManager.GetString("Remote_Pin_HttpStatusFormat", Culture) ?? "Remote_Pin_HttpStatusFormat";

        public static string Remote_Pin_NoHttpClient => ResourceManager.GetString("Remote_Pin_NoHttpClient", Culture) ?? "Remote_Pin_NoHttpClient";

        public static string Remote_Pin_PasswordRequired => ResourceManager.GetString("Remote_Pin_PasswordRequired", Culture) ?? "Remote_Pin_PasswordRequired";

        public static string Remote_Pin_PinEmpty => ResourceManager.GetString("Remote_Pin_PinEmpty", Culture) ?? "Remote_Pin_PinEmpty";

        public static string Remote_Pin_PortRangeFormat => ResourceManager.GetString("Remote_Pin_PortRangeFormat", Culture) ?? "Remote_Pin_PortRangeFormat";

        public static string Remote_Pin_Rejected => ResourceManager.GetString("Remote_Pin_Rejected", Culture) ?? "Remote_Pin_Rejected";

        public static string Remote_Pin_Timeout => ResourceManager.GetString("Remote_Pin_Timeout", Culture) ?? "Remote_Pin_Timeout";

        public static string Remote_Setup_ChannelNotUpdatedRetryFormat => ResourceManager.GetString("Remote_Setup_ChannelNotUpdatedRetryFormat", Culture) ?? "Remote_Setup_ChannelNotUpdatedRetryFormat";

        public static string Remote_Setup_ClosingMoonlightInstance => ResourceManager.GetString("Remote_Setup_ClosingMoonlightInstance", Culture) ?? "Remote_Setup_ClosingMoonlightInstance";

        public static string Remote_Setup_DownloadEmptyFile => ResourceManager.GetString("Remote_Setup_DownloadEmptyFile", Culture) ?? "Remote_Setup_DownloadEmptyFile";

        public static string Remote_Setup_DownloadHashMismatchFormat => ResourceManager.GetString("Remote_Setup_DownloadHashMismatchFormat", Culture) ?? "Remote_Setup_DownloadHashMismatchFormat";

        public static string Remote_Setup_Downloading => ResourceManager.GetString("Remote_Setup_Downloading", Culture) ?? "Remote_Setup_Downloading";

        public static string Remote_Setup_DownloadingPercentFormat => ResourceManager.GetString("Remote_Setup_DownloadingPercentFormat", Culture) ?? "Remote_Setup_DownloadingPercentFormat";

        public static string Remote_Setup_DownloadNotExecutable => ResourceManager.GetString("Remote_Setup_DownloadNotExecutable", Culture) ?? "Remote_Setup_DownloadNotExecutable";

        public static string Remote_Setup_DownloadSignatureBrokenFormat => ResourceManager.GetString("Remote_Setup_DownloadSignatureBrokenFormat", Culture) ?? "Remote_Setup_DownloadSignatureBrokenFormat";

        public static string Remote_Setup_DownloadSignatureDistrustedFormat => ResourceManager.GetString("Remote_Setup_DownloadSignatureDistrustedFormat", Culture) ?? "Remote_Setup_DownloadSignatureDistrustedFormat";

        public static string Remote_Setup_DownloadTruncatedFormat => ResourceManager.GetString("Remote_Setup_DownloadTruncatedFormat", Culture) ?? "Remote_Setup_DownloadTruncatedFormat";

        public static string Remote_Setup_DownloadVerifyFileErrorFormat => ResourceManager.GetString("Remote_Setup_DownloadVerifyFileErrorFormat", Culture) ?? "Remote_Setup_DownloadVerifyFileErrorFormat";

        public static string Remote_Setup_FileErrorFormat => ResourceManager.GetString("Remote_Setup_FileErrorFormat", Culture) ?? "Remote_Setup_FileErrorFormat";

        public static string Remote_Setup_FlowStreamHostPortFormat => ResourceManager.GetString("Remote_Setup_FlowStreamHostPortFormat", Culture) ?? "Remote_Setup_FlowStreamHostPortFormat";

        public static string Remote_Setup_InstallationCancelled => ResourceManager.GetString("Remote_Setup_InstallationCancelled", Culture) ?? "Remote_Setup_InstallationCancelled";

        public static string Remote_Setup_InstallComplete2 => ResourceManager.GetString("Remote_Setup_InstallComplete2", Culture) ?? "Remote_Setup_InstallComplete2";

        public static string Remote_Setup_InstalledButServiceNotRunningFormat => ResourceManager.GetString("Remote_Setup_InstalledButServiceNotRunningFormat", Culture) ?? "Remote_Setup_InstalledButServiceNotRunningFormat";

        public static string Remote_Setup_InstallerNotFoundForArchFormat => ResourceManager.GetString("Remote_Setup_InstallerNotFoundForArchFormat", Culture) ?? "Remote_Setup_InstallerNotFoundForArchFormat";

        public static string Remote_Setup_InstallerProcessStartFailed => ResourceManager.GetString("Remote_Setup_InstallerProcessStartFailed", Culture) ?? "Remote_Setup_InstallerProcessStartFailed";

        public static string Remote_Setup_InstallerTimeout6m => ResourceManager.GetString("Remote_Setup_InstallerTimeout6m", Culture) ?? "Remote_Setup_InstallerTimeout6m";

        public static string Remote_Setup_InstallFailedFormat => ResourceManager.GetString("Remote_Setup_InstallFailedFormat", Culture) ?? "Remote_Setup_InstallFailedFormat";

        public static string Remote_Setup_InstallFailedNoResponse => ResourceManager.GetString("Remote_Setup_InstallFailedNoResponse", Culture) ?? "Remote_Setup_InstallFailedNoResponse";

        public static string Remote_Setup_Installing2 => ResourceManager.GetString("Remote_Setup_Installing2", Culture) ?? "Remote_Setup_Installing2";

        public static string Remote_Setup_LockedBeforeInstallFormat => ResourceManager.GetString("Remote_Setup_LockedBeforeInstallFormat", Culture) ?? "Remote_Setup_LockedBeforeInstallFormat";

        public static string Remote_Setup_MoonlightNotInstalledFlowStreamIsSeparate => ResourceManager.GetString("Remote_Setup_MoonlightNotInstalledFlowStreamIsSeparate", Culture) ?? "Remote_Setup_MoonlightNotInstalledFlowStreamIsSeparate";

        public static string Remote_Setup_MoonlightUninstallerNotFound => ResourceManager.GetString("Remote_Setup_MoonlightUninstallerNotFound", Culture) ?? "Remote_Setup_MoonlightUninstallerNotFound";

        public static string Remote_Setup_MsiBusyFormat => ResourceManager.GetString("Remote_Setup_MsiBusyFormat", Culture) ?? "Remote_Setup_MsiBusyFormat";

        public static string Remote_Setup_MsiFailedFormat => ResourceManager.GetString("Remote_Setup_MsiFailedFormat", Culture) ?? "Remote_Setup_MsiFailedFormat";

        public static string Remote_Setup_NetworkErrorFormat => ResourceManager.GetString("Remote_Setup_NetworkErrorFormat", Culture) ?? "Remote_Setup_NetworkErrorFormat";

        public static string Remote_Setup_NoInstallerAssetFormat => ResourceManager.GetString("Remote_Setup_NoInstallerAssetFormat", Culture) ?? "Remote_Setup_NoInstallerAssetFormat";

        public static string Remote_Setup_NoNewerInstallerFormat => ResourceManager.GetString("Remote_Setup_NoNewerInstallerFormat", Culture) ?? "Remote_Setup_NoNewerInstallerFormat";

        public static string Remote_Setup_NotInstalled => ResourceManager.GetString("Remote_Setup_NotInstalled", Culture) ?? "Remote_Setup_NotInstalled";

        public static string Remote_Setup_OldNsisRemoveFailedFormat => ResourceManager.GetString("Remote_Setup_OldNsisRemoveFailedFormat", Culture) ?? "Remote_Setup_OldNsisRemoveFailedFormat";

        public static string Remote_Setup_PermissionOrAdminProblemFormat => ResourceManager.GetString("Remote_Setup_PermissionOrAdminProblemFormat", Culture) ?? "Remote_Setup_PermissionOrAdminProblemFormat";

        public static string Remote_Setup_PostInstallNotFound => ResourceManager.GetString("Remote_Setup_PostInstallNotFound", Culture) ?? "Remote_Setup_PostInstallNotFound";

        public static string Remote_Setup_PostInstallVersionUnchangedFormat => ResourceManager.GetString("Remote_Setup_PostInstallVersionUnchangedFormat", Culture) ?? "Remote_Setup_PostInstallVersionUnchangedFormat";

        public static string Remote_Setup_PostUninstallStillInstalled => ResourceManager.GetString("Remote_Setup_PostUninstallStillInstalled", Culture) ?? "Remote_Setup_PostUninstallStillInstalled";
    }
}

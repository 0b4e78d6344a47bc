/*
 * Crash-dialog display modes and keys for startup-related settings.
 */
namespace DorraTra.UI.Dialogs;

public enum CrashDialogMode { Dialog, Toast, None }

public enum FlowStartupSettingsKey
{
    AutoStart,
    AutoStartAsAdmin,
    AutoStartHidden,
    AlwaysRunAsAdmin,
    AlwaysStartHidden,
    MinimizeToTray,
}

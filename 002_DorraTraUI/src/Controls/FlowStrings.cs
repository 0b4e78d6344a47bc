/*
 * Exposes the resource strings used by the flow controls under control-facing names, as a
 * stateless static class. Each property is expression-bodied, so every read calls through to
 * Strings again and nothing is cached here. A caller that stores the value, such as a dependency
 * property default, keeps whatever text was current at that moment.
 */
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

/// <summary>
/// Centralized strings for flow components, resolved from
/// <see cref="Strings"/> (the .NET resource pipeline) so the resource files
/// are the single source of truth.
/// </summary>
public static class FlowStrings
{
    /// <summary>
    /// Each property maps to exactly one resource; Ok, Cancel and Yes read Common_-prefixed entries
    /// while No reads Strings.No.
    /// </summary>
    public static string Ok => Strings.Common_OK;
    public static string Cancel => Strings.Common_Cancel;
    public static string Yes => Strings.Common_Yes;
    public static string No => Strings.No;
    public static string Copy => Strings.Copy;
    public static string CopyDone => Strings.Copied;
    public static string InfoTitle => Strings.MsgBox_InfoTitle;
    /// <summary>
    /// Several properties read resources whose names differ from their own, such as SuccessTitle
    /// reading Done_2; the mapping here, not the property name, decides the text.
    /// </summary>
    public static string SuccessTitle => Strings.Done_2;
    public static string WarningTitle => Strings.Common_Warning;
    public static string ErrorTitle => Strings.Common_Error;
    public static string ConfirmTitle => Strings.MsgBox_ConfirmTitle;
    public static string DeleteConfirmTitle => Strings.ConfirmDelete;
    public static string DontAskAgain => Strings.DontAskAgain;
    public static string KeyboardShortcuts => Strings.KeyboardShortcuts;
    public static string NoShortcuts => Strings.NoShortcuts;
    public static string NotificationHeader => Strings.Notifications_2;
    public static string NotificationEmpty => Strings.NoRecentNotifications;
    public static string NotificationClearAll => Strings.ClearAll_2;
    public static string SidebarToggle => Strings.Sidebar_ToggleCollapse;
    public static string ColorPickerTitle => Strings.EditColor;
    public static string TagInputPlaceholder => Strings.TypeATagAndPressEnter;
    /// <summary>
    /// CascaderPlaceholder and MultiComboPlaceholder both read Strings.Pick, so changing that
    /// resource changes both placeholders.
    /// </summary>
    public static string CascaderPlaceholder => Strings.Pick;
    public static string MultiComboPlaceholder => Strings.Pick;
    public static string TransferListSourceTitle => Strings.Available;
    public static string TransferListTargetTitle => Strings.Selected;
    public static string TransferListMoveAllRight => Strings.AllToRight;
    public static string TransferListMoveRight => Strings.SelectionToRight;
    public static string TransferListMoveLeft => Strings.SelectionToLeft;
    public static string TransferListMoveAllLeft => Strings.AllToLeft;
    public static string SignaturePadPrompt => Strings.SignHere;
    public static string PasswordToggleTooltip => Strings.ShowHidePassword;
    /// <summary>
    /// Returned as-is; this class does no formatting on it.
    /// </summary>
    public static string DiffViewerTooLarge => Strings.Diff_TooLargeFormat;
    public static string TransferListEmpty => Strings.Empty_2;

    // Window chrome
    public static string Close => Strings.Common_Close;
    public static string Minimize => Strings.Minimize;
    public static string Maximize => Strings.Maximize;
    public static string Restore => Strings.RestoreSize;

    // Shared
    public static string Clear => Strings.Clear;
    public static string DatePickerPlaceholder => Strings.PickADate_2;
}

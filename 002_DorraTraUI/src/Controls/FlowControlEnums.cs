/*
 * Enumerations shared by the Flow controls for variants, sizes, states and layout choices. Members
 * without explicit values are numbered from zero in declaration order, so the first member of each
 * such enum is its default.
 */
namespace DorraTra.UI.Controls;

/// <summary>
/// None is zero, so an unset hue is None. This list includes Teal, which FlowIconTone lacks.
/// </summary>
public enum FlowAreaHue { None, Blue, Green, Amber, Mint, Lavender, Rose, Peach, Gray, Teal }

public enum FlowAvatarSize { XS, Small, Base, Large, XL }

/// <summary>
/// Neutral is zero and so is the default. ChipOnVariant picks Accent for an on state and Neutral
/// otherwise.
/// </summary>
public enum FlowBadgeVariant { Neutral, Accent, Success, Warning, Error, Info }

public enum FlowBannerVariant { Info, Success, Warning, Error }

public enum FlowButtonVariant { Primary, Secondary, Ghost, Destructive, Link, PrimarySoft, DangerSoft, AreaSoft }

public enum FlowCardVariant { Outlined, Filled, Elevated, Ghost }

public enum FlowCodeLanguage { None, CSharp, Json, Xml }

public enum FlowControlSize { Small, Base, Large }

/// <summary>
/// Ok is zero, so an unset value is Ok, not None.
/// </summary>
public enum FlowDialogButtons { Ok, OkCancel, YesNo, YesNoCancel, None }

public enum FlowDialogResult { None, Ok, Cancel, Yes, No }

public enum FlowDiffMode { Unified, SideBySide }

public enum FlowDockSide { Left, Right }

public enum FlowFileExplorerPane { None, Details, Preview }

public enum FlowFileExplorerSortKey { Name, Size, Kind, Modified }

public enum FlowFileExplorerView { Details, LargeIcons, List, ExtraLargeIcons, MediumIcons, SmallIcons, Tiles, Content }

public enum FlowFilePreviewKind { Empty, Text, Image, Hex, Unsupported }

public enum FlowIconTone { Auto, Neutral, Blue, Green, Amber, Mint, Lavender, Rose, Peach, Gray }

public enum FlowInputMode { Text, Password, Code }

public enum FlowLogLevel { Debug, Info, Success, Warning, Error }

/// <summary>
/// The values are explicit. Danger at 9 leaves 6 through 8 unused, so numeric ordering puts it
/// after every other group.
/// </summary>
public enum FlowMenuGroup
{
    Primary = 0,
    Actions = 1,
    Edit = 2,
    Organize = 3,
    Info = 4,
    List = 5,
    Danger = 9,
}

public enum FlowMessageBoxIcon { None, Info, Success, Warning, Error, Question }

public enum FlowPathFieldMode { OpenFile, SaveFile, Folder }

public enum FlowSectionHeaderVariant { AccentBar, Icon, Plain }

public enum FlowSettingRowLayout { Auto, Inline, Stacked }

public enum FlowSettingsPlacement { AfterGeneral, BeforeReset }

public enum FlowSettingsSaveMode { Save, None }

public enum FlowSettingsSaveOutcome { Saved, NothingToSave, Blocked, Failed }

public enum FlowSettingsSectionKind { General, App, Startup, Notifications, Update, Account, Shortcuts, Reset, About }

public enum FlowSidebarMode { Rail, Drawer }

public enum FlowSkeletonShape { Rectangle, Circle, Text }

public enum FlowStatTrend { Neutral, Up, Down }

public enum FlowStatusDotState { Offline, Online, Warning, Error, Info, Idle }

public enum FlowStatusKind { Neutral, Info, Success, Warning, Error }

public enum FlowStepperOrientation { Horizontal, Vertical }

public enum FlowStepperState { Pending, Current, Completed, Error }

public enum FlowToastVariant { Info, Success, Warning, Error }

public enum MarqueeHitMode { Auto, Rows, Bounds }

/// <summary>
/// CountdownElapsed is an alias carrying Timeout's value. Comparisons cannot tell the two apart,
/// and one switch cannot have case labels for both.
/// </summary>
public enum TimedConfirmReason { User, Timeout, NoScreen, Remembered, Cancelled, CountdownElapsed = Timeout }

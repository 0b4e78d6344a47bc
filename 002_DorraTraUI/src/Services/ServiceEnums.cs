/*
 * Service enumerations for theme, density, file dialogs, motion, notification levels, preview
 * content, reset outcome, toasts and tray status.
 */
using System;

namespace DorraTra.UI.Services;

public enum AppTheme { System, Light, Dark }

public enum Density { Comfortable, Compact }

internal enum FileDialogKind { Open, Save, Folder }

public enum FlowMotionPreference { System, On, Off }

/// <summary>
/// Flag bits 1, 2 and 4 combine, so Error | Info is 5 and None is zero.
/// </summary>
[Flags]
public enum FlowNotificationLevels
{
    None = 0,
    Error = 1,
    Warning = 2,
    Info = 4,
}

public enum FlowPreviewContentKind { Empty, Loading, Image, Video, Audio, Text, Shell, Folder, Unavailable }

public enum FlowResetOutcome { Applied, RestartRequired, NotDone }

public enum FlowToastType { Info, Success, Warning, Error }

public enum FlowTrayStatus { Off, Ok, Warning, Error }

/*
 * Picker modes: open one file or several, save a file, or pick a folder.
 */
#nullable enable
namespace DorraTra.UI.Controls;

internal enum FlowFilePickerMode { OpenFile, OpenFiles, SaveFile, PickFolder }

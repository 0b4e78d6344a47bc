/*
 * Folder picker entry point that reuses FlowFileDialog.ShowPicker in folder mode, with no filter
 * and Strings.SelectFolder as the default title; it returns null on cancel.
 */
using System.Windows;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Controls;

public static class FlowFolderDialog
{
    public static string? PickFolder(
        string? title = null,
        string? initialDirectory = null,
        Window? owner = null,
        string? historyKey = null) =>
        FlowDialogHelpers.OnUiThread(() =>
            FlowFileDialog.ShowPicker(FlowFilePickerMode.PickFolder, title, Strings.SelectFolder, null, initialDirectory, null, null,
                    owner, historyKey)
                ?.SelectedPath,
            owner);
}

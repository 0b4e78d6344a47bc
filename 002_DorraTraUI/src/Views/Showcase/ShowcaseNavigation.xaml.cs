/*
 * Code-behind for a navigation-controls demo page. It loads demo data once the XAML is built and
 * handles a drawer button, a command palette button and a flyout toggle. Opening the drawer is
 * left to whoever hosts the page, which only raises OpenDrawerRequested. The command palette opens
 * over the window that contains the page, with sample commands built fresh each time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DorraTra.UI.Controls;
using DorraTra.UI.Resources;

namespace DorraTra.UI.Views.Showcase;

public partial class ShowcaseNavigation : UserControl
{
    public ShowcaseNavigation()
    {
        InitializeComponent();
        GameOrderDemo.Load();
    }

    /// <summary>
    /// Raised with empty arguments. If no handler is attached, the drawer button does nothing.
    /// </summary>
    public event EventHandler? OpenDrawerRequested;

    private void OnOpenDemoDrawer(object sender, RoutedEventArgs e)
        => OpenDrawerRequested?.Invoke(this, EventArgs.Empty);

    private void OnOpenCommandPalette(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        // A page that is not yet inside a window has no owner for the palette, so the click is
        // ignored.
        if (owner is null) return;

        // BuildSampleCommands runs on each click, so every opening gets new command instances.
        FlowCommandPalette.Show(owner, BuildSampleCommands());
    }

    /// <summary>FlowFlyout demo — toggles the demo flyout.</summary>
    private void FlyoutTrigger_Click(object sender, RoutedEventArgs e)
        => DemoFlyout.IsOpen = !DemoFlyout.IsOpen;

    /// <summary>Sample entries for the command palette demo; Title/Category come from the localized strings.
    /// Invoking an entry shows a message or does nothing.</summary>
    private static FlowCommand[] BuildSampleCommands() =>
    [
        new() { Id = "file.new",   Title = Strings.NewFile,    Category = Strings.File_2,    InputGestureText = "Shift+Alt+Q", Invoke = () => FlowMessageBox.Info(Strings.NewFile) },
        new() { Id = "file.open",  Title = Strings.OpenFile_2, Category = Strings.File_2,    InputGestureText = "Shift+Alt+W", Invoke = () => FlowMessageBox.Info(Strings.Open_4) },
        new() { Id = "file.save",  Title = Strings.Common_Save,Category = Strings.File_2,    InputGestureText = "Shift+Alt+S", Invoke = () => FlowMessageBox.Info(Strings.Common_Save) },
        new() { Id = "edit.undo",  Title = Strings.Undo_2,     Category = Strings.Common_Edit,InputGestureText = "Ctrl+Z", Invoke = () => { } },
        new() { Id = "edit.redo",  Title = Strings.Redo_2,     Category = Strings.Common_Edit,InputGestureText = "Shift+Alt+Z", Invoke = () => { } },
        new() { Id = "view.theme", Title = Strings.ToggleTheme_2,Category = Strings.View,   Invoke = () => { } },
        new() { Id = "help.about", Title = Strings.Info,       Category = Strings.Help_2,    Invoke = () => FlowMessageBox.Info("DorraTra.UI Showcase") },
    ];
}

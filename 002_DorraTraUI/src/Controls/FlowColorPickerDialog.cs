/*
 * Shows a modal color picker and returns the chosen color, or null when the window closes without
 * confirming. Pick builds the picker, an OK/Cancel footer, a two-row grid and a fixed-width window
 * entirely in code. It then wires button and key handlers that all set one local confirmed flag
 * before closing. The flag, not the window's DialogResult, decides whether the picker's final
 * SelectedColor is returned after ShowDialog ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTra.UI.Controls;

/// <summary>
/// Static entry point for a color-picker popup. Opens FlowColorPicker inside a
/// FlowWindow with an OK/Cancel footer. Enter confirms; Esc or Ctrl+W cancels.
/// Returns null on Cancel.
/// </summary>
public static class FlowColorPickerDialog
{
    /// <param name="initial">Starting color shown in the picker.</param>
    /// <param name="title">Window title bar text — defaults to the localized color picker title so callers don't need to pass one for simple single-purpose pickers.</param>
    /// <param name="owner">Window the picker centers over; falls back to the resolved dialog owner, then plain CenterScreen.</param>
    public static Color? Pick(Color initial, string? title = null, Window? owner = null)
    {
        // When no owner is passed and the helper also yields null, the window is centered on the
        // screen instead of over an owner.
        Window? resolvedOwner = owner ?? FlowDialogHelpers.ResolveOwner();

        FlowColorPicker picker = new()
        {
            SelectedColor = initial,
            Margin = new Thickness(20, 20, 20, 16),
        };

        // A local static factory gives both footer buttons the same minimum width of 84.
        static FlowButton ChromeButton(string content, FlowButtonVariant variant) => new()
        {
            Content = content,
            Variant = variant,
            MinWidth = 84,
        };

        FlowButton okButton = ChromeButton(FlowStrings.Ok, FlowButtonVariant.PrimarySoft);
        FlowButton cancelButton = ChromeButton(FlowStrings.Cancel, FlowButtonVariant.Secondary);
        // Cancel is added to the right-aligned row before OK, so the right margin sets the 8-unit
        // gap between the two buttons.
        cancelButton.Margin = new Thickness(0, 0, 8, 0);

        StackPanel footer = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        footer.Children.Add(cancelButton);
        footer.Children.Add(okButton);

        Border footerBar = new()
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 12, 20, 12),
            Child = footer,
        };
        // These are resource references rather than fixed brushes, so the footer follows theme
        // changes while the dialog is open.
        footerBar.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtleBrush");
        footerBar.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");

        Grid body = new();
        // The star row gives the picker the space left over, and the auto row fits the footer to
        // its content, so with SizeToContent.Height the window height is the picker's height plus
        // the footer's.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(picker, 0);
        Grid.SetRow(footerBar, 1);
        body.Children.Add(picker);
        body.Children.Add(footerBar);

        FlowWindow window = new()
        {
            Title = string.IsNullOrWhiteSpace(title) ? FlowStrings.ColorPickerTitle : title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowMaximizeButton = false,
            ShowMinimizeButton = false,
            Owner = resolvedOwner,
            WindowStartupLocation = resolvedOwner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Content = body,
        };

        // The closures capture this flag. Closing by any other route, such as the title bar,
        // leaves it false and makes Pick return null.
        bool confirmed = false;
        okButton.Click += (_, _) =>
        {
            confirmed = true;
            window.DialogResult = true;
            window.Close();
        };
        cancelButton.Click += (_, _) =>
        {
            confirmed = false;
            window.DialogResult = false;
            window.Close();
        };
        // PreviewKeyDown tunnels from the window down, so Enter and Esc are seen before any
        // focused control inside the picker. Marking the event handled keeps that control from
        // also acting on the key. Ctrl+W matches only when Control is the sole modifier held.
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                confirmed = true;
                window.DialogResult = true;
                window.Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape || (e.Key == Key.W && Keyboard.Modifiers == ModifierKeys.Control))
            {
                confirmed = false;
                window.DialogResult = false;
                window.Close();
                e.Handled = true;
            }
        };

        // This blocks until one of the handlers above, or the user, closes the window.
        window.ShowDialog();
        // The color returned is the picker's value at close time, which is the initial color if
        // the user changed nothing.
        return confirmed ? picker.SelectedColor : null;
    }
}

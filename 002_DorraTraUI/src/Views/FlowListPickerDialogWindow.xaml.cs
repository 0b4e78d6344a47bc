/*
 * Shows a modal list of strings and reports the index the user confirmed. The default index is
 * preselected when it is valid; otherwise the first item is. Double-click, Enter and the confirm
 * button accept, while Escape, Ctrl+B and the cancel button reject. Finish records Outcome and
 * closes the window the same way as the input dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorraTra.UI.Controls;

namespace DorraTra.UI.Views;

/// <summary>
/// 플로우 선택지 모달.
/// </summary>
public partial class FlowListPickerDialogWindow : FlowWindow
{
    /// <summary>
    /// Stays -1 until a confirm; a cancel leaves it at -1.
    /// </summary>
    public int SelectedIndex { get; private set; } = -1;

    public FlowListPickerDialogWindow(string title, string message, IList<string> items, int defaultIndex, string? confirmText = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(confirmText))
        {
            ConfirmButton.Content = confirmText;
        }
        Title = title ?? string.Empty;
        TitleText.Text = title ?? string.Empty;
        MessageText.Text = message ?? string.Empty;
        TitleText.Visibility = string.IsNullOrEmpty(TitleText.Text) ? Visibility.Collapsed : Visibility.Visible;
        MessageText.Visibility = string.IsNullOrEmpty(MessageText.Text) ? Visibility.Collapsed : Visibility.Visible;
        foreach (var item in items)
        {
            ItemsList.Items.Add(item);
        }

        if (items.Count > 0)
        {
            // For example, with 3 items, a defaultIndex of 5 or -1 selects 0 and a defaultIndex of
            // 2 selects 2. An empty list leaves nothing selected.
            ItemsList.SelectedIndex = defaultIndex >= 0 && defaultIndex < items.Count ? defaultIndex : 0;
        }

        ItemsList.MouseDoubleClick += (_, _) =>
        {
            // A double-click with nothing selected is ignored.
            if (ItemsList.SelectedIndex >= 0)
            {
                Confirm();
            }
        };

        ConfirmButton.Click += (_, _) => Confirm();
        CancelButton.Click += (_, _) => Cancel();
        Loaded += (_, _) =>
        {
            ItemsList.Focus();
            Keyboard.Focus(ItemsList);
        };
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // 포커스된 버튼이 있으면 Enter를 그 버튼에 맡긴다.
            if (DialogKeyRouting.TryClickFocusedButton(e))
            {
                return;
            }

            // With no selection, Enter is left unhandled and carries on to other handlers.
            if (ItemsList.SelectedIndex >= 0)
            {
                Confirm();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape || (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control))
        {
            Cancel();
            e.Handled = true;
        }
    }

    private void Confirm()
    {
        // When the list is empty, the confirm button stores -1 while Outcome becomes true.
        SelectedIndex = ItemsList.SelectedIndex;
        Finish(ok: true);
    }

    private void Cancel()
    {
        Finish(ok: false);
    }

    internal bool? Outcome { get; private set; }

    /// <summary>
    /// The modal case sets DialogResult; if that throws because this window was not shown modally,
    /// Close is used instead.
    /// </summary>
    private void Finish(bool ok)
    {
        Outcome = ok;
        if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
        {
            try { DialogResult = ok; }
            catch (InvalidOperationException) { Close(); }
        }
        else
        {
            Close();   // Show()로 띄운 비모달 창 — DialogResult 설정 시 InvalidOperationException
        }
    }
}

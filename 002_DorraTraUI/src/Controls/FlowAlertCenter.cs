using System.Windows;
using DorraTra.UI.Services;

namespace DorraTra.UI.Controls
{
    /// <summary>
    /// Facade for everyday alerting. One method per intent: <see cref="Critical"/> asks for a modal
    /// confirmation, the others post a toast.
    /// </summary>
    public static class FlowAlertCenter
    {
        /// <summary>
        /// Confirmation gate for purchase/install/login/account change.
        /// Set <paramref name="isDestructive"/> to use the destructive confirm variant.
        /// </summary>
        public static FlowDialogResult Critical(string message, string? title = null, Window? owner = null, bool isDestructive = false)
        {
            // The destructive variant ignores the YesNo choice and uses that confirm's own
            // buttons. Both paths block until the user answers.
            return isDestructive
                ? FlowMessageBox.ConfirmDestructive(message, title, owner)
                : FlowMessageBox.Question(message, title, FlowDialogButtons.YesNo, owner);
        }

        /// <summary>Failure notice on the toast rail. Non-modal, no return value.</summary>
        public static void Error(string message, string? title = null)
            => FlowToastHost.Show(message, FlowToastType.Error, durationSeconds: 5, title: title);

        /// <summary>Warning notice on the toast rail. Non-modal, no return value.</summary>
        public static void Warning(string message, string? title = null)
            => FlowToastHost.Show(message, FlowToastType.Warning, durationSeconds: 4, title: title);

        /// <summary>Neutral informational notice on the toast rail.</summary>
        public static void Info(string message, string? title = null)
            => FlowToastHost.Show(message, FlowToastType.Info, durationSeconds: 3, title: title);

        /// <summary>Routine confirmation on the toast rail.</summary>
        public static void Success(string message, string? title = null)
            => FlowToastHost.Show(message, FlowToastType.Success, durationSeconds: 2, title: title);
    }
}

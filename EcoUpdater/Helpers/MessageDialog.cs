using MahApps.Metro.Controls.Dialogs;

using System.Threading.Tasks;
using System.Windows;

namespace EcoUpdater.Helpers
{
    /// <summary>
    /// Statyczna klasa pozwalająca na wyświetlenie okna wiadomości.
    /// </summary>
    public static class MessageDialog
    {
        /// <summary>
        /// Wyświetla MessageBox z <paramref name="title"/> i wiadomością <paramref name="message"/> z wszystkimi mozliwymi opcjami.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        /// <param name="style"></param>
        /// <returns></returns>
        public static async Task<MessageDialogResult> Display(string title, string message, MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings options = null)
        {
            // Stays Canceled if the dialog task never assigns a result.
            var result = MessageDialogResult.Canceled;

            // Runs on the UI thread and assumes the first application window is a MetroWindow,
            // since the dialog needs a Metro host.
            await Application.Current.Dispatcher.Invoke(
                async () => result = await DialogManager.ShowMessageAsync((MahApps.Metro.Controls.MetroWindow)Application.Current.Windows[0],
                    title,
                    message,
                    style,
                    options));

            return result;
        }
    }
}

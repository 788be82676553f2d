// Stand-in for MahApps.Metro (not served on this NuGet): only what EcoUpdater uses.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative = 0,
        AffirmativeAndNegative = 1,
        AffirmativeAndNegativeAndSingleAuxiliary = 2
    }

    public enum MessageDialogResult
    {
        Canceled = -1,
        Negative = 0,
        Affirmative = 1,
        FirstAuxiliary
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        public string FirstAuxiliaryButtonText { get; set; } = "Cancel";
    }

    public static class DialogManager
    {
        /// <summary>
        /// Shows a modal window owned by <paramref name="window"/> with the message and the
        /// buttons the style asks for, and returns the one pressed; Negative, as the declining
        /// button, when closed otherwise (Escape, the close box). Enter presses the affirmative button.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            settings = settings ?? new MetroDialogSettings();
            var result = MessageDialogResult.Negative;

            var dialog = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                MinWidth = 300,
                MaxWidth = 600
            };
            if (window != null && window.IsVisible)
                dialog.Owner = window;
            else
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                    dialog.Close();
            };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            void AddButton(string text, string fallback, MessageDialogResult value)
            {
                var button = new Button
                {
                    Content = text ?? fallback,
                    MinWidth = 80,
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(8, 2, 8, 2),
                    IsDefault = value == MessageDialogResult.Affirmative
                };
                button.Click += (s, e) =>
                {
                    result = value;
                    dialog.Close();
                };
                buttons.Children.Add(button);
            }

            AddButton(settings.AffirmativeButtonText, "OK", MessageDialogResult.Affirmative);
            if (style != MessageDialogStyle.Affirmative)
                AddButton(settings.NegativeButtonText, "Cancel", MessageDialogResult.Negative);
            if (style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary)
                AddButton(settings.FirstAuxiliaryButtonText, "Cancel", MessageDialogResult.FirstAuxiliary);

            var content = new StackPanel { Margin = new Thickness(16) };
            content.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            content.Children.Add(buttons);
            dialog.Content = content;

            // ShowDialog blocks until the window closes, so the task returned is already complete.
            // MahApps instead shows the dialog inside the MetroWindow and returns a task that
            // completes when a button is pressed.
            dialog.ShowDialog();
            return Task.FromResult(result);
        }
    }
}

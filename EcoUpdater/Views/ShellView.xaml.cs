/*
 * Main window code-behind that loads its XAML and intercepts one shortcut in the preview key
 * event.
 */
using EcoUpdater.ViewModels;
using MahApps.Metro.Controls;
using System.Windows.Input;

namespace EcoUpdater.Views
{
    public partial class ShellView : MetroWindow
    {
        public ShellView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Ctrl+Shift+P shows the password box on device selection (ShortcutsEnum.DisplayPasswordBox).
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // The modifiers must be exactly Control and Shift; adding Alt does not match.
            if (e.Key == Key.P && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ((ShellViewModel)DataContext).DisplayPasswordBoxShortcutAction();
                // Setting Handled keeps the focused control from also getting the key.
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}

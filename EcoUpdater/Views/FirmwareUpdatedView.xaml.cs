/*
 * Code-behind for the firmware-updated view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace EcoUpdater.Views
{
    public partial class FirmwareUpdatedView : UserControl
    {
        public FirmwareUpdatedView()
        {
            InitializeComponent();
        }
    }
}

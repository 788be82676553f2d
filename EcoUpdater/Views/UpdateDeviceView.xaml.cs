/*
 * Code-behind for the update device view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace EcoUpdater.Views
{
    public partial class UpdateDeviceView : UserControl
    {
        public UpdateDeviceView()
        {
            InitializeComponent();
        }
    }
}

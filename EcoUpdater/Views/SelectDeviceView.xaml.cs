/*
 * Code-behind for the device selection view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace EcoUpdater.Views
{
    public partial class SelectDeviceView : UserControl
    {
        public SelectDeviceView()
        {
            InitializeComponent();
        }
    }
}

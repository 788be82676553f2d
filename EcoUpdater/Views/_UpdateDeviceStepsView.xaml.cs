/*
 * Code-behind for the _UpdateDeviceStepsView; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace EcoUpdater.Views
{
    public partial class _UpdateDeviceStepsView : UserControl
    {
        public _UpdateDeviceStepsView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the firmware selection view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace EcoUpdater.Views
{
    public partial class SelectFirmwareView : UserControl
    {
        public SelectFirmwareView()
        {
            InitializeComponent();
        }
    }
}

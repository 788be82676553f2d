/*
 * Code-behind for the transmission indicator view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace EcoUpdater.Views
{
    public partial class TransmissionIndicatorView : UserControl
    {
        public TransmissionIndicatorView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for the automatic update view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace EcoUpdater.Views
{
    public partial class AutomaticUpdateView : UserControl
    {
        public AutomaticUpdateView()
        {
            InitializeComponent();
        }
    }
}

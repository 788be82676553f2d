// Stand-in for MahApps.Metro (not served on this NuGet): only what EcoUpdater uses.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A plain Window; the dialogs are owned by it.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}

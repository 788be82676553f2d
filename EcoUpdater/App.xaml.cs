using System.Windows;

namespace EcoUpdater
{
    public partial class App : Application
    {
    }
}

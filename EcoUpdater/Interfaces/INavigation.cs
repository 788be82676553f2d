using EcoUpdater.Model;

namespace EcoUpdater.Interfaces
{
    /// <summary>
    /// Interfejs opisujący mozliwości nawigacyjne klasy
    /// </summary>
    public interface INavigation
    {
        /// <summary>
        /// Receives the full button state for the navigation panel in one call.
        /// </summary>
        void UpdateNavigationPanel(NavigationModel navigationModel);
    }
}

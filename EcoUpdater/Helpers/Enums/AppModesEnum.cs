/*
 * Lists the application's operating modes. Each mode is labelled through a Display attribute,
 * whose name is looked up in the shared resources to get its localized text.
 */
using System.ComponentModel.DataAnnotations;

namespace EcoUpdater.Helpers.Enums
{
    /// <summary>
    /// Enumerator przechowujący dostępne tryby pracy aplikacji
    /// </summary>
    public enum AppModesEnum
    {
        /// <summary>
        /// Default is the first member and has the value zero, so an unset mode variable reads as
        /// Default.
        /// </summary>
        [Display(Name = "DefaultMode", ResourceType = typeof(I18nResources.Resources))]
        Default,
        [Display(Name = "NoCheck", ResourceType = typeof(I18nResources.Resources))]
        NoDeviceCheck,
        [Display(Name = "NoIdCheck", ResourceType = typeof(I18nResources.Resources))]
        NoIdCheck,
        [Display(Name = "DeadRecovery", ResourceType = typeof(I18nResources.Resources))]
        DeadRecovery
    }
}

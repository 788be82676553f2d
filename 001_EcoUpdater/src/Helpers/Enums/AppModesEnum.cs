using System.ComponentModel.DataAnnotations;

namespace EcoUpdater.Helpers.Enums
{
    /// <summary>
    /// Enumerator przechowujący dostępne tryby pracy aplikacji
    /// </summary>
    public enum AppModesEnum
    {
        /// <summary>
        /// Default mode uses the WriteError4P_Timeout resource key for its display text.
        /// </summary>
        [Display(Name = "WriteError4P_Timeout", ResourceType = typeof(I18nResources.Resources))]
        Default,
        [Display(Name = "NoCheck", ResourceType = typeof(I18nResources.Resources))]
        NoDeviceCheck,
        [Display(Name = "NoIdCheck", ResourceType = typeof(I18nResources.Resources))]
        NoIdCheck,
        [Display(Name = "DeadRecovery", ResourceType = typeof(I18nResources.Resources))]
        DeadRecovery
    }
}

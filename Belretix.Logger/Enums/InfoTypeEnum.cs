/*
 * Defines the three severity levels a shown message can carry, each with a display name taken from
 * the Resources class.
 */
using System.ComponentModel.DataAnnotations;
using I18nResources;

namespace Belretix.Logger.Enums {
	public enum InfoTypeEnum {
        [Display(Name = "InfoType_Info", ResourceType = typeof(Resources))]
		Info    = 0,
        [Display(Name = "InfoType_Warning", ResourceType = typeof(Resources))]
		Warning = 1,
        [Display(Name = "InfoType_Error", ResourceType = typeof(Resources))]
		Error   = 2
	}
}

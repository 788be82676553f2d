/*
 * Byte-valued result codes 0 to 13 for a 4P write. ACK = 0 is the only member without a display
 * name. Every other member carries a DisplayAttribute whose Name is a key on the I18nResources
 * Resources type, so DisplayAttribute.GetName() returns the localized text instead of the key.
 */
using I18nResources;
using System.ComponentModel.DataAnnotations;

namespace Belretix.Configuration.Enums
{
    public enum ErrosCode4PEnum : byte
    {
        ACK = 0,
        /// <summary>
        /// The key spells RepeatedSegment while the member is RepeatedSgment. Renaming the member
        /// leaves the key unchanged.
        /// </summary>
        [Display(Name = "WriteError4P_RepeatedSegment", ResourceType = typeof(Resources))]
        RepeatedSgment = 1,

        [Display(Name = "WriteError4P_UnsupportedFileType", ResourceType = typeof(Resources))]
        UnsupportedFileType = 2,

        [Display(Name = "WriteError4P_ExceededMaximumFileSize", ResourceType = typeof(Resources))]
        ExceededMaximumFileSize = 3,

        [Display(Name = "WriteError4P_Timeout", ResourceType = typeof(Resources))]
        Timeout = 4,

        [Display(Name = "WriteError4P_SegmentRangeExceeded", ResourceType = typeof(Resources))]
        SegmentRangeExceeded = 5,
        /// <summary>
        /// Przekroczono liczbe bledow uaktualnienia
        /// </summary>
        [Display(Name = "WriteError4P_ErrorEventCounterExceeded", ResourceType = typeof(Resources))]
        ErrorEventCounterExceeded = 6,

        [Display(Name = "WriteError4P_IncorrectSegmentSize", ResourceType = typeof(Resources))]
        IncorrectSegmentSize = 7,
        /// <summary>
        /// Blad inicjalizacji pamieci
        /// </summary>
        [Display(Name = "WriteError4P_MemoryInitializationError", ResourceType = typeof(Resources))]
        MemoryInitializationError = 8,

        [Display(Name = "WriteError4P_WriteToMemoryError", ResourceType = typeof(Resources))]
        WriteToMemoryError = 9,
        /// <summary>
        /// Zbyt niskie napiecie zasilania urzadzenia (&lt;10V)
        /// </summary>
        [Display(Name = "WriteError4P_BatteryVoltageTooLow", ResourceType = typeof(Resources))]
        BatteryVoltageTooLow = 10,

        /// <summary>
        /// The key is WriteError4P_InvalidCRC, not the member name InvalidFileCrc.
        /// </summary>
        [Display(Name = "WriteError4P_InvalidCRC", ResourceType = typeof(Resources))]
        InvalidFileCrc = 11,

        [Display(Name = "WriteError4P_InvalidFileSize", ResourceType = typeof(Resources))]
        InvalidFileSize = 12,

        /// <summary>
        /// This is the highest defined code. Casting a larger byte gives a value with no member and
        /// so no display name.
        /// </summary>
        [Display(Name = "WriteError4P_InvalidFileContent", ResourceType = typeof(Resources))]
        InvalidFileContent = 13,
    }
}

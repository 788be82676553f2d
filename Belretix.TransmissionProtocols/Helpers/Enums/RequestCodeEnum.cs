/*
 * Lists request codes. Eco frames send a code as a single byte, so only its low byte reaches the
 * wire there. GazModem frames send all four bytes, low byte first.
 */
namespace Belretix.TransmissionProtocols.Helpers.Enums
{
    /// <summary>
    /// Values 0x61, 0x62 and 0x63 each belong to two names, so a value cast back to this enum
    /// cannot show which name was meant. WriteConfiguration, 0x10201, does not fit in one byte:
    /// GazModem sends it as 01 02 01 00, while an Eco frame carries only 0x01.
    /// </summary>
    public enum RequestCodeEnum
    {
        /// <summary>Service Search request code.</summary>
        SearchDevice = 0x0A,
        /// <summary>Service Demines request code.</summary>
        CalmDownMasterEcoMax = 0x18,
        /// <summary>Service Let Speak request code.</summary>
        LetTalkMasterEcoMax = 0x19,
        /// <summary>Read hardware and software version code.</summary>
        GetHwSwVersion = 0x40,
        /// <summary>Enter loader mode request code.</summary>
        EnterLoaderMode = 0x60,
        /// <summary>Confirm loader mode request code.</summary>
        ConfirmLoaderMode = 0x61,
        /// <summary>Erase firmware request code.</summary>
        EraseFirmware = 0x62,
        /// <summary>Write firmware request code.</summary>
        WriteFirmware = 0x63,
        /// <summary>Verify firmware request code.</summary>
        VerifyFirmware = 0x65,
        /// <summary>Leave loader mode request code.</summary>
        LeaveLoaderMode = 0x66,


        /// <summary>Erase EEPROM.</summary>
        EraseEeprom = 0x16,
        /// <summary>Read Configuration Schema.</summary>
        ReadConfigurationSchema = 0x1A,
    /// <summary>Write Configuration.</summary>
    WriteConfiguration = 0x10201,
        /// <summary>Get Configuration ActualData.</summary>
        GetConfigActualData = 0x61,
        /// <summary>Set Configuration ActualData.</summary>
        SetConfigActualData = 0x70,
        /// <summary>Get Common Parameters Data.</summary>
        GetCommonParametersData = 0x21,
        /// <summary>Get Profiles Name.</summary>
        GetProfilesName = 0x62,
        /// <summary>Get Non Editable Params Values.</summary>
        GetNonEditableParamsValues = 0x63,
        /// <summary>Get Profile Data.</summary>
        GetProfileData = 0x17,
        /// <summary>Set Common Values.</summary>
        SetCommonValues = 0x11,
        /// <summary>Set Common Ranges.</summary>
        SetCommonRanges = 0x12,
        /// <summary>Set Profiles Names.</summary>
        SetProfilesNames = 0x13,
        /// <summary>Set Non Editable Params Values.</summary>
        SetNonEditableParamsValues = 0x14,
        /// <summary>Set Profile Data.</summary>
        SetProfileData = 0x15,

        /// <summary>
        /// These three codes are answered in ResponseCodeEnum by the same code with bit 0x80 set,
        /// for example 0x41 by 0xC1.
        /// </summary>
        Get4PDetails = 0x41,
        Transfer4P = 0x42,
        Check4P = 0x43
    }
}

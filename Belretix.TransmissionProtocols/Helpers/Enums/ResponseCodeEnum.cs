/*
 * Lists reply function codes. Many are the request code with bit 0x80 set: GetHwSwVersion 0x40
 * answers as 0xC0, ReadConfigurationSchema 0x1A as 0x9A, and SetProfileData 0x15 as 0x95.
 */
namespace Belretix.TransmissionProtocols.Helpers.Enums
{
    /// <summary>
    /// 0xE1 belongs to both ConfirmLoaderMode and GetConfigActualData, and 0xE3 to both
    /// WriteFirmware and GetNonEditableParamsValues, so a received code alone does not identify one
    /// of them. Codes 0x79 through 0x7F form one contiguous block of error answers.
    /// </summary>
    public enum ResponseCodeEnum
    {
        /// <summary>Read hardware and software version request code answer.</summary>
        GetHwSwVersion = 0xC0,

        /// <summary>
        /// 0xE8 is 0x68, the function byte every GazModem request carries, with bit 0x80 set.
        /// </summary>
        GetHwSwVersionGazModem = 0xE8,
        /// <summary>Answer - Incompatible Bootloader.</summary>
        IncompatibleBootloader = 0x79,
        /// <summary>Answer - No Init.</summary>
        NoInit = 0x7A,
        /// <summary>Answer - MAC Error.</summary>
        MacError = 0x7B,
        /// <summary>Answer - Crypto Eng Error.</summary>
        CryptoEngError = 0x7C,
        /// <summary>Answer - Wrong address.</summary>
        WrongAddress = 0x7D,
        /// <summary>Answer - Wrong data size.</summary>
        WrongDataSize = 0x7E,
        /// <summary>Answer - Wrong func.</summary>
        WrongFunc = 0x7F,
        /// <summary>Master identificator answer.</summary>
        MasterIdentificator = 0x81,
        /// <summary>Calm down master answer.</summary>
        CalmDownMaster = 0x82,
        /// <summary>Master loader mode answer.</summary>
        MasterLoaderMode = 0x83,
        /// <summary>Do nothing answer.</summary>
        DoNothing = 0x84,
        /// <summary>Write firmware answer.</summary>
        WriteFirmware = 0xE3,
        /// <summary>Verify firmware answer.</summary>
        VerifyFirmware = 0xE5,
        /// <summary>Enter Loader Mode answer.</summary>
        EnterLoaderMode = 0xE0,
        /// <summary>Confirm loader mode answer.</summary>
        ConfirmLoaderMode = 0xE1,

        /// <summary>Read Configuration Schema answer.</summary>
        ReadConfigurationSchema = 0x9A,
        /// <summary>Answer - Get Configuration ActualData.</summary>
        GetConfigActualData = 0xE1,
        /// <summary>Set Configuration ActualData.</summary>
        SetConfigActualData = 0xF0,
        /// <summary>Get Common Parameters Data.</summary>
        GetCommonParametersData = 0xA1,
        /// <summary>Get Profiles Name.</summary>
        GetProfilesName = 0xE2,
        /// <summary>Get Non Editable Params Values.</summary>
        GetNonEditableParamsValues = 0xE3,
        /// <summary>Get Profile Data.</summary>
        GetProfileData = 0x97,
        /// <summary>Set Common Values.</summary>
        SetCommonValues = 0x91,
        /// <summary>Set Common Ranges.</summary>
        SetCommonRanges = 0x92,
        /// <summary>Set Profiles Names.</summary>
        SetProfilesNames = 0x93,
        /// <summary>Set Non Editable Params Values.</summary>
        SetNonEditableParamsValues = 0x94,
        /// <summary>Set Profile Data.</summary>
        SetProfileData = 0x95,

        /// <summary>
        /// Get4PDetails, Transfer4P and Check4P answer as 0xC1, 0xC2 and 0xC3, their request codes
        /// 0x41 to 0x43 with 0x80 added.
        /// </summary>
        Get4PDetails = 0xC1,
        Transfer4P = 0xC2,
        Check4P = 0xC3
    }
}

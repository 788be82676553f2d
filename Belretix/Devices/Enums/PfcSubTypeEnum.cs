/*
 * Subtypes numbered ConfigInfo = 0 to ConfigActualParamsData = 5, with Unknown set apart at
 * 0xFFFF.
 */
namespace Belretix.Devices.Enums
{
    public enum PfcSubTypeEnum
    {
        ConfigInfo = 0,
        MultimediaInfo,
        ConfigGeneralData,
        ConfigParamsViewData,
        ConfigDefaultParamsData,
        ConfigActualParamsData,
        Unknown = 0xFFFF,
    }
}

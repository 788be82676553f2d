/*
 * Unknown = 0 is the default value; no model switch has a case for it.
 */
namespace Belretix.Configuration.Enums
{
    public enum DeviceStateEnum
    {
        Unknown = 0,
        NormalModeSingle,
        NormalModeAll,
        BootModeSingle,
        BootModeAll
    }
}

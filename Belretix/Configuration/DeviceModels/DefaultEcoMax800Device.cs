/*
 * Describes a master device model that answers at the modul_A address in both normal states and at
 * 0xED in the boot states and any other state.
 */
using Belretix.Configuration.Enums;
using Belretix.Devices.Enums;

namespace Belretix.Configuration.DeviceModels
{
    /// <summary>
    /// Master device at 0x45 in normal mode and 0xED in boot mode.
    /// </summary>
    public class DefaultEcoMax800Device : DefaultEcoDevice
    {
        public override byte GetAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return (byte)DeviceTypesForAddressesEnum.modul_A;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                    return 0xED;
                default:
                    // Unknown and any other state share the boot-mode address.
                    return 0xED;
            }
        }

        public DefaultEcoMax800Device()
        {
            // True here, unlike the panel and ecoMAX2xx bases, which set false.
            IsMaster = true;
        }
    }
}

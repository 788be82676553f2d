/*
 * Turns the DefaultEcoDevice profile into a non-master unit whose address depends only on mode:
 * the panel address ('P', 80) in normal states, and 0xED in boot states and Unknown.
 */
using Belretix.Configuration.Enums;
using Belretix.Devices.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class DefaultEcoKomDevice : DefaultEcoDevice
    {
        public DefaultEcoKomDevice()
        {
            IsMaster = false;
        }

        public override byte GetAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return (byte)DeviceTypesForAddressesEnum.panel;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                    return 0xED;
                default:
                    return 0xED;
            }
        }
    }
}

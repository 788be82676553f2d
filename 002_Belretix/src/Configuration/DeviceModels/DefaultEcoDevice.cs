using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    /// <summary>
    /// Device model with the ids, addresses and waits of DefaultEcoDeviceLowBaud at 115200 baud in
    /// every state; the protocol comes from DefaultDevice.
    /// </summary>
    public class DefaultEcoDevice : DefaultDevice
    {
        public DefaultEcoDevice()
        {
            EreaseConfigurationAvailable = false;

            ExtraTimeAfterUpdate = 2000;
            ExtraTimeBeforeUpdate = 2000;
        }

        public override byte GetServiceAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return 0x55;
                default:
                    return 0xFF;
            }
        }

        public override int[] GetBaudRates(DeviceStateEnum deviceState)
        {
            return new[] { 115200 };
        }

        public override UInt16 GetIdEmpty(DeviceStateEnum deviceState)
        {
            return 0xFFFF;
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return (UInt16)(DevIDFromHexCrypt + 1);
                case DeviceStateEnum.BootModeSingle:
                    return DevIDFromHexCrypt;
                default:
                    return 0xFF;
            }
        }

        public override byte GetAddress(DeviceStateEnum deviceState)
        {
            if (AddressFromHexCrypt != 0x00 && (deviceState == DeviceStateEnum.NormalModeSingle || deviceState == DeviceStateEnum.BootModeSingle))
                return (byte)AddressFromHexCrypt;

            return 0xED;
        }
    }
}

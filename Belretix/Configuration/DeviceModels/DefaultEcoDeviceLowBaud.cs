/*
 * Describes a device reached over EcoFrame framing whose normal-mode link runs at 19200 baud and
 * whose boot mode runs at 115200. Each override maps a DeviceStateEnum to the address, ID or speed
 * used in that state. ID and address come from DevIDFromHexCrypt and AddressFromHexCrypt,
 * inherited from DefaultDevice, so the getters reflect whatever those hold when called.
 */
using System;
using System.Collections.Generic;
using Belretix.Configuration.Enums;
using Belretix.Devices.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class DefaultEcoDeviceLowBaud : DefaultDevice
    {
        /// <summary>
        /// Normal states reply to the PC address ('U', 85); boot states and Unknown get 0xFF.
        /// </summary>
        public override byte GetServiceAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return (byte)DeviceTypesForAddressesEnum.PC;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                    return 0xFF;
                default:
                    return 0xFF;
            }
        }

        /// <summary>
        /// Returns a one-element array: 19200 for normal states, 115200 for boot states and for
        /// Unknown through the default branch.
        /// </summary>
        public override int[] GetBaudRates(DeviceStateEnum deviceState)
        {
            var result = new List<int>();

            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    result.Add(19200);
                    break;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                    result.Add(115200);
                    break;
                default:
                    result.Add(115200);
                    break;
            }

            return result.ToArray();
        }

        /// <summary>
        /// The empty ID is 0xFFFF in every state.
        /// </summary>
        public override UInt16 GetIdEmpty(DeviceStateEnum deviceState)
        {
            return 0xFFFF;
        }

        /// <summary>
        /// Configuration erase is switched off and both update waits are 2000. A subclass
        /// constructor that sets them again runs afterwards and wins.
        /// </summary>
        public DefaultEcoDeviceLowBaud()
        {
            EreaseConfigurationAvailable = false;

            ExtraTimeAfterUpdate = 2000;
            ExtraTimeBeforeUpdate = 2000;
        }

        public override DeviceCommunicationTypeEnum GetCommunicationType(DeviceStateEnum deviceState)
        {
            return DeviceCommunicationTypeEnum.EcoFrame;
        }

        /// <summary>
        /// Example: with DevIDFromHexCrypt 12, NormalModeSingle gives 13 and BootModeSingle gives
        /// 12. NormalModeAll has no case and falls to the default 0xFF.
        /// </summary>
        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return (UInt16)(DevIDFromHexCrypt + 1);

                case DeviceStateEnum.BootModeSingle:
                    return DevIDFromHexCrypt;

                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }

        public override byte GetAddress(DeviceStateEnum deviceState)
        {
            // A zero address means none is stored, so every state gets 0xED. With a nonzero value
            // only the two single states use it, cast to a byte, and NormalModeAll and BootModeAll
            // still get 0xED.
            if (AddressFromHexCrypt != 0x00)
            {
                switch (deviceState)
                {
                    case DeviceStateEnum.NormalModeSingle:
                    case DeviceStateEnum.BootModeSingle:
                        return (byte)AddressFromHexCrypt;
                    case DeviceStateEnum.BootModeAll:
                    default:
                        return 0xED;
                }
            }

            return 0xED;
        }
    }
}

/*
 * Describes a mixed device that uses the GazModem protocol in normal mode and EcoFrame in boot
 * mode. GetCommunicationType, GetBaudRates, GetAddress and GetServiceAddress all branch on that
 * normal-versus-boot split. IDs and addresses come from DevIDFromHexCrypt and AddressFromHexCrypt,
 * inherited from DefaultDevice.
 */
using System;
using System.Collections.Generic;
using Belretix.Configuration.Enums;
using Belretix.Devices.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class DefaultGazModem2MixedDevice : DefaultDevice
    {
        public override DeviceCommunicationTypeEnum GetCommunicationType(DeviceStateEnum deviceState)
        {
            // Unknown is not a normal state, so it gets EcoFrame.
            return (deviceState == DeviceStateEnum.NormalModeAll || deviceState == DeviceStateEnum.NormalModeSingle) ? DeviceCommunicationTypeEnum.GazModem : DeviceCommunicationTypeEnum.EcoFrame;
        }

        /// <summary>
        /// Normal states list two rates, 115200 then 19200, in that order. Boot states and Unknown
        /// list only 115200.
        /// </summary>
        public override int[] GetBaudRates(DeviceStateEnum deviceState)
        {
            var result = new List<int>();

            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    result.Add(115200);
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

        public override byte GetAddress(DeviceStateEnum deviceState)
        {
            // Both 0x0000 and 0xFFFF mean no stored address. Example: with address 0x0012,
            // NormalModeSingle and BootModeSingle return 0x12 and NormalModeAll returns 0xED. With
            // address 0xFFFF, NormalModeAll returns 0xFF instead.
            if (AddressFromHexCrypt != 0x00 && AddressFromHexCrypt != 0xFFFF)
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

            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xED;
            }
        }

        /// <summary>
        /// The empty ID is 0x0000 in every state.
        /// </summary>
        public override UInt16 GetIdEmpty(DeviceStateEnum deviceState)
        {
            return 0x0000;
        }

        /// <summary>
        /// StructVersion is set to 2 here. Erase is off and both update waits are 2000.
        /// </summary>
        public DefaultGazModem2MixedDevice()
        {
            ExtraTimeAfterUpdate = 2000;
            ExtraTimeBeforeUpdate = 2000;

            EreaseConfigurationAvailable = false;

            StructVersion = 2;
        }

        /// <summary>
        /// Both normal states get the stored ID plus one, unlike DefaultEcoDeviceLowBaud, where
        /// NormalModeAll falls to 0xFF. BootModeAll and Unknown get 0xFF.
        /// </summary>
        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return (UInt16)(DevIDFromHexCrypt + 1);

                case DeviceStateEnum.BootModeSingle:
                    return DevIDFromHexCrypt;

                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }

        /// <summary>
        /// Normal states use service address 0x00; boot states and Unknown use PC ('U', 85).
        /// </summary>
        public override byte GetServiceAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return 0x00;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                default:
                    return (byte)DeviceTypesForAddressesEnum.PC;
            }
        }
    }
}

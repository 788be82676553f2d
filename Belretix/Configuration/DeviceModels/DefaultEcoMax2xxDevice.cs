/*
 * Base for the ecoMAX2xx models: a non-master EcoFrame profile with a fixed address and a fixed
 * empty ID, leaving each model to supply its own Name, GetId and update wait. Service addresses
 * switch with mode: PC ('U', 85) in normal states, and komputer_PC (3) in boot states and Unknown.
 */
using System;
using Belretix.Configuration.Enums;
using Belretix.Devices.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class DefaultEcoMax2xxDevice : DefaultEcoDevice
    {
        public DefaultEcoMax2xxDevice()
        {
            IsMaster = false;
        }
        
        public override DeviceCommunicationTypeEnum GetCommunicationType(DeviceStateEnum deviceState)
        {
            return DeviceCommunicationTypeEnum.EcoFrame;
        }

        /// <summary>
        /// Every state, listed or not, returns 0xED, so the address never comes from stored
        /// configuration.
        /// </summary>
        public override byte GetAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                    return 0xED;
            }
            return 0xED;
        }

        /// <summary>
        /// 0x0003 in every state; EcoMax200 also uses 3 as its normal-mode ID.
        /// </summary>
        public override UInt16 GetIdEmpty(DeviceStateEnum deviceState)
        {
            return 0x0003;
        }

        public override byte GetServiceAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    return (byte)DeviceTypesForAddressesEnum.PC;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                    return (byte)DeviceTypesForAddressesEnum.komputer_PC;
                default:
                    return (byte)DeviceTypesForAddressesEnum.komputer_PC;
            }
        }
    }
}

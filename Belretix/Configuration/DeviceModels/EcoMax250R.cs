/*
 * Names the ecoMAX250R; its ID is 14 in NormalModeSingle and 13 in BootModeSingle, with 0xFF for
 * both "All" states and Unknown. Address, baud rates and service addresses come from
 * DefaultEcoMax2xxDevice.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class EcoMax250R : DefaultEcoMax2xxDevice
    {
        public EcoMax250R()
        {
            Name = "ecoMAX250R";
            ExtraTimeAfterUpdate = 5000;
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 14;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 13;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

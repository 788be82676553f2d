/*
 * Names the ecoMAX250R FL; its ID is 24 in NormalModeSingle and 23 in BootModeSingle, with 0xFF
 * for both "All" states and Unknown. Addressing comes from DefaultEcoMax2xxDevice.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class EcoMax250R_FL : DefaultEcoMax2xxDevice
    {
        public EcoMax250R_FL()
        {
            Name = "ecoMAX250R FL";
            ExtraTimeAfterUpdate = 5000;
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 24;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 23;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

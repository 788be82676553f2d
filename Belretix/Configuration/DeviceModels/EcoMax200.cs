/*
 * Names the ecoMAX200 and fixes its IDs: 3 in NormalModeSingle, 2 in BootModeSingle, and 0xFF for
 * both "All" states and Unknown.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class EcoMax200 : DefaultEcoMax2xxDevice
    {
        public EcoMax200()
        {
            Name = "ecoMAX200";
            // Runs after the base constructor, so 5000 replaces any update wait set there.
            ExtraTimeAfterUpdate = 5000;
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 3;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 2;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

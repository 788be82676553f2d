/*
 * Names the ecoMAX250W; its ID is 13 in NormalModeSingle and 12 in BootModeSingle, with 0xFF for
 * both "All" states and Unknown.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class EcoMax250W : DefaultEcoMax2xxDevice
    {
        public EcoMax250W()
        {
            Name = "ecoMAX250W";
            // Set after the base constructor has run, so this 5000 replaces any update wait set
            // there.
            ExtraTimeAfterUpdate = 5000;
        }

        /// <summary>
        /// The normal ID 13 equals EcoMax250R's boot ID.
        /// </summary>
        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 13;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 12;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

/*
 * Names the ecoMAXX800R mod A; its ID is 55 in NormalModeSingle and 54 in BootModeSingle, with
 * 0xFF elsewhere. The panel model uses 55 as its boot ID.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class EcoMaxx800R_modA : DefaultEcoMax800Device
    {
        public EcoMaxx800R_modA()
        {
            Name = "ecoMAXX800R mod A";
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 55;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 54;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

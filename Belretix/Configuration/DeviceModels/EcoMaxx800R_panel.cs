/*
 * Names the ecoMAXX800R panel; its ID is 56 normal and 55 boot, with 0xFF elsewhere.
 * DefaultEcoKomDevice gives it the panel address ('P') in normal states.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class EcoMaxx800R_panel : DefaultEcoKomDevice
    {
        public EcoMaxx800R_panel()
        {
            Name = "ecoMAXX800R panel";
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 56;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 55;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

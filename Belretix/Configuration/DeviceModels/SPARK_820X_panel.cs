/*
 * Names the SPARK 820X panel; its ID is 87 normal and 86 boot, with 0xFF elsewhere.
 * DefaultEcoKomDevice gives it the panel address in normal states.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class SPARK_820X_panel : DefaultEcoKomDevice
    {
        public SPARK_820X_panel()
        {
            Name = "SPARK 820X panel";
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 87;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 86;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

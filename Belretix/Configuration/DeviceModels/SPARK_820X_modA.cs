/*
 * Names the SPARK 820X mod A; its ID is 86 in NormalModeSingle and 85 in BootModeSingle, with 0xFF
 * elsewhere. The SPARK panel uses 86 as its boot ID.
 */
using System;
using Belretix.Configuration.Enums;

namespace Belretix.Configuration.DeviceModels
{
    public class SPARK_820X_modA : DefaultEcoMax800Device
    {
        public SPARK_820X_modA()
        {
            Name = "SPARK 820X mod A";
        }

        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                    return 86;
                case DeviceStateEnum.NormalModeAll:
                    return 0xFF;
                case DeviceStateEnum.BootModeSingle:
                    return 85;
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFF;
            }
        }
    }
}

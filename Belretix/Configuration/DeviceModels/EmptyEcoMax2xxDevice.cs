/*
 * A placeholder ecoMAX2xx profile named "Undefined device". Every state, Unknown included, reports
 * ID 0xFFFF and offers 115200 then 19200 baud. Address 0xED and the service addresses come from
 * DefaultEcoMax2xxDevice.
 */
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using System;

namespace Belretix.Configuration.DeviceModels
{
    public class EmptyEcoMax2xxDevice : DefaultEcoMax2xxDevice
    {
        private DefaultDevice _baseDevice;

        public EmptyEcoMax2xxDevice(DefaultDevice baseDevice)
        {
            _baseDevice = baseDevice;
            Name = "Undefined device";
        }

        /// <summary>
        /// This ID differs from the inherited empty ID, which is 0x0003.
        /// </summary>
        public override UInt16 GetId(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                default:
                    return 0xFFFF;
            }
        }

        /// <summary>
        /// A new array is built on each call, so changing the returned array does not affect later
        /// calls.
        /// </summary>
        public override int[] GetBaudRates(DeviceStateEnum deviceState)
        {
            var result = new System.Collections.Generic.List<int>();

            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                default:
                    result.Add(115200);
                    result.Add(19200);
                    break;
            }

            return result.ToArray();
        }
    }
}

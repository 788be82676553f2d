/*
 * Describes a panel model that offers the single speed 115200 in every state and waits 30000 after
 * an update. In normal mode it takes its address from FirmwareInfo when that carries a device
 * signature, and otherwise uses the panel address.
 */
using System.Collections.Generic;
using Belretix.Configuration.Enums;
using Belretix.Devices.Enums;

namespace Belretix.Configuration.DeviceModels
{
    /// <summary>
    /// Panel variant that always uses 115200 and waits 30000 after an update.
    /// </summary>
    public class DefaultEcoTouch : DefaultEcoKomDevice
    {
        public DefaultEcoTouch()
        {
            // Only the wait after an update changes; the wait before keeps its inherited value.
            ExtraTimeAfterUpdate = 30000;
        }

        public override int[] GetBaudRates(DeviceStateEnum deviceState)
        {
            var result = new List<int>();

            switch (deviceState)
            {
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                // Unknown shares this branch, so every state gets a one-element array.
                default:
                    result.Add(115200);
                    break;
            }

            return result.ToArray();
        }

        // Adres pobierany z FirmwareInfo dla nowego usb
        public override byte GetAddress(DeviceStateEnum deviceState)
        {
            switch (deviceState)
            {
                case DeviceStateEnum.NormalModeSingle:
                case DeviceStateEnum.NormalModeAll:
                    // A null FirmwareInfo or a null DevSignature both give the panel address;
                    // DevAddress is read only when a signature is present.
                    return FirmwareInfo?.DevSignature != null ? FirmwareInfo.DevAddress : (byte)DeviceTypesForAddressesEnum.panel;
                case DeviceStateEnum.BootModeSingle:
                case DeviceStateEnum.BootModeAll:
                // Boot and unknown states ignore FirmwareInfo.
                default:
                    return 0xED;
            }
        }
    }
}

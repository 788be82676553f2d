/*
 * Finds the device model that the loaded firmware file targets by comparing the firmware's target
 * id with each known device's id. It returns a copy of the matching device with the firmware
 * attached. When nothing matches, it returns an UnknownDevice built from the target id in single
 * boot mode, so callers get a device carrying the firmware info on both paths.
 */
using Caliburn.Micro;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.DeviceModels;
using ObjectExtensions.Copy;

namespace EcoUpdater.Helpers
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Zwraca urządzenie odpowiadające plikowi *.phf
        /// </summary>
        /// <returns></returns>
        public static DefaultDevice GetDeviceFromFirmware()
        {
            var configurationContainer = IoC.Get<FirmwareConfigurationContainer>();
            var devicesContainer = IoC.Get<DevicesContainer>();

            var targetDevice = configurationContainer.Firmware.TargetDevice;
            
            // The first device whose id equals the target is used; any later device with the same
            // id is ignored.
            foreach (var device in devicesContainer.AllDevices)
                if (device.GetId() == targetDevice)
                {
                    // A copy carries the firmware info, so the shared device in the container is
                    // not changed.
                    var foundDevice = device.Copy();
                    foundDevice.FirmwareInfo = configurationContainer.Firmware;
                    return foundDevice;
                }

            return new UnknownDevice(configurationContainer.Firmware.TargetDevice, 0, DeviceStateEnum.BootModeSingle)
            {
                FirmwareInfo = configurationContainer.Firmware
            };
        }
    }
}

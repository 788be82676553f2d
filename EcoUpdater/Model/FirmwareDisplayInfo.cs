/*
 * Builds the device name, hardware and software versions, processor name and release date shown
 * for a loaded firmware file, and formats them into a localized log block. The constructor first
 * resolves a target device with the firmware attached: a copy of the matching known device, a copy
 * of the selected device, or a new UnknownDevice. It then derives each display field from that
 * device or from the firmware. The parameterless constructor leaves all fields null.
 */
using Caliburn.Micro;

using Belretix.Configuration.DeviceModels;

using I18nResources;

using Belretix.Configuration.Models;
using Belretix.Configuration.Enums;

using System;
using System.Text;

using EcoUpdater.Interfaces;

using System.Collections.Generic;
using ObjectExtensions.Copy;
using Belretix.Devices.DeviceModels;
using System.Linq;
using Belretix.TransmissionProtocols.EcoProtocol;

namespace EcoUpdater.Model
{
    /// <summary>
    /// Informacje o firmware których wyświetla aplikacja 
    /// </summary>
    public class FirmwareDisplayInfo : IToLogMessage
    {
        /// <summary>
        /// _targetDevice is the resolved device carrying the firmware; _firmware is the loaded file
        /// itself.
        /// </summary>
        private DefaultDevice _targetDevice;
        private BelretixFirmware _firmware;

        /// <summary>
        /// Nazwa urządzenia 
        /// </summary>
        public string DeviceName { get; set; }
        /// <summary>
        /// Wersja HW 
        /// </summary>
        public string HwVersionDisplay { get; set; }
        /// <summary>
        /// Wersja SW 
        /// </summary>
        public string SwVersionDisplay { get; set; }
        /// <summary>
        /// Typ procesora 
        /// </summary>
        public string ProcNameDisplay { get; set; }
        /// <summary>
        /// Data release SW 
        /// </summary>
        public string DateDisplay { get; set; }
        
        public FirmwareDisplayInfo()
        {

        }

        public FirmwareDisplayInfo(BelretixFirmware firmware)
        {
            _firmware = firmware;
            // Must come first, since the name, versions and date below read _targetDevice.
            _targetDevice = GetTargetDevice();

            DeviceName = _targetDevice.Name;
            HwVersionDisplay = GetHwVersion();
            SwVersionDisplay = GetSwversion();
            ProcNameDisplay = GetProcName();
            DateDisplay = GetDateDisplay();
        }

        /// <summary>
        /// Each field goes on its own tab-indented line after a localized heading.
        /// </summary>
        public string ToLogMessage()
        {
            var logContent = new StringBuilder();
            logContent.AppendLine($"{ Resources.FirmwareInformation }: ");
            logContent.AppendLine($"\t{ Resources.Device }:  { DeviceName }");
            logContent.AppendLine($"\t{ Resources.HardwareVersion }:  { HwVersionDisplay }");
            logContent.AppendLine($"\t{ Resources.SoftwareVersion }:  { SwVersionDisplay }");
            logContent.AppendLine($"\t{ Resources.Processor }:  { ProcNameDisplay }");
            logContent.AppendLine($"\t{ Resources.Date }:  { DateDisplay }");

            return logContent.ToString();
        }

        /// <summary>
        /// Parsuje wersję hardwarową
        /// </summary>
        /// <returns></returns>
        private string GetHwVersion()
        {
            var result = string.Empty;
            if(_targetDevice != null)
            {
                result = _targetDevice.ParseHwVersion();
            }
            else
            {
                // Values above one byte are read as major nibble, minor nibble and low byte, so
                // 0x1203 gives 1.2.3. One-byte values split into two nibbles, so 0x21 gives 2.1.
                if (_firmware.HW_Version > 0xff)
                    result = $"{(byte)((_firmware.HW_Version & 0xF000) >> 12)}." +
                             $"{(byte)((_firmware.HW_Version & 0x0F00) >>  8)}." +
                             $"{(byte)((_firmware.HW_Version & 0x00FF))}";
                else
                    result = $"{(byte)((_firmware.HW_Version & 0xF0) >> 4)}." +
                             $"{(byte)((_firmware.HW_Version & 0x0F))}";
            }
            

            return result;
        }

        private DefaultDevice GetTargetDevice() {

            foreach (var device in IoC.Get<DevicesContainer>().AllDevices)
            {
                // The device is copied so that attaching the firmware does not change the shared
                // container entry.
                if (_firmware.TargetDevice.Equals(device.GetId()))
                {
                    var foundDevice = device.Copy();
                    foundDevice.FirmwareInfo = _firmware;
                    return foundDevice;
                }
            }


            var selectedDevice = IoC.Get<DevicesContainer>().SelectedDevice;
            if(selectedDevice == null)
            {
                return new UnknownDevice()
                {
                    FirmwareInfo = _firmware
                };
            } 
            else
            {
                // The selected device's copy shows the loaded firmware, whether or not the file
                // targets it.
                var otherCopy = selectedDevice.Copy();
                otherCopy.FirmwareInfo = _firmware;
                return otherCopy;
            }

        }

        private string GetSwversion() {
            string result = string.Empty;
            // The device parses the version when present. The fallback reads the high byte as
            // major and the low byte as minor, so 0x0312 gives 3.18.
            if (_targetDevice != null)
                result = _targetDevice.ParseSwVersion();
            else
                result = $"{ _firmware.SW_Version.Value >> 8 }.{ _firmware.SW_Version.Value & 0xFF }";

            return result;
        }

        private string GetProcName() {
            // Copying into a list leaves _firmware.Signature unchanged, while GetProcessorName
            // receives the bytes in reverse of their stored order.
            List<byte> buffer = new List<byte>(_firmware.Signature);
            buffer.Reverse();

            var result = BelretixFirmware.GetProcessorName(buffer.ToArray());
            return result;
        }

        private string GetDateDisplay() {
            // The date comes from the loaded firmware, which every branch of GetTargetDevice attaches.
            return _targetDevice.FirmwareInfo.SW_DateTime;
        }
    }
}

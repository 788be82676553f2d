/*
 * Prepares a configuration file's display and log text. The constructor resolves the device the
 * configuration targets, takes its name, and has that device parse the configuration version.
 * ToLogMessage formats both values under localized labels. If no known device matches the target
 * id, it uses a copy of the selected device, or a new UnknownDevice carrying the loaded firmware
 * info when nothing is selected.
 */
using Caliburn.Micro;

using Belretix.Configuration.DeviceModels;

using I18nResources;

using Belretix.Configuration.Models;
using Belretix.Configuration.Enums;

using System;
using System.Text;

using EcoUpdater.Interfaces;

using ObjectExtensions.Copy;
using Belretix.Devices.DeviceModels;
using Belretix.TransmissionProtocols.EcoProtocol;

namespace EcoUpdater.Model
{
    /// <summary>
    /// Informacje o konfiguracji których wyświetla aplikacja 
    /// </summary>
    public class ConfigurationDisplayInfo : IToLogMessage
    {
        private BelretixConfiguration _configuration;
        private DefaultDevice _targetDevice;

        /// <summary>
        /// Nazwa urządzenia 
        /// </summary>
        public string DeviceName { get; set; }
        /// <summary>
        /// Informacje o konfiguracji 
        /// </summary>
        public string ConfigurationDisplay { get; set; }

        public ConfigurationDisplayInfo(BelretixConfiguration configuration)
        {
            _configuration = configuration;
            // Must run before the two lines below, which read _targetDevice.
            _targetDevice = GetTargetDevice();

            DeviceName = _targetDevice.Name;
            ConfigurationDisplay = GetConfigurationVersion();
        }

        public string ToLogMessage()
        {
            var logContent = new StringBuilder();
            logContent.AppendLine($"{ Resources.ConfigurationInformation }: ");
            logContent.AppendLine($"\t{ Resources.Device }:  { DeviceName }");
            logContent.AppendLine($"\t{ Resources.ConfigurationVersion }:  { ConfigurationDisplay }");

            return logContent.ToString();
        }

        private DefaultDevice GetTargetDevice()
        {
            foreach (var device in IoC.Get<DevicesContainer>().AllDevices)
            {
                // Unlike the fallback branches, a matched device is returned as the shared
                // container instance, not a copy.
                if(_configuration.TargetDevice.Equals(device.GetId()))
                    return device;
            }

            var container = IoC.Get<FirmwareConfigurationContainer>();
            var selectedDevice = IoC.Get<DevicesContainer>().SelectedDevice;
            if(selectedDevice == null)
            {
                return new UnknownDevice()
                {
                    FirmwareInfo = container.Firmware
                };
            }
            else
            {
                return selectedDevice.Copy();
            }

        }

        private string GetConfigurationVersion() {
            // How the version is read from the configuration is decided by the device model, not
            // here.
            return _targetDevice.ParseConfVersion(_configuration);
        }
    }
}

/*
 * Restores the default configuration from a file rather than from the device: nothing is read from
 * the device, and the selected device's ConfigurationFromFile becomes the configuration to
 * restore.
 */
using Caliburn.Micro;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class WriteDefaultConfigurationFromFile : RestoreDefaultConfiguration
    {

        public WriteDefaultConfigurationFromFile(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, Helpers.DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.WriteDefaultConfigurationFromFile;
        }

        protected override async Task ClearConfiguration(DefaultDevice device)
        {
            // Clears both stored configurations, then waits the device's ExtraTimeAfterUpdate,
            // only when the current configuration is not kept and the file was not loaded as a
            // current configuration. ConfigurationFromFile must be non-null here, or this check
            // throws.
            if (!_firmwareContainer.KeepCurrentConfiguration && !_devicesContainer.SelectedDevice.ConfigurationFromFile.IsLoadedCurrentConfigFromFile)
            {
                _devicesContainer.SelectedDevice.ConfigurationFromFile = null;
                _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate = null;
                await Task.Delay(device.ExtraTimeAfterUpdate);
            }
        }

        protected override async Task ReadConfiguration(DefaultDevice device, CancellationToken cancellationToken)
        {
            return;
        }

        protected override void SetConfigurations()
        {
            ConfigurationToRestore = _devicesContainer.SelectedDevice.ConfigurationFromFile;
        }
    }
}

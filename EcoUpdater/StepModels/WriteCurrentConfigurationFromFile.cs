/*
 * Writes a configuration loaded from a file by reusing the restore-current-configuration step with
 * three hooks replaced. Nothing is read from the device, and the selected device's
 * ConfigurationFromFile becomes the configuration to restore. Clearing nulls both stored
 * configurations and then waits the device's ExtraTimeAfterUpdate.
 */
using Caliburn.Micro;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    class WriteCurrentConfigurationFromFile : RestoreCurrentConfiguration
    {

        public WriteCurrentConfigurationFromFile(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, Helpers.DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.WriteCurrentConfigurationFromFile;
        }

        protected override async Task ClearConfiguration(DefaultDevice device)
        {
            {
                _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate = null;
                _devicesContainer.SelectedDevice.ConfigurationFromFile = null;
                await Task.Delay(device.ExtraTimeAfterUpdate);
            }
        }

        protected override async Task ReadConfiguration(DefaultDevice device, CancellationToken cancellationToken)
        {
            return;
        }

        protected override void SetConfigurations()
        {
            // ClearConfiguration nulls ConfigurationFromFile, so ConfigurationToRestore is
            // non-null only if this runs before that clearing.
            ConfigurationToRestore = _devicesContainer.SelectedDevice.ConfigurationFromFile;
        }
    }
}

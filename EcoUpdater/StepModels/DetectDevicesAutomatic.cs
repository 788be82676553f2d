/*
 * Runs master detection first and falls back to a full baud-rate scan only when nothing was found.
 * After a short pause, an empty DevicesDetectedForSpeed triggers DetectAllDevices. This step's
 * Status is copied from whichever sub-step settled the outcome.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class DetectDevicesAutomatic : BaseStep
    {
        private bool MasterDetected { get; set; }

        public DetectDevicesAutomatic(IEventAggregator eventAggregator,
            DevicesContainer devicesContainer,
            SerialCommunication serial,
            FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.DetectMasterDevice;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            var detectMasterDevice = IoC.Get<DetectFristMasterDevice>();
            var detectAllDevices = IoC.Get<DetectAllDevices>();
            // Passes null as the device; DetectAllDevices ignores its device argument and works
            // from the containers.
            await detectMasterDevice.Execute(null, cancellationToken);

            await Task.Delay(200);
            // Any speed entry left by master detection counts as success, and DetectAllDevices is
            // skipped.
            if (!_devicesContainer.DevicesDetectedForSpeed.Any())
            {
                await detectAllDevices.Execute(null, cancellationToken);
                Status = detectAllDevices.Status;
            }
            else
                Status = detectMasterDevice.Status;
        }
    }
}

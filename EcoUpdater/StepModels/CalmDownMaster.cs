/*
 * Sends one request to the master of the currently selected device and then waits one delay
 * interval before the step ends. A null device, or a master that can't be found, counts as nothing
 * to do and ends the step as Done.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using I18nResources;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.Helpers;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class CalmDownMaster : BaseStep
    {
        public CalmDownMaster(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = Resources.CalmMasterEcoMax;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            if (device == null)
            {
                Status = StepStatusEnum.Done;
                return;
            }

            // The master is found from the container's SelectedDevice, not from the device
            // argument; that argument only decides whether the step runs at all.
            var selectedDeviceMaster = DeviceHelpers.GetDeviceMaster(_devicesContainer.SelectedDevice);
            if (selectedDeviceMaster == null)
            {
                Status = StepStatusEnum.Done;
                return;
            }

            // The frame has no payload and addresses the master in the BootModeAll state.
            IFrame frame = DeviceFrameBuilder.Build(selectedDeviceMaster, null, RequestCodeEnum.CalmDownMasterEcoMax, DeviceStateEnum.BootModeAll);

            // Makes a single attempt with a timeout of 1000 and the caller's token; the returned
            // bool is not read, so the status moves to Done either way.
            await _serial.SyncWrite(frame, 1, 1000, cancellationToken);
            Status = StepStatusEnum.Done;

            // Status is already Done at this point. Cancellation, or DelaySingle returning false
            // during the settling delay, changes it to Canceled.
            if (cancellationToken.IsCancellationRequested || !await _delayTimer.DelaySingle(cancellationToken))
                Status = StepStatusEnum.Canceled;
        }
    }
}

/*
 * Sends a LetTalkMasterEcoMax request to the master of the currently selected device, built for
 * BootModeAll. The step ends as Done whatever SyncWrite returns. It becomes Canceled if
 * cancellation was already requested or if the closing DelaySingle returns false.
 */
using System.Threading;
using System.Threading.Tasks;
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

namespace EcoUpdater.StepModels
{
    public class LetTalkMaster : BaseStep
    {
        public LetTalkMaster(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer,DelayTimer delayTimer) 
            : base(eventAggregator, serial, devicesContainer, firmwareContainer,delayTimer)
        {
            Name = Resources.LetTalkMasterEcoMax;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = new CancellationToken())
        {
            Status = StepStatusEnum.InProgress;

            // The target comes from the container's selected device, not from the device argument,
            // so the request always goes to that device's master.
            var selectedDeviceMaster = DeviceHelpers.GetDeviceMaster(_devicesContainer.SelectedDevice);
            
            var frame = DeviceFrameBuilder.Build(selectedDeviceMaster, null, RequestCodeEnum.LetTalkMasterEcoMax, DeviceStateEnum.BootModeAll);
            await _serial.SyncWrite(frame, 2, 1000, cancellationToken);

            Status = StepStatusEnum.Done;

            // An already cancelled token skips the delay entirely and goes straight to Canceled.
            var delayResult = !cancellationToken.IsCancellationRequested;

            if (delayResult)
                delayResult = await _delayTimer.DelaySingle(cancellationToken);
            
            if (!delayResult)
            {
                Status = StepStatusEnum.Canceled;
            }
        }
    }
}

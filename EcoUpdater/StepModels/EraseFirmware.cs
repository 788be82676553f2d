/*
 * Sends an EraseFirmware request with no payload to the device in its current state. Status
 * follows SyncWrite's boolean result, and a cancellation during or after the call overrides it
 * with Canceled. No reply handler is subscribed here, so success depends only on what SyncWrite
 * reports.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class EraseFirmware : BaseStep
    {
        public EraseFirmware(IEventAggregator eventAggregator, DevicesContainer devicesContainer,SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.EraseFirmware;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            var frame = DeviceFrameBuilder.Build(device, null, RequestCodeEnum.EraseFirmware, device.DeviceState);
            // Uses 5 and 2000 as SyncWrite's count and time arguments, compared with 2 and 5000
            // for the EEPROM erase.
            var response = await _serial.SyncWrite(frame, 5, 2000, cancellationToken);
            Status = (response) ? StepStatusEnum.Done : StepStatusEnum.Failed;
            // Short-circuits: when the token is already cancelled, the delay is not awaited at
            // all.
            if (cancellationToken.IsCancellationRequested || !await _delayTimer.DelaySingle(cancellationToken))
                Status = StepStatusEnum.Canceled;
        }
    }
}

/*
 * Sends an EraseEeprom request with a fixed four-byte payload to the device in its current state.
 * Status is set from SyncWrite's boolean result, then overridden to Canceled if the token fires or
 * the follow-up delay is cancelled.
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
    public class EraseEeprom : BaseStep
    {
        public EraseEeprom(IEventAggregator eventAggregator,
            DevicesContainer devicesContainer,
            SerialCommunication serial,
            FirmwareConfigurationContainer firmwareContainer,
            DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.EraseEeprom;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;

            // Fixed payload sent with every erase request, whichever device is addressed.
            byte[] data = new byte[] { 0x50, 0x4C, 0x55, 0x4D };
            var frame = DeviceFrameBuilder.Build(device, data, RequestCodeEnum.EraseEeprom, device.DeviceState);
            // Uses 2 and 5000 as SyncWrite's count and time arguments, compared with 5 and 2000
            // for the firmware erase.
            var response = await _serial.SyncWrite(frame, 2, 5000, cancellationToken);
            Status = (response) ? StepStatusEnum.Done : StepStatusEnum.Failed;
            // Checked after the result is set, so Canceled replaces Done even when the erase
            // itself succeeded.
            if (cancellationToken.IsCancellationRequested || !await _delayTimer.DelaySingle(cancellationToken))
                Status = StepStatusEnum.Canceled;
        }
    }
}

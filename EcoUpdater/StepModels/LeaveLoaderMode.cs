/*
 * Sends a leave-loader-mode request to the device. When the step ends as Done, it closes the
 * serial port, waits, reopens the port and switches the device state to NormalModeSingle. A
 * cancellation that is already requested overrides the write outcome with Canceled. A final
 * DelaySingle that returns false also marks the step Canceled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using I18nResources;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;

namespace EcoUpdater.StepModels
{
    public class LeaveLoaderMode : BaseStep
    {
        public LeaveLoaderMode(IEventAggregator eventAggregator,DevicesContainer devicesContainer ,SerialCommunication serial,FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer) 
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = Resources.LeaveLoaderMode;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = new CancellationToken())
        {
            Status = StepStatusEnum.InProgress;

            // The request carries no payload and is built for the device's current state, so it
            // still uses the state the device was in before leaving the loader.
            var frame = DeviceFrameBuilder.Build(device, null, RequestCodeEnum.LeaveLoaderMode, device.DeviceState);
            var result = await _serial.SyncWrite(frame, 5,1000,cancellationToken);

            Status = result
                ? StepStatusEnum.Failed
                : StepStatusEnum.Done;
            // This check comes after the write outcome is set, so a cancelled run ends as Canceled
            // whatever SyncWrite returned.
            if (cancellationToken.IsCancellationRequested)
                Status = StepStatusEnum.Canceled;

            if (Status == StepStatusEnum.Done)
            {
                // The port stays closed for ExtraTimeAfterUpdate milliseconds and is then reopened
                // under the name the SerialPort object still holds after Close.
                await _serial.Close();
                await Task.Delay(device.ExtraTimeAfterUpdate);
                await _serial.Open(_serial.SerialPort.PortName);
                // DeviceState moves to NormalModeSingle only on success, so later frames are built
                // for application mode only then.
                device.DeviceState = DeviceStateEnum.NormalModeSingle;
            }

            // This delay runs on every outcome, Failed included, and is the only path here that
            // can turn a finished step into Canceled.
            var delayResult = await _delayTimer.DelaySingle(cancellationToken);
            if (!delayResult)
            {
                Status = StepStatusEnum.Canceled;
                return;
            }
        }
    }
}

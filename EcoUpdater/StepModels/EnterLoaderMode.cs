using Caliburn.Micro;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.Enums;

namespace EcoUpdater.StepModels
{
    public class EnterLoaderMode : BaseStep
    {
        internal override int DELAY_INTERVAL { get { return 10; } }

        public EnterLoaderMode(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.EnterLoaderMode;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            _eventAggregator.Subscribe(this);

            Debug.WriteLine("DevState: " + device.DeviceState.ToString());
            var frame = DeviceFrameBuilder.Build(device, BitConverter.GetBytes(device.GetPassword()), RequestCodeEnum.EnterLoaderMode, device.DeviceState);
            var resendFrame = await _serial.SyncWrite(frame, 2, 2000);
            Status = resendFrame ? StepStatusEnum.Done : StepStatusEnum.Failed;

            device.DeviceState = DeviceStateEnum.BootModeAll;

            if ((device.FirmwareInfo.DevID == 18 || device.FirmwareInfo.DevID == 17403) && Status == StepStatusEnum.Failed)
            {
                await SwitchBaudratesAndTryEnterLoaderMode(device, cancellationToken, 2);
            }

            if (Status == StepStatusEnum.Failed)
            {
                var frame2 = DeviceFrameBuilder.Build(device, BitConverter.GetBytes(device.GetPassword()), RequestCodeEnum.EnterLoaderMode, device.DeviceState);
                var resendFrame2 = await _serial.SyncWrite(frame2, 2, 2000);
                Status = resendFrame2 ? StepStatusEnum.Done : StepStatusEnum.Failed;
            }

            _eventAggregator.Unsubscribe(this);

            if (cancellationToken.IsCancellationRequested || !await _delayTimer.DelaySingle(cancellationToken))
            {
                Status = StepStatusEnum.Canceled;
                return;
            }
            device.DeviceState = DeviceStateEnum.BootModeSingle;
#if DEBUG
            if (_firmwareContainer.DeadRecovery)
                return;
#endif

            await _serial.Close();
            await Task.Delay(device.ExtraTimeBeforeUpdate);
            await _serial.Open(_serial.SerialPort.PortName);
        }

        public override bool StopProcedure()
        {
            return false;
        }

        private async Task SwitchBaudratesAndTryEnterLoaderMode(DefaultDevice device, CancellationToken cancellationToken, int repeats)
        {
            var baudrates = device.GetBaudRates(device.DeviceState);
            for (int i = 0; i < repeats; i++)
            {
                foreach (var baudrate in baudrates)
                {
                    if (!await _serial.ChangeBaudrate(baudrate))
                    {
                        Status = StepStatusEnum.Failed;
                        return;
                    }

                    var frame = DeviceFrameBuilder.Build(device, BitConverter.GetBytes(device.GetPassword()), RequestCodeEnum.EnterLoaderMode, device.DeviceState);
                    var resendFrame = await _serial.SyncWrite(frame, 2, 2000, cancellationToken);
                    Status = resendFrame ? StepStatusEnum.Done : StepStatusEnum.Failed;

                    if (Status == StepStatusEnum.Done)
                        return;
                }
            }
        }
    }
}

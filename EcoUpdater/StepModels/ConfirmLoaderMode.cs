/*
 * Sends the confirm-loader-mode request and then waits on the shared delay timer, which a matching
 * reply frame can end early through the event aggregator. Execute subscribes before writing so
 * that Handle can catch the reply. Handle marks the step Done, which can replace a Failed status
 * from the write, and it sets the timer's Elapsed flag. After a Done result the step also waits
 * the device's ExtraTimeBeforeUpdate.
 */
using Caliburn.Micro;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using System.Threading.Tasks;
using System.Threading;

namespace EcoUpdater.StepModels
{
    public class ConfirmLoaderMode : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Interval this step reports to the base step; the other steps shown use 10 and 50000.
        /// </summary>
        internal override int DELAY_INTERVAL { get { return 100; } }

        public ConfirmLoaderMode(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.ConfirmLoaderMode;
        }

        public void Handle(IFrame message)
        {
            // Frames with any other function code are ignored, so replies for other subscribed
            // steps cannot complete this one.
            if (message.Function != (byte)ResponseCodeEnum.ConfirmLoaderMode)
                return;

            Status = StepStatusEnum.Done;
            _delayTimer.Elapsed = true;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            _eventAggregator.Subscribe(this);

            IFrame frame = DeviceFrameBuilder.Build(device, null, RequestCodeEnum.ConfirmLoaderMode, device.DeviceState);
            bool resendFrame = await _serial.SyncWrite(frame, 5, 2000, cancellationToken);

            Status = resendFrame ? StepStatusEnum.Done : StepStatusEnum.Failed;

            // Cancellation overrides whatever status the write produced.
            if (cancellationToken.IsCancellationRequested)
                Status = StepStatusEnum.Canceled;

            if (!await _delayTimer.DelaySingle(cancellationToken))
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Canceled;
                return;
            }
            _eventAggregator.Unsubscribe(this);
            if (Status == StepStatusEnum.Done)
                await Task.Delay(device.ExtraTimeBeforeUpdate);
        }
    }
}

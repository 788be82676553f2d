/*
 * Checks a finished firmware transfer by sending the device the image's length and CRC and waiting
 * for its verdict. Execute subscribes to the event aggregator, sends a Check4P frame, then waits
 * on the delay timer. Handle receives published frames, stores a matching reply and sets the
 * timer's Elapsed flag so the wait can end early. Execute unsubscribes before each return and
 * before each exception it throws itself. It ends as Done, Failed or Canceled.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Model;
using I18nResources;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Helpers;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class CheckTransfer4P : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Replaces the base value of 1000, so the constructor initialises the timer with 100 for
        /// the reply wait.
        /// </summary>
        internal override int DELAY_INTERVAL { get { return 100; } }
        private IFrame ResponseFrame { get; set; }

        public CheckTransfer4P(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = Resources.CheckTransfer;
        }

        /// <summary>
        /// Only a Check4P reply with exactly three data bytes is taken as the reply.
        /// Storing it sets Elapsed on the delay timer that Execute waits on.
        /// </summary>
        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.Check4P)
                return;

            if (message.Data.Length != 3)
                return;

            ResponseFrame = message;
            _delayTimer.Elapsed = true;
        }

        public async override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            _eventAggregator.Subscribe(this);

            var firmwareBytes = _firmwareContainer.Firmware.FileData;
            var fileCrc = CRC16_CCITT.Compute(firmwareBytes);
            // The payload is the four-byte length followed by the bytes of the CRC, both in
            // BitConverter's machine byte order. For example, on a little-endian machine a
            // 0x1234-byte file starts the payload with 34 12 00 00.
            var fileSize = (uint)firmwareBytes.Length;

            var frameData = new List<byte>();
            frameData.AddRange(BitConverter.GetBytes(fileSize));
            frameData.AddRange(BitConverter.GetBytes(fileCrc));

            var frame = DeviceFrameBuilder.Build(device, frameData.ToArray(), RequestCodeEnum.Check4P, device.DeviceState);
            // Repeats and timeout come from the device's 4P details. False means every attempt was
            // used without success.
            var frameSendCorrectly = await _serial.SyncWrite(frame, device.Device4PDetails.Repeats, device.Device4PDetails.Timeout, cancellationToken);

            if (!frameSendCorrectly)
            {
                Status = StepStatusEnum.Failed;
                _eventAggregator.Unsubscribe(this);
                throw new Exception(Resources.Error_MaxFrameSendRepeatExceeded);
            }

            // False from DelaySingle is treated as cancellation. True covers both an early reply
            // and a full wait with no reply, which is why ResponseFrame is checked afterwards.
            if (!await _delayTimer.DelaySingle(cancellationToken))
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Canceled;
                return;
            }

            _eventAggregator.Unsubscribe(this);
            // A first data byte of 0 ends the step as Done. Any other value fails the step with
            // details built by ErrorDetails4P, and so does a missing reply, as NoResponse.
            if (ResponseFrame?.Data[0] == (byte)ErrosCode4PEnum.ACK)
            {
                Status = StepStatusEnum.Done;
            }
            else
            {
                Status = StepStatusEnum.Failed;
                throw new Exception((ResponseFrame == null ? new ErrorDetails4P(Transfer4pStatus.NoResponse) : new ErrorDetails4P(ResponseFrame)).ToString());
            }
        }
    }
}

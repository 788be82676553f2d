/*
 * Sends a verify request for the address range taken from the loaded firmware's verification
 * settings, then compares the device's reply with the stored verification data. Handle queues each
 * verify-firmware reply that arrives while the step is subscribed. Execute sends the request and
 * polls that queue every millisecond until something arrives or the token is cancelled, then
 * checks every queued reply. A reply of the wrong length, or a CRC_16 reply whose bytes differ,
 * fails the step; otherwise the step ends Done after the shared delay timer.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class VerifyFirmware : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Replies collected by Handle and consumed by Execute, which dequeues until the queue is
        /// empty.
        /// </summary>
        private Queue<IFrame> _responseFrames;

        public VerifyFirmware(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer) :
            base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.VerifyFirmware;
            _responseFrames = new Queue<IFrame>();
        }

        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.VerifyFirmware)
                return;

            _responseFrames.Enqueue(message);
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;
            // The start address is copied in at offset 0 and the end address at offset 4, each in
            // BitConverter's machine byte order.
            byte[] data = new byte[8];
            BitConverter.GetBytes(_firmwareContainer.Firmware.Verification.VerStartAddr).CopyTo(data, 0);
            BitConverter.GetBytes(_firmwareContainer.Firmware.Verification.VerEndAddr).CopyTo(data, 4);

            IFrame frame = DeviceFrameBuilder.Build(device, data, RequestCodeEnum.VerifyFirmware, device.DeviceState);
            // Subscribing before the send keeps a fast reply from being missed.
            _eventAggregator.Subscribe(this);

            bool frameSendCorrectly = await _serial.SyncWrite(frame, 5, 1000, cancellationToken);

            try
            {
                // A send that failed only because of cancellation does not throw; the wait loop
                // below then sees the token and ends the step as Canceled.
                if (!frameSendCorrectly && !cancellationToken.IsCancellationRequested)
                    throw new Exception(I18nResources.Resources.Error_UnableToSendFrame);
            }
            catch (Exception ex)
            {
                Status = StepStatusEnum.Failed;
                _eventAggregator.Unsubscribe(this);
                throw ex;
            }

            while (_responseFrames.Count == 0)
            {
                await Task.Delay(1);

                if (cancellationToken.IsCancellationRequested)
                {
                    Status = StepStatusEnum.Canceled;
                    _eventAggregator.Unsubscribe(this);
                    return;
                }
            }

            while (_responseFrames.Any())
            {
                var responseFrame = _responseFrames.Dequeue();

                // A reply whose data is not exactly two bytes marks the step Failed, but the loop
                // keeps draining the queue and the step still waits on the delay timer.
                if (responseFrame.Data.Length != 2)
                    Status = StepStatusEnum.Failed;
                else
                {
                    // Only the CRC_16 type is compared; other verification types pass whenever
                    // the reply length is right.
                    if (_firmwareContainer.Firmware.Verification.VerificationType == Belretix.Configuration.Enums.VerificationDataTypeEnum.CRC_16)
                    {
                        if (_firmwareContainer.Firmware.Verification.VerificationData[0] != responseFrame.Data[0] ||
                            _firmwareContainer.Firmware.Verification.VerificationData[1] != responseFrame.Data[1])
                        {
                            Status = StepStatusEnum.Failed;
                            // Returns without the closing delay.
                            _eventAggregator.Unsubscribe(this);
                            return;
                        }

                    }
                }
            }

            // A Failed status set above survives a completed delay; only a cancelled delay
            // overrides it.
            if (!await _delayTimer.DelaySingle(cancellationToken))
                Status = StepStatusEnum.Canceled;
            else if (Status != StepStatusEnum.Failed)
                Status = StepStatusEnum.Done;

            _eventAggregator.Unsubscribe(this);
        }

    }
}

/*
 * Writes the loaded firmware to the device one page per request and waits for an acknowledgement
 * before moving to the next page. Execute drives the loop and publishes progress to the UI.
 * SendFirmwareSectionAndWaitForResponse builds and sends the current page and then checks the
 * replies that Handle queues from the event aggregator. The three counters carry state between
 * these methods, and every Execute resets them at its start.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Model;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class WriteFirmware : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Retries allowed past the first send. The check runs before each send and the count grows
        /// after it, so a page gets at most six sends (counts 0 to 5) before the step throws.
        /// </summary>
        const int MAX_REPEAT_COUNT = 5;

        private int _currentSectionIdx;
        /// <summary>
        /// Index of the last acknowledged page, -1 before any; the write loop ends on this value,
        /// while _currentSectionIdx selects the page to send next.
        /// </summary>
        private int _lastWrittenSectionIdx;
        private int _currentFrameRepeatCount;
        private FirmwareWriteProgressModel _firmwareWriteProgressModel;
        private Queue<IFrame> _responseFrames;

        public WriteFirmware(IEventAggregator eventAggregator, Belretix.Configuration.Models.DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.WriteFirmware;
            _firmwareWriteProgressModel = new FirmwareWriteProgressModel();
            _responseFrames = new Queue<IFrame>();
        }

        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.WriteFirmware)
                return;

            _responseFrames.Enqueue(message);
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Debug.WriteLine("================================ START WRITE =====================================");
            Status = StepStatusEnum.InProgress;
            _currentSectionIdx = 0;
            _lastWrittenSectionIdx = -1;
            _currentFrameRepeatCount = 0;
            _eventAggregator.Subscribe(this);

            var pagesToWrite = _firmwareContainer.Firmware.PagedFirmware.Count;
            // Progress runs from 0 to the page count; after each acknowledged page the value
            // becomes the number of pages written.
            _eventAggregator.PublishOnUIThread(_firmwareWriteProgressModel.SetVisibility(true).SetMaxValue(pagesToWrite).SetValue(_currentSectionIdx));

            // The loop ends when the last acknowledged index reaches pagesToWrite-1 (-1 before any
            // page). Example: 10 pages, so after page 9 succeeds, _lastWrittenSectionIdx is 9 and
            // the loop stops; one page is written once, and zero pages write nothing.
            while (_lastWrittenSectionIdx != pagesToWrite - 1)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Status = StepStatusEnum.Canceled;
                    _eventAggregator.Unsubscribe(this);
                    return;
                }

                bool responseIsCorrect = false;
                try
                {
                    if (_currentFrameRepeatCount > MAX_REPEAT_COUNT)
                        throw new Exception(I18nResources.Resources.Error_MaxFrameSendRepeatExceeded);

                    // A cancelled wait returns false here; after the 100 ms pause, the next pass
                    // sees the token and ends the step as Canceled.
                    responseIsCorrect = await SendFirmwareSectionAndWaitForResponse(device, cancellationToken);
                }
                catch (Exception ex)
                {
                    Status = StepStatusEnum.Failed;
                    _eventAggregator.Unsubscribe(this);
                    // A failed send, the retry limit and any other exception all mark the step
                    // Failed, unsubscribe and propagate.
                    throw ex;
                }

                if (!responseIsCorrect)
                {
                    await Task.Delay(100);
                }
                else
                {
                    _lastWrittenSectionIdx = _currentSectionIdx;
                    _currentSectionIdx++;
                    _eventAggregator.PublishOnUIThread(_firmwareWriteProgressModel.SetVisibility(true).SetValue(_currentSectionIdx));
                    _currentFrameRepeatCount = 0;
                }
            }

            if (!await _delayTimer.DelaySingle(cancellationToken))
                Status = StepStatusEnum.Canceled;
            else
            {
                Status = StepStatusEnum.Done;

                // An unknown device that had no firmware information takes it from the firmware
                // just written.
                if (device.GetType() == typeof(Belretix.Devices.DeviceModels.UnknownDevice) && device.FirmwareInfo == null)
                {
                    device.FirmwareInfo = _firmwareContainer.Firmware;
                }
            }

            _eventAggregator.Unsubscribe(this);
            Debug.WriteLine("================================ END WRITE =====================================");
        }

        private async Task<bool> SendFirmwareSectionAndWaitForResponse(DefaultDevice device, CancellationToken cancellationToken)
        {
            Section<byte> section = _firmwareContainer.Firmware.PagedFirmware[_currentSectionIdx];

            int bytesToSend = section.Size;

            // The payload is the section's address in the first four bytes followed by its data,
            // so a 256-byte section makes a 260-byte payload.
            byte[] data = new byte[section.Size + 4];

            BitConverter.GetBytes(section.Address).CopyTo(data, 0);
            Buffer.BlockCopy(section.Data.ToArray(), 0, data, 4, bytesToSend);

            IFrame frame = DeviceFrameBuilder.Build(device, data, RequestCodeEnum.WriteFirmware, device.DeviceState);

            bool frameSendCorrectly = await _serial.SyncWrite(frame, 5, 1000, cancellationToken);
            // Counted per send attempt rather than per reply, so a page that keeps getting wrong
            // replies also reaches the limit.
            _currentFrameRepeatCount++;

            if (!frameSendCorrectly && !cancellationToken.IsCancellationRequested)
                throw new Exception(I18nResources.Resources.Error_UnableToSendFrame);

            while (_responseFrames.Count == 0)
            {
                await Task.Delay(1);

                if (cancellationToken.IsCancellationRequested)
                    return false;
            }

            while (_responseFrames.Any())
            {
                var responseFrame = _responseFrames.Dequeue();

                // A reply of the wrong length is dropped and the next queued reply is tried; if
                // none passes, the false result makes Execute resend the same page.
                if (responseFrame.Data.Length != 2)
                    continue;

                // A section at address uint.MaxValue is accepted on any two-byte reply, with no
                // checksum check.
                if (section.Address == uint.MaxValue)
                    return true;

                // Only the low 16 bits of the section checksum are compared with the reply read as
                // a UInt16 in machine byte order. For example, checksum 0x1234ABCD needs reply
                // bytes CD AB on a little-endian machine.
                if ((ushort)section.DataChecksum != BitConverter.ToUInt16(responseFrame.Data, 0))
                    continue;

                return true;
            }

            return false;
        }
    }
}

/*
 * Sends a firmware image to a device in parts and checks that each reply echoes the CRC of the
 * part just sent. Execute splits the image with GetFirmwareParts and builds one Transfer4P frame
 * per part. It sends each frame through TransferData, retries on a CRC mismatch, waits between
 * parts and publishes progress to the UI. Handle queues matching replies from the event
 * aggregator; TransferData clears that queue before each write and reads the first reply after it.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using EcoUpdater.Model;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Helpers;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Logger;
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
	public class TransferData4P : BaseStep, IHandle<IFrame>
	{
		private readonly ILogger _logger;
		private readonly FirmwareWriteProgressModel _firmwareWriteProgressModel;
		private Device4PDetails Device4PDetails { get; set; }
		/// <summary>
		/// CRC16-CCITT of the part being sent; TransferData compares the CRC echoed in the reply
		/// with it.
		/// </summary>
		private UInt16 CurrentFrameDataCrc { get; set; }
		private Queue<IFrame> ResponseFrames { get; set; }
		/// <summary>
		/// The retry loop goes on after InvalidCrc while the send count is at most this value;
		/// because the count rises after each send, a part whose CRC keeps failing is sent six
		/// times.
		/// </summary>
		private int MAX_REPEAT_FOR_INCORRECT_CRC = 5;

		internal override int DELAY_INTERVAL
		{
			get
			{
				return 100;
			}
		}

		public TransferData4P(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer, ILogger logger) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
		{
			Name = I18nResources.Resources.TransferData;
			ResponseFrames = new Queue<IFrame>();
			_logger = logger;
			_firmwareWriteProgressModel = new FirmwareWriteProgressModel();
		}

		public void Handle(IFrame message)
		{
			// Only Transfer4P replies with exactly seven data bytes are queued, since TransferData
			// reads the status at index 0 and the CRC at indexes 5 and 6.
			if (message.Function != (byte)ResponseCodeEnum.Transfer4P)
				return;
			if (message.Data.Length != 7)
				return;
			ResponseFrames.Enqueue(message);
		}

		public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default)
		{
			Status = StepStatusEnum.InProgress;
			_eventAggregator.Subscribe(this);
			List<byte[]> fileDataParts = GetFirmwareParts(device, _firmwareContainer.Firmware);
			UInt16 fileDataPartsCnt = (UInt16) fileDataParts.Count;
			var allFileDataPartsCnt = BitConverter.GetBytes(fileDataPartsCnt);
			byte fileType = 0;
			// The file type is the index of the last set bit in FileMask; for example [true,
			// false, true] gives 2, and a mask with no set bit leaves 0.
			for (int i = 0; i < _firmwareContainer.Firmware.FileMask.Count; i++)
			{
				if (_firmwareContainer.Firmware.FileMask[i])
				{
					fileType = (byte)i;
				}
			}
			_eventAggregator.PublishOnUIThread(_firmwareWriteProgressModel.SetVisibility(true).SetMaxValue(fileDataPartsCnt).SetValue(0));
			for (UInt16 partIndex = 0; partIndex < fileDataPartsCnt; partIndex++)
			{
				byte[] filePart = fileDataParts[partIndex];
				// Frame data is the file type, then part index, part count and part size, each as
				// two bytes in BitConverter's machine byte order, then the part bytes. Example on
				// a little-endian machine: part 3 of 10 holding 256 bytes gives 03 00, 0A 00, 00
				// 01.
				List<byte> frameData = new List<byte>();
				frameData.Add(fileType);
				byte[] currIndex = BitConverter.GetBytes(partIndex);
				frameData.AddRange(currIndex);
				frameData.AddRange(allFileDataPartsCnt);
				UInt16 currentPartSize = (UInt16)filePart.Length;
				byte[] currentPartSizeBytes = BitConverter.GetBytes(currentPartSize);
				frameData.AddRange(currentPartSizeBytes);
				frameData.AddRange(filePart);
				IFrame frame = DeviceFrameBuilder.Build(device, frameData.ToArray(), RequestCodeEnum.Transfer4P, device.DeviceState);
				CurrentFrameDataCrc = CRC16_CCITT.Compute(filePart);
				ErrorDetails4P transferStatus = new ErrorDetails4P(Transfer4pStatus.TransferStarted);
				int currentFrameRepeatCnt = 0;
				// TransferStarted only forces the first send; after that only InvalidCrc repeats
				// the part, and any other status leaves the loop.
				while (transferStatus.TransferStatus == Transfer4pStatus.TransferStarted || (transferStatus.TransferStatus == Transfer4pStatus.InvalidCrc && currentFrameRepeatCnt <= MAX_REPEAT_FOR_INCORRECT_CRC))
				{
					if (transferStatus.TransferStatus == Transfer4pStatus.InvalidCrc)
					{
						_logger.Info(new ErrorDetails4P(transferStatus.TransferStatus).ToString());
					}
					transferStatus = await TransferData(frame, device.Device4PDetails.Repeats, device.Device4PDetails.Timeout, cancellationToken);
					currentFrameRepeatCnt++;
				}
				// A pause follows every part; a false result from the delay ends the step as
				// Canceled.
				if (!await _delayTimer.DelaySingle(cancellationToken))
				{
					_eventAggregator.Unsubscribe(this);
					Status = StepStatusEnum.Canceled;
					return;
				}
				if (transferStatus.TransferStatus != Transfer4pStatus.Done)
				{
					Status = StepStatusEnum.Failed;
					_eventAggregator.Unsubscribe(this);
				}
				// These statuses abort the whole transfer with an exception that carries the
				// status text.
				if (transferStatus.TransferStatus == Transfer4pStatus.IvalidStatus || transferStatus.TransferStatus == Transfer4pStatus.InvalidCrc || transferStatus.TransferStatus == Transfer4pStatus.Timeout || transferStatus.TransferStatus == Transfer4pStatus.NoResponse)
					throw new Exception(transferStatus.ToString());

				_eventAggregator.PublishOnUIThread(_firmwareWriteProgressModel.SetVisibility(true).SetValue(partIndex));
			}
			Status = StepStatusEnum.Done;
			_eventAggregator.Unsubscribe(this);
		}

		private async Task<ErrorDetails4P> TransferData(IFrame frame, int numberOfRepeats, int sendTimeout, CancellationToken cancellationToken)
		{
			// Replies from an earlier send are dropped so that the reply read below belongs to
			// this frame.
			ResponseFrames.Clear();
			bool frameSendCorrectly = await _serial.SyncWrite(frame, numberOfRepeats, sendTimeout, cancellationToken);
			if (!frameSendCorrectly)
			{
				return new ErrorDetails4P(Transfer4pStatus.NoResponse);
			}

			// A successful write with no queued reply counts as Done; only a queued reply is
			// checked for status and CRC.
			if (ResponseFrames.Any())
			{
				IFrame responseFrame = ResponseFrames.Dequeue();
				if (responseFrame.Data[0] != (byte) Device4PReplies.Ok && responseFrame.Data[0] != (byte)Device4PReplies.WaitForDevice)
					return new ErrorDetails4P(Transfer4pStatus.IvalidStatus, responseFrame);
				// WaitForDevice is accepted like Ok and logged, and its CRC is still checked.
				if (responseFrame.Data[0] == (byte)Device4PReplies.WaitForDevice)
				{
					_logger.Info(new ErrorDetails4P(responseFrame).ToString());
				}
				// The CRC arrives low byte first: Data[5] = 0x34 and Data[6] = 0x12 give 0x1234.
				UInt16 receivedCRC = (UInt16)(responseFrame.Data[6] << 8 | responseFrame.Data[5]);
				if (receivedCRC != CurrentFrameDataCrc)
				{
					return new ErrorDetails4P(Transfer4pStatus.InvalidCrc, responseFrame);
				}
			}
			return new ErrorDetails4P(Transfer4pStatus.Done);

		}

		/// <summary>
		/// Cuts the file into consecutive parts of the device's FrameSize, with the last part
		/// possibly shorter. Example: 1000 bytes with FrameSize 256 give four parts of 256, 256,
		/// 256 and 232 bytes; empty data gives no parts.
		/// </summary>
		private List<byte[]> GetFirmwareParts(DefaultDevice device, BelretixFirmware firmware)
		{
			List<byte[]> firmwareParts = new List<byte[]>();
			UInt16 frameSize = device.Device4PDetails.FrameSize;
			int size = firmware.FileData.Length;
			double partsCount = Math.Ceiling((double)size / frameSize);
			for (int i = 0; i < partsCount; i++)
			{
				firmwareParts.Add(firmware.FileData
											.Skip(i * frameSize)
											.Take(frameSize)
											.ToArray());
			}
			return firmwareParts;
		}
	}
}

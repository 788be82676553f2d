/*
 * Scans the serial bus for devices by sending a hardware/software version request at every baud
 * rate the candidate devices support, and collects the replies by speed. Execute groups one
 * request frame per device under each speed, switches the port to each speed in turn, writes the
 * frames and then waits. Meanwhile Handle receives version replies from the event aggregator,
 * records new devices in the container's DevicesSearchedForSpeed and buffers them. PublishDevices
 * pushes that buffer to the UI after each write and after each speed's wait. The step ends Done if
 * the wanted device was recorded, or, when no device is given, if any device was recorded.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.DeviceModels;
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
	public class SearchDevices : BaseStep, IHandle<IFrame>
	{
		private Dictionary<int, List<DefaultDevice>> _addedDevicesWithSpeed;
		/// <summary>
		/// Devices that Handle has found but not yet published; PublishDevices empties it.
		/// </summary>
		private List<DefaultDevice> _devicesToPublish;
		/// <summary>
		/// PublishDevices sets this while it walks the buffer; Handle polls it every millisecond
		/// and adds a device only once it is clear.
		/// </summary>
		private bool _devicesToPublishLock;
		/// <summary>
		/// Search state written onto every replying device; Execute sets it before sending.
		/// </summary>
		private DeviceStateEnum _currentState;

		public SearchDevices(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
		{
			Name = I18nResources.Resources.SearchDevices;
			_addedDevicesWithSpeed = new Dictionary<int, List<DefaultDevice>>();
			_devicesToPublish = new List<DefaultDevice>();
		}

		public async void Handle(IFrame message)
		{
			if (message.Function != (byte)ResponseCodeEnum.GetHwSwVersion && message.Function != (byte)ResponseCodeEnum.GetHwSwVersionGazModem) return;

			// A reply is matched to a known device by its single-device normal-mode id; an
			// unmatched id yields an UnknownDevice built from the id and the first source address
			// byte.
			var device = _devicesContainer.AllDevices.Where(d => d.GetId(DeviceStateEnum.NormalModeSingle) == message.Id).FirstOrDefault();
			if (device == null)
			{
				device = new UnknownDevice(message.Id, message.SourceAddress[0], DeviceStateEnum.NormalModeSingle);
			}
			device.DeviceState = _currentState;
			// Data, CRC and end byte are joined back into one byte list for ReadDeviceInformation,
			// and the device it returns replaces the matched one.
			List<byte> deviceInfoList = new List<byte>();
			deviceInfoList.AddRange(message.Data);
			deviceInfoList.AddRange(message.CRC);
			deviceInfoList.Add(message.EndByte);
			device = device.ReadDeviceInformation(deviceInfoList);
			// The reply is filed under the port's current baud rate, which Execute switches to
			// before sending.
			var speed = _serial.SerialPort.BaudRate;
			var devicesDict = _devicesContainer.DevicesSearchedForSpeed;
			if (!devicesDict.ContainsKey(speed))
				devicesDict.Add(speed, new List<DefaultDevice>());
			var devicesListForSpeed = devicesDict.Where(x => x.Key == speed).FirstOrDefault().Value;

			// Devices are deduplicated by Name within one speed, so a device that answers twice at
			// the same rate is added and published once, while one answering at two rates is
			// listed under both.
			if (!devicesListForSpeed.Any(d => d.Name == device.Name))
			{
				devicesListForSpeed.Add(device);
				while (_devicesToPublishLock)
					await Task.Delay(1);
				_devicesToPublish.Add(device);
			}
		}

		public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default)
		{
			Status = StepStatusEnum.InProgress;
			Dictionary<int, List<IFrame>> framesToSendWithSpeed = new Dictionary<int, List<IFrame>>();

			_currentState = DeviceStateEnum.NormalModeAll;
			// With no device, or an unknown one, requests are built for every known device;
			// otherwise they are built only for the given device.
			if (device == null || device.GetType() == typeof(UnknownDevice))
				_devicesContainer.AllDevices.ForEach(d => UpdateFramesToSend(d, framesToSendWithSpeed, _currentState));
			else
				UpdateFramesToSend(device, framesToSendWithSpeed, _currentState);
			foreach (var framesDict in framesToSendWithSpeed)
			{
				if (cancellationToken.IsCancellationRequested)
					break;
				if (!framesToSendWithSpeed.Any())
					continue;
				// Replies are not handled while the baud rate changes; the step subscribes again
				// only once the port runs at the new speed.
				_eventAggregator.Unsubscribe(this);
				await _serial.ChangeBaudrate(framesDict.Key);
				_eventAggregator.Subscribe(this);
				foreach (var frame in framesDict.Value)
				{
					// Each request is written with 2 repeats and a 500 timeout, and the devices
					// found so far are published right after.
					await _serial.SyncWrite(frame, 2, 500, cancellationToken);
					await PublishDevices(cancellationToken);
					if (cancellationToken.IsCancellationRequested)
						break;
				}
				_eventAggregator.Unsubscribe(this);
				// After the last frame of a speed the step stops listening and waits; a false
				// result from the delay ends the step as Canceled.
				if (!await _delayTimer.DelaySingle(cancellationToken))
				{
					_eventAggregator.Unsubscribe(this);
					Status = StepStatusEnum.Canceled;
					return;
				}
				await PublishDevices(cancellationToken);
			}
			_eventAggregator.Unsubscribe(this);
			// If a device with firmware info is given, success needs a recorded device with the
			// same DevID; otherwise any recorded device at any speed counts. The check reads the
			// whole DevicesSearchedForSpeed container.
			bool deviceFound = (device != null && device.FirmwareInfo != null) ? _devicesContainer.DevicesSearchedForSpeed.Any(x => x.Value.Any(d => d.FirmwareInfo.DevID == device.FirmwareInfo.DevID)) : _devicesContainer.DevicesSearchedForSpeed.Any(x => x.Value.Any());
			Status = deviceFound ? StepStatusEnum.Done : StepStatusEnum.Failed;
		}

		/// <summary>
		/// Builds one version request for the device in the search state and files it under each
		/// distinct baud rate the device reports. Example: device A with rates 9600 and 19200, and
		/// device B with rate 9600 and the same frame bytes, give 9600: [frame] and 19200: [frame].
		/// </summary>
		private void UpdateFramesToSend(DefaultDevice dev, Dictionary<int, List<IFrame>> framesToSendWithSpeed, DeviceStateEnum searchDeviceState)
		{
			IFrame frame = DeviceFrameBuilder.Build(dev, null, RequestCodeEnum.GetHwSwVersion, searchDeviceState);

			List<int> speeds = new List<int>();
			speeds.AddRange(dev.GetBaudRates(searchDeviceState));
			foreach (var speed in speeds.Distinct())
			{
				if (framesToSendWithSpeed.ContainsKey(speed))
				{
					var framesForSpeed = framesToSendWithSpeed.Where(k => k.Key == speed).FirstOrDefault().Value;
					// Counts as a duplicate only when an existing frame has the same bytes in the
					// same order.
					if (!framesForSpeed.Any(f => f.ToBytes().SequenceEqual(frame.ToBytes())))
						framesToSendWithSpeed.Where(k => k.Key == speed).FirstOrDefault().Value.Add(frame);
				}
				else
				{
					framesToSendWithSpeed.Add(speed, new List<IFrame>() { frame });
				}
			}
		}

		/// <summary>
		/// Sends the buffered devices to the UI thread one by one and then clears the buffer; the
		/// flag keeps Handle from adding while the buffer is being walked.
		/// </summary>
		private async Task PublishDevices(CancellationToken cancellationToken)
		{
			_devicesToPublishLock = true;
			foreach (var device in _devicesToPublish)
			{
				_eventAggregator.PublishOnUIThread(device);
			}
			_devicesToPublish.Clear();
			_devicesToPublishLock = false;
		}
	}
}

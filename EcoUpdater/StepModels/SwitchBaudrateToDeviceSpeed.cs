/*
 * Sets the serial port to the baud rate at which the given device is reached. In dead recovery the
 * device's first boot-mode single rate is used. Otherwise the rate is looked up in the container's
 * AllDevicesForSpeed by matching DevID, and then among slave devices if no master device matches.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Serial;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
	public class SwitchBaudrateToDeviceSpeed : BaseStep
	{
		public SwitchBaudrateToDeviceSpeed(IEventAggregator eventAggregator, DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
		{
			Name = I18nResources.Resources.SwitchComSpeed;
		}

		public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default)
		{
			Status = StepStatusEnum.InProgress;
			// A cancelled run leaves the port speed as it is.
			if (cancellationToken.IsCancellationRequested)
			{
				Status = StepStatusEnum.Canceled;
				return;
			}
			if (device == null)
			{
				Status = StepStatusEnum.Failed;
				return;
			}
			var speed = 0;
			if (_firmwareContainer.DeadRecovery)
				speed = device.GetBaudRates(DeviceStateEnum.BootModeSingle).FirstOrDefault();
			else
				speed = _devicesContainer.AllDevicesForSpeed.Where(x => x.Value.Any(d => d.FirmwareInfo.DevID == device.FirmwareInfo.DevID)).FirstOrDefault().Key;

			// FirstOrDefault on the pairs gives a default pair with Key 0 when nothing matches, so
			// 0 means not found and the slave lists are searched next; this also covers dead
			// recovery when the device has no boot-mode rates.
			if (speed == 0) speed = _devicesContainer.AllDevicesForSpeed.Where(x => x.Value.Any(d => d.SlaveDevices.Any(s => s.FirmwareInfo.DevID == device.FirmwareInfo.DevID))).FirstOrDefault().Key;
			// Having no usable speed ends the step as Canceled, while a failed port change ends it
			// as Failed.
			if (speed <= 0)
			{
				Status = StepStatusEnum.Canceled;
				return;
			}
			if (!await _serial.ChangeBaudrate(speed))
			{
				Status = StepStatusEnum.Failed;
				return;
			}

			Status = StepStatusEnum.Done;
		}
	}
}

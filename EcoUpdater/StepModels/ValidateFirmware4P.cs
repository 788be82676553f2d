/*
 * Checks the loaded firmware against the 4P details of the container's SelectedDevice. The data
 * must be non-empty, every file type it contains must be allowed by the device mask, and its
 * length must not exceed MaxFileSize. Each failed check throws a FirmwareValidationException with
 * a localized message. The step is then set to Failed and the exception is rethrown to the caller.
 */
using Caliburn.Micro;
using EcoUpdater.Exceptions;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Serial;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
	internal class ValidateFirmware4P : BaseStep
	{
		public ValidateFirmware4P(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
		{
			Name = I18nResources.Resources.Validate4PFirmware;
		}

		public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default)
		{
			Status = StepStatusEnum.InProgress;
			// A cancellation requested before the step starts ends it as Canceled without looking
			// at the firmware.
			if (cancellationToken.IsCancellationRequested)
			{
				Status = StepStatusEnum.Canceled;
				return;
			}
			try
			{
				DefaultDevice selectedDevice = _devicesContainer.SelectedDevice;
				BelretixFirmware readedConfiguration = _firmwareContainer.Firmware;
				if (readedConfiguration.FileData == null || readedConfiguration.FileData.Length == 0) throw new FirmwareValidationException(I18nResources.Resources.FirmwareValidation_EmptyConfiguration);
				if (!CheckMasks(readedConfiguration, selectedDevice.Device4PDetails)) throw new FirmwareValidationException(I18nResources.Resources.FirmwareValidation_InvalidFileVersion);
				if (readedConfiguration.FileData.Length > selectedDevice.Device4PDetails.MaxFileSize) throw new FirmwareValidationException(I18nResources.Resources.FirmwareValidation_FileSizeExceeded);
				Status = StepStatusEnum.Done;
			}
			catch (Exception ex)
			{
				Status = StepStatusEnum.Failed;
				throw (ex);
			}
		}

		/// <summary>
		/// Passes when each set bit in the firmware's FileMask is also set at the same index of the
		/// device Mask; unset firmware bits are ignored. Example: firmware [true, false, true]
		/// against device [true, true, false] fails at index 2.
		/// </summary>
		private bool CheckMasks(BelretixFirmware readedFirmware, Device4PDetails device4PDetails)
		{
			for (int i = 0; i < readedFirmware.FileMask.Count; i++)
			{
				if (!readedFirmware.FileMask[i])
					continue;
				if (readedFirmware.FileMask[i] && device4PDetails.Mask[i])
					continue;
				else if (readedFirmware.FileMask[i] && !device4PDetails.Mask[i])
					return false;
			}
			return true;
		}
	}
}

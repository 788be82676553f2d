using Caliburn.Micro;
using EcoUpdater.Exceptions;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using MahApps.Metro.Controls.Dialogs;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices;
using Belretix.Devices.Helpers;
using Belretix.Serial;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class ValidateFirmware : BaseStep
    {
        public ValidateFirmware(IEventAggregator eventAggregator, Belretix.Configuration.Models.DevicesContainer devicesContainer, SerialCommunication serial, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.ValidateFirmware;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default(CancellationToken))
        {
            Status = StepStatusEnum.InProgress;

            if (cancellationToken.IsCancellationRequested)
            {
                Status = StepStatusEnum.Canceled;
                return;
            }

#if DEBUG
            if (_firmwareContainer.DeadRecovery)
                return;
#endif

            try
            {
                var selectedDevice = _devicesContainer.SelectedDevice;
                FirmwareInfo selectedDeviceInfo = selectedDevice.FirmwareInfo;
                BelretixFirmware readedConfiguration = _firmwareContainer.Firmware;

                if (!_firmwareContainer.SkipAllCheck)
                {
                    if (selectedDeviceInfo == null ||
                    (((selectedDeviceInfo.SW_Version < readedConfiguration.SW_MinVersion && readedConfiguration.SW_MinVersion != null)
                    || (selectedDeviceInfo.SW_Version > readedConfiguration.SW_MaxVersion && readedConfiguration.SW_MaxVersion != null))
                    &&
                    (selectedDeviceInfo.SW_Version != ushort.MaxValue))
                    )
                        throw new FirmwareValidationException(I18nResources.Resources.Error_FileVersionIncompatible);

                    if (!(selectedDeviceInfo.DevID == ushort.MaxValue || readedConfiguration.TargetDevice == selectedDeviceInfo.DevID)
                        || (selectedDevice.Name.Replace(" ", "").ToUpper() == "ECOSOL150" && readedConfiguration.HW_Version != selectedDeviceInfo.HW_Version)
                        || (selectedDevice.Name.Replace(" ", "").ToUpper() == "ECOSOL300" && readedConfiguration.HW_Version != selectedDeviceInfo.HW_Version)
                        || (selectedDevice.Name.Replace(" ", "").ToUpper() == "ECOSOL200" && readedConfiguration.HW_Version != selectedDeviceInfo.HW_Version)
                        || (selectedDevice.Name.Replace(" ", "").ToUpper() == "AIRKOM250" && readedConfiguration.HW_Version != selectedDeviceInfo.HW_Version)
                        || (selectedDevice.Name.Replace(" ", "").ToUpper() == "ECOKOM250" && readedConfiguration.HW_Version != selectedDeviceInfo.HW_Version)
                        || (selectedDevice.Name.Replace(" ", "").ToUpper() == "ECOKOM400" && readedConfiguration.HW_Version != selectedDeviceInfo.HW_Version)
                        || (selectedDevice.Name.Replace(" ", "").ToUpper() == "ECOSOL400" && readedConfiguration.HW_Version != selectedDeviceInfo.HW_Version)
                        )
                    {
                        if (!_firmwareContainer.SkipIdCheck)
                        {
                            if (selectedDeviceInfo.PermissionForIncompatible_250R(readedConfiguration) || DeviceHelpers.PermissionForIncompatible_zenrovia800R2(selectedDeviceInfo, readedConfiguration))
                            {
                                var result = await MessageDialog.Display(I18nResources.Resources.DialogTitle_Warning, I18nResources.Resources.Error_UpdateFirmwareMismatch_EcoMax200,
                                MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings()
                                {
                                    AffirmativeButtonText = I18nResources.Resources.Yes,
                                    NegativeButtonText = I18nResources.Resources.Cancel
                                });

                                if (result == MessageDialogResult.Negative)
                                    throw new FirmwareValidationException(I18nResources.Resources.Error_DeviceIncompatible);
                            }
                            else
                            {
                                if (readedConfiguration.TargetDevice != selectedDeviceInfo.DevID)
                                    throw new FirmwareValidationException(I18nResources.Resources.Error_DeviceIncompatible);

                                throw new FirmwareValidationException(I18nResources.Resources.Error_DeviceVersionIncompatible);
                            }
                        }
                    }
                }

                if (selectedDeviceInfo == null || !selectedDeviceInfo.CompareInvertedProcessorSignature(readedConfiguration))
                    throw new FirmwareValidationException(I18nResources.Resources.Error_ProcessorsIncompatible);

                Status = StepStatusEnum.Done;
            }
            catch (Exception ex)
            {
                Status = StepStatusEnum.Failed;
                throw ex;
            }
        }
    }
}

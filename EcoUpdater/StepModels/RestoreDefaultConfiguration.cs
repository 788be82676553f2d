/*
 * Restores the device's default configuration after a firmware update, choosing and merging the
 * before-update and after-update configurations over common parameters, profiles and non-editable
 * parameters. Execute reads the default configuration and picks ConfigurationToRestore. It then
 * sends a fixed order of frames: common values, common ranges, profile names, non-editable values
 * and one frame per profile, each built by SetDataToSend and sent by SetConfigData. An EEPROM
 * erase step then runs repeatedly until it reports Done. After the delay, the stored
 * configurations are cleared unless the current configuration is to be kept.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class RestoreDefaultConfiguration : BaseStep
    {
        protected ReadedConfigDescription ConfigurationBeforeUpdate { get; set; }
        protected ReadedConfigDescription ConfigurationAfterUpdate { get; set; }
        protected ReadedConfigDescription ConfigurationToRestore { get; set; }
        /// <summary>
        /// Lists new-layout parameters that have no before-update counterpart; profile parameters
        /// are added only for the first profile.
        /// </summary>
        protected List<DefaultParameter> ConfigurationToRestoreNotFoundParams { get; set; }

        /// <summary>
        /// Repeat count handed to every SyncWrite, together with the 1000 argument.
        /// </summary>
        private readonly int MAX_REPEAT_FOR_SET_CONFIG_DATA = 3;

        public RestoreDefaultConfiguration(IEventAggregator eventAggregator, SerialCommunication serial,
                                           DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer,
                                           DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.RestoreDefaultConfiguration;
            ConfigurationToRestoreNotFoundParams = new List<DefaultParameter>();
            ConfigurationToRestore = null;
        }

        /// <summary>
        /// Execute itself never sets Done: Status ends as the last SetConfigData call left it. With
        /// no profiles, that is the non-editable values frame; otherwise it is the last profile
        /// frame.
        /// </summary>
        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default)
        {
            Status = StepStatusEnum.InProgress;
            await ReadConfiguration(device, cancellationToken);
            _eventAggregator.Subscribe(this);

            SetConfigurations();
            // Without both configurations there is nothing to restore, and the step fails.
            if (ConfigurationToRestore == null)
            {
                // Unsubscribing here keeps the aggregator registration balanced on the early
                // failure path.
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Failed;
                return;
            }

            // Ramka 1 - wzorcowe wartości parametrów pomiarowych 0x11
            await SetConfigData(SetDataToSend(Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetCommonValues), device, cancellationToken,
                                Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetCommonValues);
            // Ramka 2 - wzorcowe wartości parametrów pomiarowych (min, max) 0x12
            await SetConfigData(SetDataToSend(Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetCommonRanges), device, cancellationToken,
                                Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetCommonRanges);
            // Ramka 3 - wzorcowe parametry profili 0x13
            await SetConfigData(SetDataToSend(Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetProfilesNames), device, cancellationToken,
                                Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetProfilesNames);

            // Ramka 4 - wzorcowe wartości parametrów dla wyliczonych psweudoparametrów 0x14
            await SetConfigData(SetDataToSend(Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetNonEditableParamsValues), device, cancellationToken,
                                Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetNonEditableParamsValues);

            // Ramki 5 i kolejne - wzorcowe parametry danego profilu  numer = 0x15.
            for (int i = 0; i < ConfigurationToRestore.Profiles.Count; i++)
            {
                // Sends one frame per profile, each carrying its index as the first payload byte;
                // the count comes from ConfigurationToRestore, not from the device.
                await SetConfigData(SetDataToSend(Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetProfileData, i), device, cancellationToken,
                                    Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetProfileData);
            }
            // Wymazanie pamięci od zera
            EraseEeprom ereaseEeprom = IoC.Get<EraseEeprom>();
            // Repeats the erase until it reports Done, or until the run is cancelled.
            await ereaseEeprom.Execute(device, cancellationToken);
            // The erase step is a separate object whose own Status controls this loop, and the
            // loop has no limit other than cancellation.
            while (ereaseEeprom.Status != StepStatusEnum.Done && !cancellationToken.IsCancellationRequested)
            {
                await ereaseEeprom.Execute(device, cancellationToken);
            }
            _eventAggregator.Unsubscribe(this);
            // Cancellation, or a delay that reports false, ends the step as Canceled and skips
            // ClearConfiguration.
            if (cancellationToken.IsCancellationRequested || !await _delayTimer.DelaySingle(cancellationToken))
            {
                Status = StepStatusEnum.Canceled;
                return;
            }
            await ClearConfiguration(device);
        }
        /// <summary>
        /// Sends one frame and overwrites this step's Status. A failed profile-data frame gets one
        /// more write whose result is ignored, and is then marked Done. Any other failed frame is
        /// retried with no count limit until a write succeeds or cancellation is requested; after
        /// cancellation, Status stays Failed.
        /// </summary>
        public async Task SetConfigData(byte[] buffer, DefaultDevice device, CancellationToken cancellationToken,
                                        Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum requestCode)
        {
            IFrame frame = DeviceFrameBuilder.Build(device, buffer, requestCode, device.DeviceState);

            bool isOK = await _serial.SyncWrite(frame, MAX_REPEAT_FOR_SET_CONFIG_DATA, 1000, cancellationToken);
            Status = isOK ? StepStatusEnum.Done : StepStatusEnum.Failed;

            if (Status == StepStatusEnum.Failed &&
                requestCode == Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetProfileData)
            {
                // Magic numbers - musi być to taki hack bo inaczej nie idzie.
                await _serial.SyncWrite(frame, MAX_REPEAT_FOR_SET_CONFIG_DATA, 1000, cancellationToken);
                // Done is set even when the extra write above also failed.
                Status = StepStatusEnum.Done;
                return;
            }
            while (Status == StepStatusEnum.Failed && !cancellationToken.IsCancellationRequested)
            {
                isOK = await _serial.SyncWrite(frame, MAX_REPEAT_FOR_SET_CONFIG_DATA, 1000, cancellationToken);
                Status = isOK ? StepStatusEnum.Done : StepStatusEnum.Failed;
            }
        }

        /// <summary>
        /// True only when the structure versions match and the general data and params-view data
        /// are each either null on both sides or equal bytes on both. Both configurations must be
        /// non-null, which SetConfigurations checks first.
        /// </summary>
        protected bool CompareCompatibility()
        {
            return (ConfigurationAfterUpdate.StructureVersion == ConfigurationBeforeUpdate.StructureVersion
                    && (ConfigurationAfterUpdate.ConfigGeneralData == null || ConfigurationBeforeUpdate.ConfigGeneralData != null)
                    && (ConfigurationAfterUpdate.ConfigGeneralData != null || ConfigurationBeforeUpdate.ConfigGeneralData == null)
                    && (ConfigurationAfterUpdate.ConfigGeneralData == null || ConfigurationBeforeUpdate.ConfigGeneralData == null
                    || ConfigurationAfterUpdate.ConfigGeneralData.SequenceEqual(ConfigurationBeforeUpdate.ConfigGeneralData))
                    && (ConfigurationAfterUpdate.ConfigParamsViewData == null || ConfigurationBeforeUpdate.ConfigParamsViewData != null)
                    && (ConfigurationAfterUpdate.ConfigParamsViewData != null || ConfigurationBeforeUpdate.ConfigParamsViewData == null)
                    && (ConfigurationAfterUpdate.ConfigParamsViewData == null || ConfigurationBeforeUpdate.ConfigParamsViewData == null
                    || ConfigurationAfterUpdate.ConfigParamsViewData.SequenceEqual(ConfigurationBeforeUpdate.ConfigParamsViewData)));
        }
        /// <summary>
        /// Merges old values into the post-update layout in place. Common parameters are matched
        /// strictly. The menu text is copied, and profile names, data, reserved bytes and menu
        /// bytes are taken by position. Non-editable parameters are matched by id, with only Value
        /// copied.
        /// </summary>
        protected void SetValuesToRestore()
        {
            foreach (DefaultParameter param in ConfigurationToRestore.CommonParameters)
            {
                DefaultParameter foundParam = FindParamFromConfigBeforeUpdate(param);

                if (foundParam != null)
                {
                    param.Max = foundParam.Max;
                    param.Min = foundParam.Min;
                    param.Value = foundParam.Value;
                }
                else
                {
                    ConfigurationToRestoreNotFoundParams.Add(param);
                }
            }
            ConfigurationToRestore.ConfigProfilesMenuText = ConfigurationBeforeUpdate.ConfigProfilesMenuText;
            // Profiles are paired by position up to the shorter list; extra new profiles keep
            // their own names and values. Example: with 4 new and 3 old profiles, only indices 0
            // to 2 are updated.
            for (int index = 0; index < ConfigurationToRestore.Profiles.Count && index < ConfigurationBeforeUpdate.Profiles.Count; index++)
            {
                ConfigurationToRestore.Profiles[index].Name = ConfigurationBeforeUpdate.Profiles[index].Name;
                foreach (DefaultParameter param in ConfigurationToRestore.Profiles[index].Data)
                {
                    // Passing the profile index makes the search check the old profile at the same
                    // position after the common parameters.
                    DefaultParameter foundParam = FindParamFromConfigBeforeUpdate(param, index);

                    if (foundParam != null)
                    {
                        param.Max = foundParam.Max;
                        param.Min = foundParam.Min;
                        param.Value = foundParam.Value;
                    }
                    else
                    {
                        // Misses in later profiles are not recorded.
                        if (index == 0)
                        {
                            ConfigurationToRestoreNotFoundParams.Add(param);
                        }
                    }
                }
                // Reserved bytes are copied only when both arrays have the same length; otherwise
                // the new profile keeps its own.
                if (ConfigurationToRestore.Profiles[index].Reserved.Length == ConfigurationBeforeUpdate.Profiles[index].Reserved.Length)
                {
                    ConfigurationBeforeUpdate.Profiles[index].Reserved.CopyTo(ConfigurationToRestore.Profiles[index].Reserved, 0);
                }

                ConfigurationToRestore.Profiles[index].Menu0 = ConfigurationBeforeUpdate.Profiles[index].Menu0;
                ConfigurationToRestore.Profiles[index].Menu1 = ConfigurationBeforeUpdate.Profiles[index].Menu1;
            }

            foreach (DefaultParameter param in ConfigurationToRestore.NonEditableParameters)
            {
                DefaultParameter foundParam = FindParamFromConfigBeforeUpdate(param);

                if (foundParam != null)
                {
                    // Non-editable parameters take only the Value; their Min and Max stay as in
                    // the new layout.
                    param.Value = foundParam.Value;
                }
                else
                {
                    ConfigurationToRestoreNotFoundParams.Add(param);
                }
            }
        }
        /// <summary>
        /// Search order: old common parameters with the same id, multiplier, offset and
        /// WeightAndUnit; then the old profile at profileIndex with the same rule; then old
        /// non-editable parameters by id alone. Ids 0 and 0xFFFF never match. Calls without an
        /// index use profile 0, so any lookup that misses the common list needs the old
        /// configuration to have a profile at the given index.
        /// </summary>
        private DefaultParameter FindParamFromConfigBeforeUpdate(DefaultParameter parameter, int profileIndex = 0)
        {
            ushort paramId = parameter.ParamId;
            ParameterConfiguration config = parameter.Configuration;
            if (parameter.ParamId == 0 || parameter.ParamId == ushort.MaxValue)
            {
                return null;
            }
            else
            {
                foreach (DefaultParameter param in ConfigurationBeforeUpdate.CommonParameters)
                {
                    if ((paramId == param.ParamId) && (param.Configuration.Multiplier == config.Multiplier)
                        && (param.Configuration.Offset == config.Offset) && (param.Configuration.WeightAndUnit == config.WeightAndUnit))
                    {
                        return param;
                    }
                }
                foreach (DefaultParameter param in ConfigurationBeforeUpdate.Profiles[profileIndex].Data)
                {
                    if ((paramId == param.ParamId) && (param.Configuration.Multiplier == config.Multiplier)
                        && (param.Configuration.Offset == config.Offset) && (param.Configuration.WeightAndUnit == config.WeightAndUnit))
                    {
                        return param;
                    }
                }
                foreach (DefaultParameter param in ConfigurationBeforeUpdate.NonEditableParameters)
                {
                    if (param.ParamId == paramId)
                    {
                        return param;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Builds the payload for one request code; a code not handled below yields an empty array.
        /// Values, Min and Max are cast to byte.
        /// </summary>
        protected byte[] SetDataToSend(
            Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum requestCode, int profileIndex = 0)
        {
            List<byte> array = new List<byte>();
            // Setup initial per-device measuring parameters values
            if (requestCode == Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetCommonValues)
            {
                foreach (DefaultParameter param in ConfigurationToRestore.CommonParameters)
                {
                    array.Add((byte)param.Value);
                }
            }
            // Setup min-max boundary values per device per measurement parameter
            if (requestCode == Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetCommonRanges)
            {

                // Two bytes per common parameter, Min then Max: three parameters give six bytes.
                foreach (DefaultParameter param in ConfigurationToRestore.CommonParameters)
                {
                    array.Add((byte)param.Min);
                    array.Add((byte)param.Max);
                }
            }
            // Setup menu texts
            if (requestCode == Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetProfilesNames)
            {
                // Example: menu text M and profiles A and B give M|A|B| plus a 0 terminator, seven
                // bytes, then zeros up to ProfilesNamesLength. Text already longer than that
                // length is sent whole, without truncation.
                string txt = "";
                txt += ConfigurationToRestore.ConfigProfilesMenuText + "|";
                foreach (ConfigurationProfile profile in ConfigurationToRestore.Profiles)
                {
                    txt += profile.Name + "|";
                }
                array = System.Text.Encoding.UTF8.GetBytes(txt).ToList();
                // terminate the text with \0 and pad the rest of the packet with \0
                array.Add(0);
                while (array.Count < ConfigurationToRestore.ProfilesNamesLength)
                {
                    array.Add(0);
                }
            }
            if (requestCode == Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetNonEditableParamsValues)
            {

                foreach (DefaultParameter param in ConfigurationToRestore.NonEditableParameters)
                {
                    // Width follows the parameter class. Default4BParameter sends every byte
                    // BitConverter produces for Value. Default2BParameter sends the first two,
                    // which on a little-endian machine are the low-order bytes. Any other
                    // parameter sends one byte.
                    if (param is Default4BParameter)
                    {
                        array.AddRange(BitConverter.GetBytes(param.Value));
                    }
                    else if (param is Default2BParameter)
                    {
                        array.AddRange(BitConverter.GetBytes(param.Value).Take(2));
                    }
                    else
                    {
                        array.Add((byte)param.Value);
                    }
                }
            }
            if (requestCode == Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetProfileData)
            {
                // Profile layout: an index byte, one value byte per parameter, Min/Max pairs,
                // reserved bytes if present, then Menu0 and Menu1. Example: 2 parameters and 3
                // reserved bytes make 1 + 2 + 4 + 3 + 2 = 12 bytes.
                array.Add((byte)profileIndex);
                foreach (DefaultParameter param in ConfigurationToRestore.Profiles[profileIndex].Data)
                {
                    array.Add((byte)param.Value);
                }
                foreach (DefaultParameter param in ConfigurationToRestore.Profiles[profileIndex].Data)
                {
                    array.Add((byte)param.Min);
                    array.Add((byte)param.Max);
                }
                if (ConfigurationToRestore.Profiles[profileIndex].Reserved != null)
                {
                    array.AddRange(ConfigurationToRestore.Profiles[profileIndex].Reserved);
                }
                array.Add(ConfigurationToRestore.Profiles[profileIndex].Menu0);
                array.Add(ConfigurationToRestore.Profiles[profileIndex].Menu1);
            }

            return array.ToArray();
        }

        protected virtual async Task ClearConfiguration(DefaultDevice device)
        {
            // With KeepCurrentConfiguration set, both configurations stay on the selected device
            // and the extra wait is skipped.
            if (!_firmwareContainer.KeepCurrentConfiguration)
            {
                _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate = null;
                _devicesContainer.SelectedDevice.ConfigurationAfterUpdate = null;
                await Task.Delay(device.ExtraTimeAfterUpdate);
            }
        }
        protected virtual async Task ReadConfiguration(DefaultDevice device, CancellationToken cancellationToken)
        {
            // Resolves ReadDefaultConfiguration from the IoC container and runs it before the
            // configurations are taken from the device.
            await IoC.Get<ReadDefaultConfiguration>().Execute(device, cancellationToken);
        }
        protected virtual void SetConfigurations()
        {
            ConfigurationBeforeUpdate = _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate;
            ConfigurationAfterUpdate = _devicesContainer.SelectedDevice.ConfigurationAfterUpdate;
            // Both configurations must exist; otherwise ConfigurationToRestore stays null and
            // Execute fails the step.
            if (ConfigurationBeforeUpdate != null && ConfigurationAfterUpdate != null)
            {
                if (CompareCompatibility())
                {
                    ConfigurationToRestore = ConfigurationBeforeUpdate;
                }
                else
                {
                    // The post-update object is changed in place, so the device's
                    // ConfigurationAfterUpdate reference sees the merged values too.
                    ConfigurationToRestore = ConfigurationAfterUpdate;
                    SetValuesToRestore();
                }
            }
        }
    }
}

/*
 * Writes the device's editable parameter values back after a firmware update, choosing between the
 * configuration read before the update and the one read after it. Execute first runs
 * ReadCurrentConfiguration; SetConfigurations then takes both configurations from the selected
 * device. If they are structurally identical, the old one is sent as is; otherwise the new layout
 * is kept and filled with the matching old values. The values go out in one SetConfigActualData
 * frame, with a second attempt on failure, and once the delay timer completes the stored
 * configurations are cleared from the device. Subclasses can replace reading, choosing and
 * clearing through the virtual methods.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EcoUpdater.StepModels
{
    public class RestoreCurrentConfiguration : BaseStep
    {
        protected ReadedConfigDescription ConfigurationBeforeUpdate { get; set; }
        protected ReadedConfigDescription ConfigurationAfterUpdate { get; set; }
        protected ReadedConfigDescription ConfigurationToRestore { get; set; }
        /// <summary>
        /// Collects parameters of the new layout that had no counterpart before the update. The
        /// list is created once in the constructor and is only ever appended to.
        /// </summary>
        protected List<DefaultParameter> ConfigurationToRestoreNotFoundParams { get; set; }

        /// <summary>
        /// Passed to every SyncWrite as its repeat count, together with the 1000 argument.
        /// </summary>
        protected readonly int MAX_REPEAT_FOR_SET_CONFIG_DATA = 3;

        public RestoreCurrentConfiguration(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer,
                                           FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = I18nResources.Resources.RestoreCurrentConfiguration;
            ConfigurationToRestoreNotFoundParams = new List<DefaultParameter>();
            // Stays null until SetConfigurations finds both the before-update and after-update
            // configurations.
            ConfigurationToRestore = null;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = default)
        {
            Status = StepStatusEnum.InProgress;
            // The read is awaited before SetConfigurations takes the before-update and
            // after-update configurations from the selected device.
            await ReadConfiguration(device, cancellationToken);
            _eventAggregator.Subscribe(this);

            SetConfigurations();

            // If either configuration is missing, ConfigurationToRestore stays null: nothing can
            // be restored, and the step fails.
            if (ConfigurationToRestore == null)
            {
                // Every exit path unsubscribes, so the step does not stay registered with the
                // event aggregator.
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Failed;
                return;
            }
            byte[] buffer = CreateDataToSendArray();
            IFrame frame = DeviceFrameBuilder.Build(device, buffer,
                                                    Belretix.TransmissionProtocols.Helpers.Enums.RequestCodeEnum.SetConfigActualData,
                                                    device.DeviceState);

            bool isOK = await _serial.SyncWrite(frame, MAX_REPEAT_FOR_SET_CONFIG_DATA, 1000, cancellationToken);
            Status = isOK ? StepStatusEnum.Done : StepStatusEnum.Failed;

            // A failed write gets exactly one more full round of repeats. If that also fails,
            // Status stays Failed, and the step still goes on to the delay and clearing.
            if (Status == StepStatusEnum.Failed)
            {
                isOK = await _serial.SyncWrite(frame, MAX_REPEAT_FOR_SET_CONFIG_DATA, 1000, cancellationToken);
                Status = isOK ? StepStatusEnum.Done : StepStatusEnum.Failed;
            }
            _eventAggregator.Unsubscribe(this);
            // Cancellation, or a delay that reports false, ends the step as Canceled and skips
            // ClearConfiguration, so both stored configurations remain on the selected device.
            if (cancellationToken.IsCancellationRequested || !await _delayTimer.DelaySingle(cancellationToken))
            {
                Status = StepStatusEnum.Canceled;
                return;
            }
            await ClearConfiguration(device);
        }

        /// <summary>
        /// Frame payload: the number of parameters, a zero byte, then one byte per value. Example:
        /// values 10, 20 and 30 give 03 00 0A 14 1E. The count is cast to byte, so 300 parameters
        /// would be sent as a count of 44 and only 44 values would be copied.
        /// </summary>
        protected byte[] CreateDataToSendArray() 
        {
            byte numberOfParameters = (byte)ConfigurationToRestore.EditableParameters.Count;
            byte[] array = new byte[numberOfParameters + 2];
            array[0] = numberOfParameters;
            array[1] = 0;
            for (int i = 0; i < numberOfParameters; i++)
            {
                array[2+i] = (byte)ConfigurationToRestore.EditableParameters[i].Value;
            }
            return array;
        }
        /// <summary>
        /// True only when the structure versions match and, for both the general data and the
        /// params-view data, either both sides are null or both hold equal bytes; a null on one
        /// side alone makes them incompatible. Both configurations must be non-null, which
        /// SetConfigurations checks first.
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
        /// Fills the new layout in place from the old values. Each editable parameter that finds a
        /// match takes the old Min, Max and Value; an unmatched one keeps its new defaults and is
        /// listed in ConfigurationToRestoreNotFoundParams.
        /// </summary>
        protected void SetValuesToRestore()
        {
            foreach (DefaultParameter param in ConfigurationToRestore.EditableParameters)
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
        }
        /// <summary>
        /// Ids 0 and 0xFFFF never match. An editable parameter matches only with the same id,
        /// multiplier, offset and WeightAndUnit; failing that, a non-editable parameter with the
        /// same id is accepted regardless of scaling. The first match in list order wins.
        /// </summary>
        private DefaultParameter FindParamFromConfigBeforeUpdate(DefaultParameter parameter)
        {
            ushort paramId = parameter.ParamId;
            ParameterConfiguration config = parameter.Configuration;
            if (parameter.ParamId == 0 || parameter.ParamId == ushort.MaxValue)
            {
                return null;
            }
            else
            {
                foreach (DefaultParameter param in ConfigurationBeforeUpdate.EditableParameters)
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

        protected virtual async Task ReadConfiguration(DefaultDevice device, CancellationToken cancellationToken)
        {
            // Resolves the ReadCurrentConfiguration step from the IoC container and runs it for
            // this device.
            await IoC.Get<ReadCurrentConfiguration>().Execute(device, cancellationToken);
        }
        protected virtual void SetConfigurations()
        {
            ConfigurationBeforeUpdate = _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate;
            ConfigurationAfterUpdate = _devicesContainer.SelectedDevice.ConfigurationAfterUpdate;
            if (ConfigurationBeforeUpdate != null && ConfigurationAfterUpdate != null)
            {
                if (CompareCompatibility())
                {
                    // Identical layouts let the old configuration be sent unchanged.
                    ConfigurationToRestore = ConfigurationBeforeUpdate;
                }
                else
                {
                    // The post-update object itself is modified by SetValuesToRestore, so the
                    // device's ConfigurationAfterUpdate reference sees the merged values too.
                    ConfigurationToRestore = ConfigurationAfterUpdate;
                    SetValuesToRestore();
                }
            }
        }
        protected virtual async Task ClearConfiguration(DefaultDevice device)
        {
            _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate = null;
            _devicesContainer.SelectedDevice.ConfigurationAfterUpdate = null;
            // Waits the device's ExtraTimeAfterUpdate after both configurations have been dropped
            // from the selected device.
            await Task.Delay(device.ExtraTimeAfterUpdate);
        }
    }
}

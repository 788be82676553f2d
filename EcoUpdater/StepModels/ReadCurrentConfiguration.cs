/*
 * Reads the current value, minimum and maximum of every editable parameter in the selected
 * device's stored configuration, using one GetConfigActualData request. The after-update
 * configuration is used if present, otherwise the before-update one. Handle keeps the reply whose
 * first byte matches the requested count. Execute copies its triples into EditableParameters, then
 * waits on DelaySingle, and marks the step Done only if a reply was kept.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using Resources = I18nResources.Resources;

namespace EcoUpdater.StepModels
{
    public class ReadCurrentConfiguration : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// This holds the same object as the device's stored configuration, so the values written
        /// below change that stored description directly.
        /// </summary>
        private ReadedConfigDescription Configuration { get; set; }
        private byte[] ConfigParamsData { get; set; }
        private byte[] GetConfigParamsData { get; set; }
        private readonly int MAX_REPEAT_FOR_READ_CONFIG_SCHEMA = 3;

        public ReadCurrentConfiguration(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = Resources.ReadCurrentConfiguration;
        }

        /// <summary>
        /// Only the first GetConfigActualData reply whose first byte echoes the requested count is
        /// kept. Other GetConfigActualData frames end the wait early.
        /// </summary>
        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.GetConfigActualData)
                return;
            if (message.Data.Count() == 0)
                return;
            if (ConfigParamsData != null)
                return;
            if (GetConfigParamsData != null && message.Data[0] == GetConfigParamsData[0])
            {
                ConfigParamsData = message.Data;
                return;
            }
            _delayTimer.Elapsed = true;
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = new CancellationToken())
        {
            Status = StepStatusEnum.InProgress;
            _eventAggregator.Subscribe(this);

            if (_devicesContainer.SelectedDevice.ConfigurationAfterUpdate == null)
            {
                Configuration = _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate;
            }
            else
            {
                Configuration = _devicesContainer.SelectedDevice.ConfigurationAfterUpdate;
            }

            // The payload is the parameter count and a start index of 0. The count is cast to a
            // byte, so 300 parameters would be sent as 44.
            GetConfigParamsData = new byte[] { (byte)(Configuration.EditableParameters.Count), 0x00 };
            
            var frame = DeviceFrameBuilder.Build(device, GetConfigParamsData, RequestCodeEnum.GetConfigActualData, device.DeviceState);
            if (!await _serial.SyncWrite(frame, MAX_REPEAT_FOR_READ_CONFIG_SCHEMA, 1000, cancellationToken))
            {
                await _serial.SyncWrite(frame, MAX_REPEAT_FOR_READ_CONFIG_SCHEMA, 1000, cancellationToken);
            }

            if (ConfigParamsData != null)
            {
                SetVaulesForActualParameters();
            }
            
            // The delay runs whether or not a reply arrived; a false result ends the step as
            // Canceled before the Done or Failed decision.
            if (!await _delayTimer.DelaySingle(cancellationToken))
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Canceled;
                return;
            }
            
            _eventAggregator.Unsubscribe(this);

            if(ConfigParamsData!=null)
            {
                Status = StepStatusEnum.Done;
            }
            else
            {
                Status = StepStatusEnum.Failed;
            }
        }

        private void SetVaulesForActualParameters()
        {
            // Reply bytes 0 and 1 are a header, and from byte 2 each parameter takes a value, min,
            // max triple. For example, 3 parameters and an 11-byte reply give k = 2, 5 and 8,
            // filling all three. A shorter reply stops at the last complete triple.
            for (int i = GetConfigParamsData[1], k = 2; i < GetConfigParamsData[0] && k + 2 < ConfigParamsData.Length; i++ , k += 3)
            {
                Configuration.EditableParameters[i].Value = ConfigParamsData[k];
                Configuration.EditableParameters[i].Min = ConfigParamsData[1 + k];
                Configuration.EditableParameters[i].Max = ConfigParamsData[2 + k];
            }


        }
    }
}

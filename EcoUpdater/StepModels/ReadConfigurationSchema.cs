/*
 * Reads the device's configuration description in two rounds: first the structure scheme, then the
 * editable parameter data. Replies reach Handle through the event aggregator while SyncWrite
 * waits, and Handle keeps only the first reply of each kind. Execute then copies per-parameter
 * display settings into profiles and common parameters and checks versions and device id. It
 * stores the result as the device's before-update or after-update configuration. Execute
 * unsubscribes before each of its own returns and throws.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Enums;
using Belretix.Devices.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using Resources = I18nResources.Resources;

namespace EcoUpdater.StepModels
{
    public class ReadConfigurationSchema : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// Reset to null at the start of each Execute, so Handle accepts a new scheme on every run.
        /// </summary>
        private ReadedConfigDescription ReadedConfigDescription { get; set; }
     
        private readonly int MAX_REPEAT_FOR_READ_CONFIG_SCHEMA = 5;
        /// <summary>
        /// Each single-byte payload selects the part requested, and the reply echoes that byte as
        /// Data[0].
        /// </summary>
        private readonly byte[] GET_CONFIGURATION_SCHEMA = { (byte)GetParamsTypeEnum.StructureScheme };
        private readonly byte[] GET_EDITABLE_PARAMETERS_DATA = { (byte)GetParamsTypeEnum.EditableParamsData };

        public ReadConfigurationSchema(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer,delayTimer)
        {
            Name = Resources.ReadConfigurationSchema;
        }

        public void Handle(IFrame message)
        {
            if (message.Function != (byte)ResponseCodeEnum.ReadConfigurationSchema)
                return;
            if (message.Data.Count() == 0)
                return;
            // Editable data has nowhere to go before a scheme is stored.
            if (message.Data[0] == (byte)GetParamsTypeEnum.EditableParamsData && ReadedConfigDescription == null)
                return;
            // The selector byte is dropped, and only the bytes after it form the description.
            if (message.Data[0] == (byte)GetParamsTypeEnum.StructureScheme && ReadedConfigDescription == null)
            {
                ReadedConfigDescription = new ReadedConfigDescription(message.Data.Skip(1).ToArray());
            }
            else if (message.Data[0] == (byte)GetParamsTypeEnum.StructureScheme && ReadedConfigDescription != null)
            { }
            else if (message.Data[0] == (byte)GetParamsTypeEnum.EditableParamsData && ReadedConfigDescription.ConfigParamsViewData == null)
            {
                ReadedConfigDescription.ConfigParamsViewData = message.Data.Skip(1).ToArray();
            }
            else if (message.Data[0] == (byte)GetParamsTypeEnum.EditableParamsData && ReadedConfigDescription.ConfigParamsViewData != null)
            { }
            else
            {
                // Only reached for a nonempty ReadConfigurationSchema reply whose first byte is
                // neither selector; it flags the shared DelayTimer as elapsed.
                _delayTimer.Elapsed = true;
            }
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = new CancellationToken())
        {
            Status = StepStatusEnum.InProgress;

            // Subscribed before the first write so that a reply arriving while SyncWrite waits
            // reaches Handle.
            _eventAggregator.Subscribe(this);

            ReadedConfigDescription = null;

            var frame = DeviceFrameBuilder.Build(device, GET_CONFIGURATION_SCHEMA, RequestCodeEnum.ReadConfigurationSchema, device.DeviceState);
            // When the first SyncWrite returns false the frame is sent once more. Success is then
            // judged only by whether Handle stored a scheme, not by the write results.
            if (!await _serial.SyncWrite(frame, MAX_REPEAT_FOR_READ_CONFIG_SCHEMA, 1000, cancellationToken))
            {
                await _serial.SyncWrite(frame, MAX_REPEAT_FOR_READ_CONFIG_SCHEMA, 1000, cancellationToken);
            }

            if (ReadedConfigDescription == null)
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Failed;
                return;
            }
            
            frame = DeviceFrameBuilder.Build(device, GET_EDITABLE_PARAMETERS_DATA, RequestCodeEnum.ReadConfigurationSchema, device.DeviceState);
            // Two rounds of retries, as for the scheme; without editable parameter data by then
            // (or once cancelled) the step fails.
            var rounds = 0;
            // The loop also stops as soon as Handle stores the data. rounds takes the values 0 and
            // 1 on passing checks, so there are at most two writes.
            while (ReadedConfigDescription.ConfigParamsViewData == null && rounds++ < 2)
            {
                await _serial.SyncWrite(frame, MAX_REPEAT_FOR_READ_CONFIG_SCHEMA, 1000, cancellationToken);
            }

            if (ReadedConfigDescription.ConfigParamsViewData == null)
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Failed;
                return;
            }

            // This runs before the checks below, so the description's parameters are already
            // updated when a check throws.
            UpdateParametersConfig();

            // Only structure version 0 with a first editable-data byte of 0 is accepted; anything
            // else fails the step and throws.
            if (ReadedConfigDescription.StructureVersion != 0 ||
                ReadedConfigDescription.ConfigParamsViewData != null && ReadedConfigDescription.ConfigParamsViewData[0] != 0)
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Failed;
                throw new System.Exception(Resources.Error_ConfigurationStructureVersionUnknown);
            }

            // Byte 3 must equal ParametersVersion, and bytes 1 and 2 form a little-endian id (<<
            // binds tighter than |). For example, 0x34 and 0x12 give 0x1234, which must equal
            // DeviceId.
            if (ReadedConfigDescription.ConfigParamsViewData[3] != ReadedConfigDescription.ParametersVersion ||
                (ReadedConfigDescription.ConfigParamsViewData[1]|ReadedConfigDescription.ConfigParamsViewData[2]<<8) != ReadedConfigDescription.DeviceId)
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Failed;
                throw new System.Exception(Resources.Error_InconsistentConfifurationDataInModA);
            }

            // An already cancelled token skips the delay and ends the step as Canceled.
            var delayResult = !cancellationToken.IsCancellationRequested;

            if (delayResult)
                delayResult = await _delayTimer.DelaySingle(cancellationToken);

            if (!delayResult)
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Canceled;
                return;
            }

            _eventAggregator.Unsubscribe(this);

            // A read with neither a before-update nor a file configuration becomes the baseline;
            // every later read is stored as the after-update configuration.
            if (device.ConfigurationBeforeUpdate == null && device.ConfigurationFromFile == null)
            {
                device.ConfigurationBeforeUpdate = ReadedConfigDescription;
            }
            else device.ConfigurationAfterUpdate = ReadedConfigDescription;
                Status = StepStatusEnum.Done;
        }

        /// <summary>
        /// The editable data has a 4-byte header, then one triple per parameter from byte 4:
        /// WeightAndUnit, Multiplier, Offset. Index k first walks the entries of Profiles[0],
        /// applying triple k to entry k of every profile, then continues over CommonParameters. For
        /// example, a length of 13 holds triples k = 0, 1 and 2, since 6+3*3 = 15 is out of range.
        /// With no profiles, common parameters start at k = 0.
        /// </summary>
        private void UpdateParametersConfig()
        {
            var k = 0;
            for (; ReadedConfigDescription.Profiles.Count > 0 && k < ReadedConfigDescription.Profiles[0].Data.Count
                   && 6 + k * 3 < ReadedConfigDescription.ConfigParamsViewData.Length; k++)
            {
                foreach (var p in ReadedConfigDescription.Profiles)
                {
                    p.Data[k].Configuration.WeightAndUnit = ReadedConfigDescription.ConfigParamsViewData[4 + k * 3];
                    p.Data[k].Configuration.Multiplier = ReadedConfigDescription.ConfigParamsViewData[5 + k * 3];
                    p.Data[k].Configuration.Offset = ReadedConfigDescription.ConfigParamsViewData[6 + k * 3];
                }
            }
            for (var i = 0; i < ReadedConfigDescription.CommonParameters.Count
                   && 6 + k * 3 < ReadedConfigDescription.ConfigParamsViewData.Length; i++, k++)
            {
                ReadedConfigDescription.CommonParameters[i].Configuration.WeightAndUnit = ReadedConfigDescription.ConfigParamsViewData[4 + k * 3];
                ReadedConfigDescription.CommonParameters[i].Configuration.Multiplier = ReadedConfigDescription.ConfigParamsViewData[5 + k * 3];
                ReadedConfigDescription.CommonParameters[i].Configuration.Offset = ReadedConfigDescription.ConfigParamsViewData[6 + k * 3];
            }
        }
    }
}

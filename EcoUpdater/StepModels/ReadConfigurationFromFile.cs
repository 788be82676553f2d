/*
 * Loads a device configuration from the sections of the loaded updater file instead of from the
 * device, then stores it on the selected device as its file configuration. Execute first replaces
 * Configuration with the general-data section and attaches the params-view section. Only when both
 * exist does it walk the file sections again to apply the default-parameter and actual-parameter
 * sections, each unless the matching Keep flag on the firmware container is set. Both payloads
 * start with the same 4-byte header checked by CheckIfConfigurationIsCorrect, followed by a run of
 * type-length-value sub-items whose header size differs between the two kinds.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Enums;
using Belretix.Devices.Models;
using Belretix.Serial;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EcoUpdater.StepModels
{
    /// <summary>
    /// Execute here overrides the base step's Execute, while the Configuration property it fills is
    /// inherited from the base class.
    /// </summary>
    class ReadConfigurationFromFile : ReadDefaultConfiguration //BaseStep
    {
        public ReadConfigurationFromFile(IEventAggregator eventAggregator, SerialCommunication serial,
                                         DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer,
                                         DelayTimer delayTimer) : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {

        }
        /// <summary>
        /// Runs synchronously and returns a task only at the end, so an exception from
        /// CheckIfConfigurationIsCorrect reaches the caller from the call itself rather than
        /// through the returned task.
        /// </summary>
        public override Task Execute(DefaultDevice device, CancellationToken cancellationToken = default)
        {
            // Wczytaj konfiguracje z pliku aktualizatora
            if (GetConfigGeneralData() && GetConfigParamsViewData())
            {
                // Ustaw konfigurację jako wzorcową
                foreach (Section<byte> item in _firmwareContainer.Configuration.PagedFirmware)
                {
                    // The view-data check guards the parsing below. If the file holds the same
                    // subtype twice, each copy is applied in order, and the later one wins for
                    // fields that both copies contain.
                    if (item.PfcSubtype == (ushort)PfcSubTypeEnum.ConfigDefaultParamsData &&
                                item.Data.Count > 0 && Configuration.ConfigParamsViewData != null &&
                                !_firmwareContainer.KeepDefaultConfiguration)
                    {
                        SetDefaultParamsToDescription(item.Data.ToArray());
                        // Set only after parsing returns without an exception, so the flag means
                        // the file's default values were actually applied.
                        Configuration.IsLoadedDefaultConfigFromFile = true;
                    }
                    else if (item.PfcSubtype == (ushort)PfcSubTypeEnum.ConfigActualParamsData &&
                                item.Data.Count > 0 && Configuration.ConfigParamsViewData != null &&
                                !_firmwareContainer.KeepCurrentConfiguration)
                    {
                        SetCurrentParamsToDescription(item.Data.ToArray());
                        Configuration.IsLoadedCurrentConfigFromFile = true;
                    }
                    else
                    {
                        // nie znaleziono konfiguracji w pliku lub użytkownik nie zaznaczył opcji
                        // wczytywania nowej konfiguracji
                    }
                }
            }
            // Assigned whether or not the file sections were found; when there is no general-data
            // section, Configuration is left as it was before this call.
            _devicesContainer.SelectedDevice.ConfigurationFromFile = Configuration;

            // All the work above is synchronous; the short delay only gives callers a Task to
            // await.
            return Task.Delay(1);
        }

        /// <summary>
        /// Header layout: byte 0 is the structure version and must be 0, bytes 1-2 are a
        /// little-endian device id, and byte 3 is the parameters version. The data is rejected when
        /// either the parameters version or the device id differs.
        /// </summary>
        private void CheckIfConfigurationIsCorrect(byte[] data) 
        {
            // A payload shorter than the 4-byte header is treated as an unknown structure version,
            // so the indexing on the next check never runs past the end.
            if (data.Length < 4 || data[0] != 0)
            {
                throw new Exception(I18nResources.Resources.Error_ConfigurationStructureVersionUnknown);
            }
            // Example: header bytes 00 34 12 05 pass only when DeviceId is 0x1234 (4660) and
            // ParametersVersion is 5.
            if (data[3] != Configuration.ParametersVersion || (data[1] | (data[2] << 8)) != Configuration.DeviceId)
            {
                throw new Exception(I18nResources.Resources.Error_ValuesReferToAnotherConfiguration);
            }
        }
        /// <summary>
        /// Default sub-items use a 3-byte header: a type byte, then a little-endian length, then
        /// the value. Example: at index 4, the bytes 01 03 00 AA BB CC give type 1, length 3 and
        /// value AA BB CC, and the next item starts at 4 + 3 + 3 = 10.
        /// </summary>
        private void SetDefaultParamsToDescription(byte[] data) 
        {

            CheckIfConfigurationIsCorrect(data);

            int dataIndex = 4;
            // The loop needs at least four bytes from dataIndex, so a trailing item with an empty
            // value is never read.
            while ((dataIndex + 3) < data.Length)
            {
                byte configSubItemType = data[dataIndex];
                ushort configSubItemLength = Convert.ToUInt16(data[dataIndex + 1] | (data[dataIndex + 2] << 8));

                // An item whose declared length reaches past the buffer is not dispatched, but
                // dataIndex still advances by that length, which normally ends the loop.
                if ((configSubItemLength + dataIndex + 2) < data.Length)
                {
                    byte[] subItemValue = data.Skip(3 + dataIndex).Take(configSubItemLength).ToArray();
                    switch (configSubItemType)
                    {
                        case (byte)DefaultConfigSubSections.CommonParameters:
                            SetValuesToCommonParameters(subItemValue);
                            break;
                        case (byte)DefaultConfigSubSections.CommonParametersBoundary:
                            SetMinAndMaxToCommonParameters(subItemValue);
                            break;
                        case (byte)DefaultConfigSubSections.ProfilesPlaintext:
                            // The value bytes are decoded as UTF-8 before being handed on as
                            // profile names.
                            UpdateProfilesNames(System.Text.Encoding.UTF8.GetString(subItemValue));
                            break;
                        case (byte)DefaultConfigSubSections.NonEditableParameters:
                            UpdateNonEditableParamsData(subItemValue);
                            break;
                        case (byte)DefaultConfigSubSections.ProfileData:
                            // The profile number is read from the first value byte, and the
                            // subItemValue passed on still starts with that number. A number
                            // beyond the loaded profiles is skipped.
                            int index = data[dataIndex + 3];
                            if (index < Configuration.Profiles.Count)
                            {
                                UpdateProfileData(Configuration.Profiles[index], subItemValue);
                            }
                            break;
                        default:
                            // ignore other values
                            break;
                    }
                }
                dataIndex = dataIndex + 3 + configSubItemLength;
            }
        }
        /// <summary>
        /// Copies one byte per parameter in order; any extra bytes or extra parameters are left as
        /// they are.
        /// </summary>
        private void SetValuesToCommonParameters(byte[] data) 
        {
            for (int index = 0; index < data.Count<byte>() && index < Configuration.CommonParameters.Count; index++)
            {
                Configuration.CommonParameters[index].Value = data[index];
            }
        }
        /// <summary>
        /// Bytes come in Min/Max pairs, so 5 bytes fill two parameters and the odd last byte is
        /// ignored.
        /// </summary>
        private void SetMinAndMaxToCommonParameters(byte[] data) 
        {
            for (int index = 0; index < (data.Count<byte>() / 2) && index < Configuration.CommonParameters.Count; index++)
            {
                Configuration.CommonParameters[index].Min = data[index*2];
                Configuration.CommonParameters[index].Max = data[index*2+1];
            }
        }
        /// <summary>
        /// Actual-parameter sub-items carry a 5-byte header: a type byte, two bytes not read here,
        /// then a little-endian length at offsets 3 and 4, with the value starting at offset 5. The
        /// loop therefore needs five bytes from dataIndex.
        /// </summary>
        private void SetCurrentParamsToDescription(byte[] data) 
        {
            CheckIfConfigurationIsCorrect(data);

            int dataIndex = 4;
            while ((dataIndex + 4) < data.Length)
            {
                byte configSubItemType = data[dataIndex];
                ushort configSubItemLength = Convert.ToUInt16(data[dataIndex + 3] | (data[dataIndex + 4] << 8));

                if ((configSubItemLength + dataIndex + 4) < data.Length)
                {
                    switch (configSubItemType)
                    {
                        case (byte)ConfigSubSections.EditableParameters:
                            for (int index = 0; index < configSubItemLength && index < Configuration.EditableParameters.Count; index++)
                            {
                                // Only editable parameters are taken from this section; each value
                                // byte goes to the parameter at the same position, and bytes
                                // beyond the parameter count are ignored.
                                Configuration.EditableParameters[index].Value = data.Skip(5 + dataIndex).Take(
                                    configSubItemLength).ToArray()[index];
                            }
                            break;
                        default:
                            // ignore other values
                            break;
                    }
                }
                // Each item here has a 5-byte header, so the next one starts 5 + length further on.
                dataIndex = dataIndex + 5 + configSubItemLength;
            }
        }
        /// <summary>
        /// The first ConfigGeneralData section replaces Configuration. Returns false, and leaves
        /// Configuration unchanged, when the file has no such section.
        /// </summary>
        private bool GetConfigGeneralData() 
        {
            foreach (Section<byte> item in _firmwareContainer.Configuration.PagedFirmware)
            {
                if (item.PfcSubtype == (ushort)PfcSubTypeEnum.ConfigGeneralData)
                {

                    Configuration = new ReadedConfigDescription(item.Data.ToArray());
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Takes the first params-view section. Returns false, leaving the view data untouched,
        /// when there is no such section or Configuration has not been created yet.
        /// </summary>
        private bool GetConfigParamsViewData() 
        {
            foreach (Section<byte> item in _firmwareContainer.Configuration.PagedFirmware)
            {
                if (item.PfcSubtype == (ushort)PfcSubTypeEnum.ConfigParamsViewData &&
                    Configuration != null)
                {
                    Configuration.ConfigParamsViewData = item.Data.ToArray();


                    return true;
                }
            }
            return false;
        }
    }
}

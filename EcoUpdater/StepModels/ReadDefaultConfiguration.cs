/*
 * Fills in the selected device's stored configuration with common parameter values and limits,
 * profile names, non-editable parameter values and each profile's data, using one request per
 * part. The after-update configuration is used if present, otherwise the before-update one. Handle
 * keeps the first reply of each kind in a property. Execute parses each kept reply into
 * Configuration and counts the parts handled. Profile replies are taken one profile at a time,
 * with ProfileData cleared after each, and the step is Done only when the count reaches 3 plus the
 * number of profiles.
 */
using Caliburn.Micro;
using EcoUpdater.Helpers;
using EcoUpdater.Helpers.Enums;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Models;
using Belretix.Devices.Models;
using Belretix.Serial;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.Helpers.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Resources = I18nResources.Resources;

namespace EcoUpdater.StepModels
{
    class ReadDefaultConfiguration : BaseStep, IHandle<IFrame>
    {
        /// <summary>
        /// This is the device's own stored configuration object, so every update below writes into
        /// it.
        /// </summary>
        protected ReadedConfigDescription Configuration { get; set; }
        private byte[] CommonParamsData { get; set; }
        private byte[] NonEditableParamsData { get; set; }
        private byte[] ProfileData { get; set; }
        private string RawProfilesNames { get; set; }
        private readonly int MAX_REPEAT_FOR_READ_CONFIG_SCHEMA = 3;

        public ReadDefaultConfiguration(IEventAggregator eventAggregator, SerialCommunication serial, DevicesContainer devicesContainer, FirmwareConfigurationContainer firmwareContainer, DelayTimer delayTimer)
            : base(eventAggregator, serial, devicesContainer, firmwareContainer, delayTimer)
        {
            Name = Resources.ReadDefaultConfiguration;
            Configuration = null;
        }

        public void Handle(IFrame message)
        {
            // Because the function is checked only in the branches below, any nonempty frame of an
            // unlisted function reaches the final else. So does a profile reply while one is still
            // stored.
            if (message.Data.Count() == 0)
                return;
            if (message.Function == (byte)ResponseCodeEnum.GetCommonParametersData && CommonParamsData == null)
            {
                CommonParamsData = message.Data;
            }
            else if (message.Function == (byte)ResponseCodeEnum.GetCommonParametersData && CommonParamsData != null)
            { }
            else if (message.Function == (byte)ResponseCodeEnum.GetProfilesName && RawProfilesNames == null)
            {
                // Profile names arrive as UTF-8 text; control characters and separators are
                // handled in UpdateProfilesNames.
                RawProfilesNames = Encoding.UTF8.GetString(message.Data);
            }
            else if (message.Function == (byte)ResponseCodeEnum.GetProfilesName && RawProfilesNames != null)
            { }
            else if (message.Function == (byte)ResponseCodeEnum.GetNonEditableParamsValues && NonEditableParamsData == null)
            {
                 NonEditableParamsData = message.Data;
            }
            else if (message.Function == (byte)ResponseCodeEnum.GetNonEditableParamsValues && NonEditableParamsData != null)
            { }
            else if (message.Function == (byte)ResponseCodeEnum.GetProfileData && ProfileData == null)
            {
                ProfileData = message.Data;
                // Unlike the other kinds, storing a profile reply also flags the shared DelayTimer
                // as elapsed.
                _delayTimer.Elapsed = true;
            }
            else
            {
                _delayTimer.Elapsed = true;
            }
        }

        public override async Task Execute(DefaultDevice device, CancellationToken cancellationToken = new CancellationToken())
        {
            Status = StepStatusEnum.InProgress;
            _eventAggregator.Subscribe(this);

            if (_devicesContainer.SelectedDevice.ConfigurationAfterUpdate == null)
            {
                Configuration = _devicesContainer.SelectedDevice.ConfigurationBeforeUpdate;
            }
            else { Configuration = _devicesContainer.SelectedDevice.ConfigurationAfterUpdate; }
            
            var stepsCounter = 0;

            // The parts are requested in a fixed order. Each part is parsed only if Handle stored
            // its reply during the write, and only a parsed part increments stepsCounter.
            await GetConfigData(null, device, cancellationToken, RequestCodeEnum.GetCommonParametersData);  /* Get common parameters */
            
            if (CommonParamsData != null)
            {
                UpdateCommonParametersData();
                stepsCounter++;
            }
            
            await GetConfigData(null, device, cancellationToken, RequestCodeEnum.GetProfilesName);  /* Get profiles names */
            if (RawProfilesNames != null)
            {
                UpdateProfilesNames(RawProfilesNames);
                stepsCounter++;
            }
            
            await GetConfigData(null, device, cancellationToken, RequestCodeEnum.GetNonEditableParamsValues);  /* Get other parameters */
            if (NonEditableParamsData != null)
            {
                UpdateNonEditableParamsData(NonEditableParamsData);
                stepsCounter++;
            }

            // One request per profile, whose payload is the profile index as a single byte.
            for (int i = 0; i < Configuration.Profiles.Count; i++)
            {
                byte[] data = {(byte) i};
                await GetConfigData(data, device, cancellationToken, RequestCodeEnum.GetProfileData);  /* Get profile data */
                if (ProfileData != null)
                {
                    UpdateProfileData(Configuration.Profiles[i], ProfileData);
                }
                // Cleared so that Handle accepts the next profile's reply.
                ProfileData = null;
                // This increment happens whether or not a reply arrived, so the final count
                // depends only on the three parts above.
                stepsCounter++;
            }
            
            if (!await _delayTimer.DelaySingle(cancellationToken))
            {
                _eventAggregator.Unsubscribe(this);
                Status = StepStatusEnum.Canceled;
                return;
            }

            _eventAggregator.Unsubscribe(this);
            if (stepsCounter == 3 + Configuration.Profiles.Count)
            {
                Status = StepStatusEnum.Done;
            }
            else
            {
                Status = StepStatusEnum.Failed;
            }
        }

        /// <summary>
        /// Sends the frame, and when SyncWrite returns false, sends it once more. A null buffer
        /// builds a frame with no payload.
        /// </summary>
        private async Task GetConfigData(byte[] buffer, DefaultDevice device, CancellationToken cancellationToken, RequestCodeEnum requestCode)
        {
            var frame = DeviceFrameBuilder.Build(device, buffer, requestCode, device.DeviceState);
            if (!await _serial.SyncWrite(frame, MAX_REPEAT_FOR_READ_CONFIG_SCHEMA, 1000, cancellationToken))
            {
                await _serial.SyncWrite(frame, MAX_REPEAT_FOR_READ_CONFIG_SCHEMA, 1000, cancellationToken);
            }
        }

        /// <summary>
        /// The reply holds count values followed by count min/max pairs. For example, 9 bytes give
        /// count 3: values at 0 to 2, and pairs at 3 and 4, 5 and 6, 7 and 8. Trailing bytes beyond
        /// a multiple of 3 are ignored, as are entries beyond CommonParameters.Count.
        /// </summary>
        private void UpdateCommonParametersData()
        {
            var count = CommonParamsData.Count() / 3;
            for (var i = 0; i < count; i++)
            {
                if (i < Configuration.CommonParameters.Count)
                {
                    Configuration.CommonParameters[i].Value = CommonParamsData[i];
                    Configuration.CommonParameters[i].Min = CommonParamsData[count + i * 2];
                    Configuration.CommonParameters[i].Max = CommonParamsData[count + 1 + i * 2];
                }
            }
        }
        /// <summary>
        /// Characters with code 0x19 or below are dropped, and the rest are split on '|'. For
        /// example, "Menu|A|B" sets the menu text to "Menu" and the first two profile names to "A"
        /// and "B". Text without '|' changes nothing.
        /// </summary>
        public void UpdateProfilesNames(string data)
        {
            var profilesNames = "";

            foreach(var c in data)
            {
                if (c > 0x19)
                    profilesNames += c;
            }

            var names = profilesNames.Split('|');
            if (names.Count() > 1)
            {
                Configuration.ConfigProfilesMenuText = names[0];

                for (var i = 0; i < Configuration.Profiles.Count && i + 1 < names.Length; i++)
                {
                    Configuration.Profiles[i].Name = names[i+1];
                }
            }
        }
        /// <summary>
        /// Parameters are read one after another with sizes of 1, 2 or 4 bytes. While data remains
        /// after a full pass, the list is read again from its first parameter, so those values are
        /// overwritten. For example, a 1-byte and a 2-byte parameter with 6 bytes are each set
        /// twice.
        /// </summary>
        public void UpdateNonEditableParamsData(byte[] data)
        {
            if (!Configuration.NonEditableParameters.Any())
                return;

            for(var i = 0; i < data.Count();)
            {
                foreach(var param in Configuration.NonEditableParameters)
                {
                    // The method stops before a parameter that would read past the end, leaving
                    // that parameter and the ones after it unchanged.
                    if (i + GetParamSize(param) > data.Length)
                        return;
                    i = CheckParamTypeAndSetValue(i, param, data);
                }
            }

        }

        private static int GetParamSize(DefaultParameter parameter)
        {
            if (parameter is Default2BParameter)
                return 2;
            if (parameter is Default4BParameter)
                return 4;
            return 1;
        }
        private int CheckParamTypeAndSetValue(int i, DefaultParameter parameter, byte[] data)
        {
            if (parameter is Default2BParameter)
            {
                // Cleared first: two shifts of the int value would keep an old value's bits.
                parameter.Value = 0;
                // Bytes are little-endian: data[i] = 0x34 and data[i+1] = 0x12 give 0x1234.
                for (var j = 1; j >= 0; j--)
                {
                    parameter.Value <<= 8;
                    parameter.Value |= data[i + j];
                }
                i += 2;
            }
            else if (parameter is Default4BParameter)
            {
                // The same little-endian order over four bytes: 0x78, 0x56, 0x34, 0x12 give
                // 0x12345678.
                for (var j = 3; j >= 0; j--)
                {
                    parameter.Value <<= 8;
                    parameter.Value |= data[i + j];
                }
                i += 4;
            }
            else
            {
                parameter.Value = data[i];
                i++;
            }
            return i;
        }
        /// <summary>
        /// The layout is byte 0 (section type), then count values, then count min/max pairs, then
        /// any reserved bytes, with Menu0 and Menu1 as the last two bytes. For example, with count
        /// 2 and 12 bytes, values sit at 1 and 2, pairs at 3 to 6, reserved bytes at 7 to 9 and the
        /// menus at 10 and 11.
        /// </summary>
        public void UpdateProfileData(ConfigurationProfile profile, byte[] data)
        {
            var count = profile.Data.Count;
            // A reply shorter than this minimum leaves the profile untouched.
            if (data.Length < 3 * count + 3)
                return;
            for (var i = 0; i < count; i++)
            {
                profile.Data[i].Value = data[i + 1];
                profile.Data[i].Min = data[i * 2 + 1 + count];
                profile.Data[i].Max = data[i * 2 + 2 + count];
            }

            profile.Menu0 = data[data.Count() - 2];
            profile.Menu1 = data[data.Count() - 1];
            var tmpData = new List<byte>(data);
            tmpData.RemoveRange(data.Count() - 2, 2);   // remove menu0 and memu1
            tmpData.RemoveRange(0, 3 * count + 1);  // remove section type, min, max parameters
            if (profile.Reserved != null && tmpData.Count > 0)
            {
                // At most Reserved.Length bytes are copied. Extra bytes are dropped, and a shorter
                // remainder leaves the tail of Reserved unchanged.
                tmpData.CopyTo(0, profile.Reserved, 0, Math.Min(tmpData.Count, profile.Reserved.Length));
            }
        }

    }
}

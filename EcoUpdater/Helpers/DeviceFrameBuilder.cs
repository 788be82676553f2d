/*
 * Builds a request frame in whichever protocol the device uses in the given state. It hands the
 * same device, data, request code and state to the ECO or GazModem frame builder.
 */
using Belretix.Configuration.Enums;
using Belretix.TransmissionProtocols;
using Belretix.TransmissionProtocols.EcoProtocol;
using Belretix.TransmissionProtocols.GazModem;
using Belretix.TransmissionProtocols.Helpers.Enums;

namespace EcoUpdater.Helpers
{
    public static class DeviceFrameBuilder
    {
        /// <summary>
        /// Klasa pomocnicza do budowania ramek ECO lub GZM w zależności od urządzenia
        /// </summary>
        /// <param name="device"></param>
        /// <param name="data"></param>
        /// <param name="requersCode"></param>
        /// <param name="deviceState"></param>
        /// <returns></returns>
        public static IFrame Build(
            Belretix.Configuration.DeviceModels.DefaultDevice device,
            byte[] data,
            RequestCodeEnum requersCode,
            DeviceStateEnum deviceState
        )
        {
            // The protocol is chosen per state, so the same device may get frames of different
            // types in different states.
            var communicationProtocol = device.GetCommunicationType(deviceState);

            IFrame frame;
            if (communicationProtocol == DeviceCommunicationTypeEnum.EcoFrame)
            {
                frame = EcoFrameBuilder.Build(device, data, requersCode, deviceState);
            }
            else if (communicationProtocol == DeviceCommunicationTypeEnum.GazModem)
            {
                frame = GazModemFrameBuilder.Build(device, data, requersCode, deviceState);
            }
            else
            {
                // Any other protocol value throws with a localized message instead of returning a
                // null frame.
                throw new System.Exception(I18nResources.Resources.Error_DeviceCommunicationProtocolUnknown);
            }
            return frame;
        }
    }
}

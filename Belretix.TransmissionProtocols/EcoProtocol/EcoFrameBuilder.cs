/*
 * Builds an outgoing Eco frame from the device's state-dependent address, service address and Id,
 * the request code and optional data, then fills in the checksum.
 */
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.TransmissionProtocols.Helpers.Enums;

namespace Belretix.TransmissionProtocols.EcoProtocol
{
    /// <summary>
    /// Содержит логику построения фреймов
    /// </summary>
    public static class EcoFrameBuilder
    {
        public static EcoFrame Build(DefaultDevice device, byte[] newData, RequestCodeEnum requestCode, DeviceStateEnum deviceState)
        {
            var deviceId = device.GetId(deviceState);
            int protocolVersion = (deviceId <= 256 ? 0 : (byte)(deviceId >> 8));

            var frameModel = new EcoFrame();

            frameModel.DestinationAddress = new byte[] { device.GetAddress(deviceState) };
            frameModel.SourceAddress = new byte[] { device.GetServiceAddress(deviceState) };
            frameModel.Id = deviceId;
            frameModel.ProtocolVersion = new byte[] { (byte)protocolVersion };

            frameModel.Function = (byte)requestCode;

            frameModel.Data = newData;
            // The one-byte placeholder makes ToBytes end with checksum and end byte, the two bytes
            // the XOR skips, so CalcCrc sees the right range.
            frameModel.CRC = new byte[1];
            // Length counts the whole frame, ten fixed bytes plus data, stored low byte first;
            // with 4 data bytes it is {0x0E, 0x00}.
            var length = newData != null ? newData.Length + 10 : 10;
            frameModel.Length = new[] { (byte)length, (byte)(length >> 8) };

            

            // Above 251 the Id is split and overrides the earlier version: 0x01FE is sent as Id
            // byte 0xFE with protocol version 0x01.
            if (deviceId > 251)
            {
                frameModel.Id = (byte)(0xff & deviceId);
                frameModel.ProtocolVersion = new byte[] { (byte)(deviceId >> 8) };
            }

            var crc = EcoCrcHelper.CalcCrc(frameModel);

            frameModel.CRC = new[] { crc };

            return frameModel;
        }
        
    }
}

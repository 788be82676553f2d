/*
 * Builds an outgoing GazModem frame: addresses come from the device state, the request code
 * becomes the first four data bytes, the optional data follows, and a CRC-16 over the result is
 * filled in.
 */
using System.Collections.Generic;
using Belretix.Configuration.DeviceModels;
using Belretix.Configuration.Enums;
using Belretix.TransmissionProtocols.Helpers.Enums;

namespace Belretix.TransmissionProtocols.GazModem
{
    public static class GazModemFrameBuilder
    {
        public static GazModemFrame Build(DefaultDevice device, byte[] newData, RequestCodeEnum requestCode, DeviceStateEnum deviceState)
        {
            var frameModel = new GazModemFrame();

            var address = device.GetAddress(deviceState);
            var fc = (int) requestCode;
            
            var dataList = newData == null ? new List<byte>() : new List<byte>(newData);
            // Counts data plus 9 and leaves out the four code bytes: with 4 data bytes, Length is
            // 13 while ToBytes yields 19 bytes, six more.
            var frameLen = dataList.Count + 9;
            frameModel.Length = new[] {(byte) frameLen, (byte) (frameLen >> 8)};

            // Address 0xFF becomes 0xFFFF; any other address is the low byte, with 0x00 above it.
            if (address == 0xff)
            {
                frameModel.DestinationAddress = new byte[] {0xff, 0xff};
            }
            else
            {
                frameModel.DestinationAddress = new byte[] {address, 0x00};
            }

            frameModel.SourceAddress = new byte[] {device.GetServiceAddress(deviceState), 0x00};
            // 0x68 is also the start-byte value, so a scan for the start byte also matches index 7
            // of this frame.
            frameModel.Function = 0x68;

            var dataTemp = new List<byte>();
            dataTemp.Add((byte) ((fc >> 0) & 0xFF));
            dataTemp.Add((byte) ((fc >> 8) & 0xFF));
            dataTemp.Add((byte) ((fc >> 16) & 0xFF));
            dataTemp.Add((byte) ((fc >> 24) & 0xFF));

            if (newData != null)
                dataTemp.AddRange(newData);

            frameModel.Data = dataTemp.ToArray();

            // The two-byte placeholder makes ToBytes end with the checksum and end byte, which
            // CalcCrc leaves out along with its count arithmetic.
            frameModel.CRC = new byte[2];

            var crc = GazModemCrcHelper.CalcCrc(frameModel);

            frameModel.CRC = new[] {(byte) crc, (byte) (crc >> 8)};

            return frameModel;
        }
    }
}

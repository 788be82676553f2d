/*
 * Computes and checks the two-byte GazModem checksum. It is a CRC-16 with polynomial 0x1021 and
 * initial value 0, taken over the bytes between the start byte and the checksum. The checksum sits
 * just before the end byte, high byte first.
 */
using System;
using System.Collections.Generic;

namespace Belretix.TransmissionProtocols.GazModem
{
    public class GazModemCrcHelper
    {
        public static ushort CalcCrc(List<byte> frameBytes)
        {
            var location = 1;
            ushort buf = 0;
            ushort tmp = 0;
            ushort poly = 0x1021;
            var count = frameBytes.Count - 3;
            // Reads indices 1 through Count-4; the wrap to 0 fires only after the final read, so
            // no byte is read twice.
            for (ushort i = 0; i < count - 1; ++i)
            {
                buf = frameBytes[location++];
                buf <<= 8;
                if (location >= count) location = 0;
                for (var j = 0; j < 8; ++j)
                {
                    if (((tmp ^ buf) & 0x8000) != 0)
                        tmp = (ushort) ((tmp << 1) ^ poly);
                    else
                        tmp <<= 1;
                    buf <<= 1;
                }
            }

            // Swaps the halves so that the low byte of the result is the CRC's high byte: a CRC of
            // 0x1234 is returned as 0x3412. On a little-endian machine, BitConverter then yields
            // 0x12 followed by 0x34, matching the order in the frame.
            tmp = (ushort) ((tmp & 0xFF) << 8 | (tmp & 0xFF00) >> 8);

            return tmp;
        }
        
        public static ushort CalcCrc(GazModemFrame frameModel)
        {
            var buffer = frameModel.ToBytes();
            
            return CalcCrc(buffer);
        }

        public static bool CheckCrc(GazModemFrame frameModel)
        {
            var crc = CalcCrc(frameModel);

            var bytes = BitConverter.GetBytes(crc);

            return (frameModel.CRC[0] == bytes[0] && frameModel.CRC[1] == bytes[1]);
        }

        public static bool CheckCrc(List<byte> frameBytes)
        {
            var crc = CalcCrc(frameBytes);

            var bytes = BitConverter.GetBytes(crc);

            return (frameBytes[frameBytes.Count - 3] == bytes[0] && frameBytes[frameBytes.Count - 2] == bytes[1]);
        }
    }
}

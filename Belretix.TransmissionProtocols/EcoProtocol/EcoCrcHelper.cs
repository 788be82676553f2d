/*
 * Computes and checks the one-byte checksum of Eco frames, which is an XOR of every byte except
 * the last two: the checksum itself and the end byte.
 */
using System.Collections.Generic;

namespace Belretix.TransmissionProtocols.EcoProtocol
{
    public static class EcoCrcHelper
    {
        public static byte CalcCrc(List<byte> frameBytes)
        {
            int bytesToCheck = frameBytes.Count - 2;

            byte crc = 0;
            int i = 0;

            for (i = 0; i < bytesToCheck; i++)
            {
                crc ^= frameBytes[i];
            }

            return crc;
        }

        /// <summary>
        /// Assumes CRC holds exactly one byte; with any other size, the two trailing bytes that are
        /// skipped are not the checksum and the end byte.
        /// </summary>
        public static byte CalcCrc(EcoFrame frameModel)
        {
            var frameBytes = frameModel.ToBytes();

            return CalcCrc(frameBytes);
        }

        public static bool CheckCrc(EcoFrame frameModel)
        {
            return (frameModel.CRC[0] == CalcCrc(frameModel));
        }

        public static bool CheckCrc(List<byte> frameBytes)
        {
            return (frameBytes[frameBytes.Count - 2] == CalcCrc(frameBytes));
        }
    }
}

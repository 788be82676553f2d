/*
 * Models a GazModem frame: start byte, two length bytes, two-byte destination and source,
 * function, subfunction, data, two checksum bytes and end byte. ToBytes writes the fields in that
 * order. FromBytes decodes a received frame, and TryParse finds, validates and decodes the first
 * whole frame in a receive buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretix.TransmissionProtocols.GazModem
{
    public class GazModemFrame : BaseFrame, IFrame
    {
        public GazModemFrame()
        {
            Length = new byte[2];
            DestinationAddress = new byte[2];
            SourceAddress = new byte[2];
            ProtocolVersion = null;
        }

        public byte[] Length { get; set; }

        public byte[] DestinationAddress { get; set; }

        public byte[] SourceAddress { get; set; }

        public ushort Id { get; set; }

        public byte[] ProtocolVersion { get; set; }

        public byte Function { get; set; }

        public byte[] SubFunction { get; set; }
        
        public byte[] Data { get; set; }

        public byte[] CRC { get; set; }

        public List<byte> ToBytes()
        {
            List<byte> bytes = new List<byte>();

            bytes.Add(StartByte);
            bytes.AddRange(Length);
            bytes.AddRange(DestinationAddress);
            bytes.AddRange(SourceAddress);
            bytes.Add(Function);

            if (SubFunction != null)
                bytes.AddRange(SubFunction);

            if (Data != null)
                bytes.AddRange(Data);

            if (CRC != null)
                bytes.AddRange(CRC);

            bytes.Add(EndByte);

            return bytes;
        }

        public override string ToString()
        {
            var msg = string.Empty;
            this.ToBytes().ForEach(el => { msg += $"{el:X2}" + " "; });

            return msg;
        }

        public static GazModemFrame FromBytes(List<byte> bytes)
        {
            var res = new GazModemFrame();

            res.Length = bytes.GetRange(1, 2).ToArray();
            // The source is read from bytes 3-4 and the destination from bytes 5-6, the opposite
            // order to the one ToBytes writes.
            res.SourceAddress = bytes.GetRange(3, 2).ToArray();
            res.DestinationAddress = bytes.GetRange(5, 2).ToArray();
            res.Function = bytes[7];
            res.SubFunction = bytes.GetRange(8, 4).ToArray();
            // Removes the 12 header bytes from the caller's list itself, so after the call that
            // list holds only the remainder.
            bytes.RemoveRange(0, 12);

            // At least 8 bytes must follow the header, 20 in all; shorter input returns null.
            if (bytes.Count > 7)
            {
                // The first two remainder bytes, read in machine order, decide how Id is taken:
                // 0xFFFF means a two-byte value at remainder bytes 3-4, otherwise the single byte
                // 3 is used. One is added in either case, so byte 3 = 0x04 gives Id 5.
                var network = BitConverter.ToUInt16(bytes.ToArray(), 0);
                if (network == 0xFFFF)
                {
                    res.Id = (ushort) (BitConverter.ToUInt16(bytes.GetRange(3, 2).ToArray(), 0) + 1);
                    res.Data = bytes.GetRange(0, bytes.Count() - 3).ToArray();
                }
                else
                {
                    res.Id = (ushort) (bytes.GetRange(3, 1)[0] + 1);
                    res.Data = bytes.GetRange(0, bytes.Count() - 3).ToArray();
                }

                res.CRC = bytes.GetRange(bytes.Count() - 3, 2).ToArray();

                return res;
            }
            else
                return null;
        }

        /// <summary>
        /// Returns the index just past the frame on success, -1 when no whole valid frame is ready,
        /// or the index of the next start byte when the candidate is malformed.
        /// </summary>
        public static int TryParse(List<byte> buffer, out IFrame frame)
        {
            var res = -1;
            frame = null;
            //Ищем непосредственно фрейм
            var startOfFrame = buffer.FindIndex(x => x == GazModemFrame.StartByteValue);
            //Если не нашли начало фрейма или нашли, но не успели захватить длину
            if (startOfFrame < 0 || startOfFrame + 10 > buffer.Count())
                return res;
            // The length is little-endian: bytes 0x14 0x00 give 20, so the end byte must sit at
            // startOfFrame + 19.
            var locLength = (ushort) buffer[startOfFrame + 2];
            locLength <<= 8;
            locLength |= buffer[startOfFrame + 1];
            var len = startOfFrame + locLength;

            // The frame is not all in yet: wait for the rest, whatever its payload holds.
            if (len > buffer.Count)
                return res;

            if (locLength < 12 || buffer[len - 1] != GazModemFrame.EndByteValue)
            {
                // startOfFrame + 10 cannot exceed the count here, so the search always begins one
                // past the start byte and never yields 0; the result is the next 0x68 or -1.
                var startFrom = (startOfFrame + 1) >= buffer.Count() ? startOfFrame : startOfFrame + 1;
                var secondFrame = buffer.FindIndex(startFrom, x => x == GazModemFrame.StartByteValue);
                if (secondFrame != 0)
                    return secondFrame;
                else
                    return res;
            }


            var data = buffer.GetRange(startOfFrame, len - startOfFrame);
            var isCrcCorrect = GazModemCrcHelper.CheckCrc(data);

            if (!isCrcCorrect)
                return res;

            res = len;

            // FromBytes returns null for frames under 20 bytes, so a positive result can come with
            // frame still null.
            frame = GazModemFrame.FromBytes(data);

            return res;
        }
    }
}

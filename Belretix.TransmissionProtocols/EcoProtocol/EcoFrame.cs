/*
 * Models an Eco frame and converts it to wire bytes and back. The layout is: start byte, two
 * length bytes, destination, source, low byte of Id, protocol version, function, data, one
 * checksum byte, end byte. A frame with no data is therefore 10 bytes. For Ids above 0xFB, the
 * protocol-version byte carries the Id's high byte, which FromBytes folds back into Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belretix.TransmissionProtocols.EcoProtocol
{
    public class EcoFrame : BaseFrame, IFrame
    {
        public EcoFrame()
        {
            Length = new byte[2];
            DestinationAddress = new byte[1];
            SourceAddress = new byte[1];
            ProtocolVersion = new byte[1];
        }

        public byte[] Length { get; set; }

        public byte[] DestinationAddress { get; set; }

        public byte[] SourceAddress { get; set; }

        public ushort Id { get; set; }

        public byte[] ProtocolVersion { get; set; }

        public byte Function { get; set; }

        public byte[] Data { get; set; }

        public byte[] CRC { get; set; }

        public List<byte> ToBytes()
        {
            var bytes = new List<byte>();

            bytes.Add(StartByte);
            bytes.AddRange(Length);
            bytes.AddRange(DestinationAddress);
            bytes.AddRange(SourceAddress);
            // Only the low byte of Id goes on the wire, taken from BitConverter in machine byte
            // order (low byte first on little-endian systems).
            bytes.AddRange(new[] { BitConverter.GetBytes(Id)[0] });
            bytes.AddRange(ProtocolVersion);
            bytes.Add(Function);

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

        public static EcoFrame FromBytes(List<byte> bytes)
        {
            var res = new EcoFrame();

            res.Length = bytes.GetRange(1, 2).ToArray();
            res.DestinationAddress = bytes.GetRange(3, 1).ToArray();
            res.SourceAddress = bytes.GetRange(4, 1).ToArray();
            res.Id = bytes.GetRange(5, 1)[0];

            // Example: if bytes 5 and 6 are 0xFE and 0x01, Id becomes 0x01FE; byte 6 is still kept
            // as ProtocolVersion as well.
            if (res.Id > 0xFB)
            {
                res.Id = (ushort)(res.Id + (bytes.GetRange(6, 1)[0] << 8));
                res.ProtocolVersion = bytes.GetRange(6, 1).ToArray();
            }
            else
            {
                res.ProtocolVersion = bytes.GetRange(6, 1).ToArray();
            }

            res.Function = bytes[7];
            // Data is everything between the function byte and the last two bytes, so an input
            // shorter than 10 bytes makes GetRange throw.
            res.Data = bytes.GetRange(8, bytes.Count() - 10).ToArray();
            res.CRC = bytes.GetRange(bytes.Count() - 2, 1).ToArray();

            return res;
        }
    }
}

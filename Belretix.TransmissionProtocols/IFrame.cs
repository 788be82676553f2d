/*
 * Common shape of Eco and GazModem frames, letting the parsers return either one through a single
 * out parameter; ToBytes gives the wire bytes from start byte to end byte.
 */
using System.Collections.Generic;

namespace Belretix.TransmissionProtocols
{
    public interface IFrame
    {
        byte StartByte { get; }
        byte[] Length { get; set; }
        byte[] DestinationAddress { get; set; }
        byte[] SourceAddress { get; set; }
        ushort Id { get; set; }
        byte[] ProtocolVersion { get; set; }
        byte Function { get; set; }

        byte[] Data { get; set; }
        byte[] CRC { get; set; }
        byte EndByte { get; }

        List<byte> ToBytes();

        string ToString();
    }
}

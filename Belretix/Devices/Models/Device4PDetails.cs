/*
 * Decodes a device descriptor of at least 18 bytes: byte 0 is the protocol version, 1-2 the frame
 * size, 3-10 a 64-bit mask, 11-14 the maximum file size, 15-16 the timeout and 17 the repeats.
 * Multi-byte fields are read in the machine's byte order.
 */
using System;
using System.Collections;
using System.Linq;

namespace Belretix.Devices.Models
{
	public class Device4PDetails
	{
		public ushort ProtocolVersion { get; set; }
		public ushort FrameSize { get; set; }
		public BitArray Mask { get; set; }

		public uint MaxFileSize { get; set; }
		public ushort Timeout { get; set; }
		public ushort Repeats { get; set; }

		public Device4PDetails(byte[] data)
		{
			this.ProtocolVersion = data[0];
			this.FrameSize = BitConverter.ToUInt16(data.Skip(1).Take(2).ToArray(), 0);
			this.Mask = new BitArray(data.Skip(3).Take(8).ToArray());
			this.MaxFileSize = BitConverter.ToUInt32(data.Skip(11).Take(4).ToArray(), 0);
			this.Timeout = BitConverter.ToUInt16(data.Skip(15).Take(2).ToArray(), 0);
			this.Repeats = data[17];
		}
	}
}

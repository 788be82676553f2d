/*
 * Computes checksums over byte arrays with static methods. Compute builds a 24-bit value from
 * 16-bit little-endian words. Compute8 and CRC16_CCITT.Compute run the same byte-wise 16-bit
 * update. The CRC properties are only ever set to zero; results come from the static calls.
 */
namespace Belretix.Configuration.Helpers
{
	public class CRC24_Xmega
	{
		public static uint Polynomial = 0x80001B;
		public uint CRC { get; private set; }

		public CRC24_Xmega()
		{
			this.CRC = 0;
		}

		public static uint Compute(byte[] buffer)
		{
			return Compute(buffer, 0, (uint)buffer.Length);
		}

		public static uint Compute(byte[] buffer, uint length)
		{
			return Compute(buffer, 0, length);
		}

		public static uint Compute(byte[] buffer, uint offset, uint length)
		{
			uint i;
			uint crc = 0;

			if (length > buffer.Length) length = (uint)buffer.Length;

			for (i = offset; i < offset + length; i += 2)
			{
				// Each step reads two bytes as a little-endian word, so bytes 0x34,0x12 give
				// 0x1234. For {0x01,0x00,0x02,0x00} the first step gives 1 and the second gives
				// (1<<1)^2 = 0.
				crc = (crc << 1) ^ (uint)((buffer[i]) | (buffer[i + 1] << 8));

				if ((crc & 0x1000000) > 0)
				{
					crc ^= Polynomial;
				}
			}

			return crc & 0xFFFFFF;
		}

		public static ushort Compute8(byte[] buffer)
		{
			uint i;
			// Starts from 0xFFFF with no final XOR. Each byte goes through the same steps as
			// CRC16_CCITT.Compute, so both give equal results for a whole buffer.
			ushort sum = 0xFFFF;
			byte message = 0;

			for (i = 0; i < buffer.Length; i++)
			{
				message = buffer[i];
				message ^= (byte)(sum & 0xff);
				message ^= (byte)(message << 4);
				sum = (ushort)(((message << 8) | ((sum >> 8) & 0xff)) ^ (message >> 4) ^ (message << 3));
			}

			return sum;
		}
	}

	public class CRC16_CCITT
	{
		public static ushort Polynomial = 0x0000;

		public ushort CRC { get; private set; }

		public CRC16_CCITT()
		{
			this.CRC = 0;
		}

		public static ushort Compute(byte[] buffer)
		{
			return Compute(buffer, 0, (uint)buffer.Length);
		}

		public static ushort Compute(byte[] buffer, uint length)
		{
			return Compute(buffer, 0, length);
		}

		public static ushort Compute(byte[] buffer, uint offset, uint length)
		{
			uint i;
			ushort sum = 0xFFFF;
			byte message = 0;

			for (i = offset; i < offset + length; i++)
			{
				message = buffer[i];
				message ^= (byte)(sum & 0xff);
				message ^= (byte)(message << 4);
				sum = (ushort)(((message << 8) | ((sum >> 8) & 0xff)) ^ (message >> 4) ^ (message << 3));
			}

			return sum;
		}
	}
}

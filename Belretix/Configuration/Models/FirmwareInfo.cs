/*
 * Holds device identification data. An implicit conversion also builds it from a BelretixFirmware,
 * so firmware data can be passed where device info is expected.
 */
using System;
using System.Linq;
using System.Threading;

namespace Belretix.Configuration.Models
{
	public class FirmwareInfo
	{
		public byte StructVersion { get; set; }
		public uint HW_Version { get; set; }
		public uint SW_Version { get; set; }
		public string SW_DateTime { get; set; }
		public ushort SW_MinVersion { get; set; }
		public ushort SW_MaxVersion { get; set; }
		public byte[] DevSignature { get; set; }
		public ushort DevID { get; set; }
		public ushort BootVersion { get; set; }
		public byte DevAddress { get; set; }
		public byte ProtocolID { get; set; }
		public byte Reserved { get; set; }

		public FirmwareInfo()
		{
		}

		/// <summary>
		/// StructVersion, BootVersion, DevAddress, ProtocolID and Reserved are not set here and
		/// stay zero. SW_DateTime depends on the current thread culture, and the signature is
		/// stored in reversed byte order.
		/// </summary>
		public static implicit operator FirmwareInfo(BelretixFirmware firmware)
		{
			//Explicit firmware conversion to firmware info used when firmware and device are with the same PID and different signature
			FirmwareInfo firmwareInfo = new FirmwareInfo()
			{
				HW_Version = firmware.HW_Version.Value,
				SW_Version = firmware.SW_Version.Value,
				SW_DateTime = firmware.SW_Date.ToString(Thread.CurrentThread.CurrentCulture),
				SW_MaxVersion = firmware.SW_MaxVersion.Value,
				SW_MinVersion = firmware.SW_MinVersion.Value,
				DevSignature = firmware.Signature.Reverse().ToArray(),									//one conversion stage point
				DevID = firmware.TargetDevice
			};

			return firmwareInfo;
		}
	}
}

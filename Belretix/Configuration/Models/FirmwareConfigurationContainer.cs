/*
 * Holds the state of one firmware or configuration operation: the target device, the firmware and
 * configuration images, the option flags and the result flags. Clear returns every property to
 * null or false so the container can be reused.
 */
using Belretix.Configuration.DeviceModels;

namespace Belretix.Configuration.Models
{
	public class FirmwareConfigurationContainer
	{
		//firmware and device targeting
		public DefaultDevice FirmwareDevice { get; set; }

		//firmware images
		public BelretixFirmware Firmware { get; set; }

		//configuration images
		public BelretixConfiguration Configuration { get; set; }

		//special options targeting
		public bool DeadRecovery { get; set; }
		public bool FindForcedDevices { get; set; }
		public bool OnlyReading { get; set; }
		public bool SkipAllCheck { get; set; }
		public bool SkipIdCheck { get; set; }
		public bool EraseFirmware { get; set; }

		//operation status
		public bool FirmwareWrittenSuccessfully { get; set; }

		//configuration operation status
		public bool KeepCurrentConfiguration { get; set; }
		/// <summary>
		/// The two keep flags are separate booleans, and nothing here stops both from being true at
		/// once.
		/// </summary>
		public bool KeepDefaultConfiguration { get; set; }

		/// <summary>
		/// Clears all values as in initial state
		/// </summary>
		public void Clear()
		{
			this.FirmwareDevice = null;
			this.Firmware = null;
			this.Configuration = null;

			this.DeadRecovery = false;
			this.FindForcedDevices = false;
			this.OnlyReading = false;
			this.SkipAllCheck = false;
			this.SkipIdCheck = false;

			this.EraseFirmware = false;
			// The success flag is reset as well, so a later run cannot see an earlier result.
			this.FirmwareWrittenSuccessfully = false;

			this.KeepCurrentConfiguration = false;
			this.KeepDefaultConfiguration = false;
		}
	}
}
